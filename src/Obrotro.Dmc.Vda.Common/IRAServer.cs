namespace Obrotro.Dmc.Vda.Common
{
    using System.Runtime.InteropServices;

    /// <summary>The Remote Assistance server's automation interface, which gives the novice's connection string.
    /// Its interface id is named by no file here, so it is reached late bound.</summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRAServer
    {
        void GetNoviceUserInfo(ref string connectionString);
    }
}
