if is_srvrolemember(N'sysadmin') <> 1 raiserror(N'ValidateDatabase.sysadmin', 16, 1);
go
