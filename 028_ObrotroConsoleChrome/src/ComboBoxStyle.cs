/*
 * Combo box styles; Light, value 0, is the sole member.
 */
namespace Obrotro.Console.Chrome
{
    public enum ComboBoxStyle
    {
        Light,
    }
}
