/*
 * Visual styles; Light, value 0, is the only member and default.
 */
namespace Obrotro.Console.Chrome
{
    public enum VisualStyle
    {
        Light,
    }
}
