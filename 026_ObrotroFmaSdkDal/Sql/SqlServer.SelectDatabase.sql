use {DatabaseName};
go
