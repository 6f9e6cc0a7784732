namespace Obrotro.Fma.Sdk.Dal
{
	public enum DatabaseType
	{
		SqlServer,
		Unknown,
	}

    /// <summary>
    /// app (mixed) includes the steps of both sysadmin and dbowner.
    /// </summary>
    public enum DatabaseRight
    {
        app,
        sysadmin,
        dbowner,
    }

	public enum DatabaseScriptAction
	{
        CreateDatabase,
		CreateInstanceAuthentication,
		EvictInstanceFailover,
		AuthenticateDatabase,
	}
}
