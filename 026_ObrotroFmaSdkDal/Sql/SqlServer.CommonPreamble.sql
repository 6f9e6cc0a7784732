set nocount on;
go
