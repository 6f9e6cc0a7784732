namespace Obrotro.Fma.Sdk.ServiceCore.KeySharing
{
    /// <summary>The key-sharing API versions a service accepts (its Constants implement this).</summary>
    public interface IConstants
    {
        int KeySharingApiMinVersion { get; }

        int KeySharingApiMaxVersion { get; }
    }
}
