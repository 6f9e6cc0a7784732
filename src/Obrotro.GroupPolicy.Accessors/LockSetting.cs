namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// How an accessor treats the policy store while it reads. The store here is the registry,
    /// read without taking a lock, so the value is recorded on the accessor and nothing more.
    /// </summary>
    public enum LockSetting
    {
        Registry,
        RsopOnly,
        ENABLED,
        FromUserSessionRSOP,
    }
}
