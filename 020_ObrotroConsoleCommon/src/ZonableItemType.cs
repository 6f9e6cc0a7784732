namespace Obrotro.Console.Common
{
    public enum ZonableItemType
    {
        User,
    }
}
