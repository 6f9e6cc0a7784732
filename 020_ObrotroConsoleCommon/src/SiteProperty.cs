namespace Obrotro.Console.Common
{
    public enum SiteProperty
    {
    }
}
