if user_id(N'{AccountName}') is not null drop user [{AccountName}];
go
