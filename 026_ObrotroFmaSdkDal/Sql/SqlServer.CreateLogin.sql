if suser_sid(N'{AccountName}') is null create login [{AccountName}] from windows;
go
