namespace Obrotro.Monitor.Interfaces.Enums
{
    /// <summary>
    /// The security groups whose access to data is checked.
    /// </summary>
    public enum SecurityGroup
    {
        Observer,
    }
}
