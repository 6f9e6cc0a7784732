if schema_id(N'{RootSchemaName}') is not null or is_member(N'db_owner') <> 1 raiserror(N'ValidateDatabase', 16, 1);
go
