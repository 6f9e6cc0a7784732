if user_id(N'{AccountName}') is null create user [{AccountName}] for login [{AccountName}];
go
