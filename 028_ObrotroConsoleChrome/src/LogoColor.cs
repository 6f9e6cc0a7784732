/*
 * Logo colours; Grey, value 0, is the only member defined.
 */
namespace Obrotro.Console.Chrome
{
    public enum LogoColor
    {
        Grey,
    }
}
