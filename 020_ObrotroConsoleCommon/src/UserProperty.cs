namespace Obrotro.Console.Common
{
    public enum UserProperty
    {
    }
}
