namespace Obrotro.Fma.Sdk.Dal
{
	public enum DatabaseType
	{
		SqlServer,
	}

    /// <summary>
    /// Mixed includes the steps of both SysAdmin and DbOwner.
    /// </summary>
    public enum DatabaseRight
    {
        Mixed,
        SysAdmin,
        DbOwner,
    }

	public enum DatabaseScriptAction
	{
        CreateSchema,
		AddController,
		RemoveController,
		MirrorController,
	}
}
