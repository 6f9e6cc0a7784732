if user_id(N'{AccountName}') is null create user [{AccountName}] from external provider;
go
