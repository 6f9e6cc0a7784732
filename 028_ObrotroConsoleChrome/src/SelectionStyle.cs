/*
 * Selection styles; Graduated, value 0, is the only member.
 */
namespace Obrotro.Console.Chrome
{
    public enum SelectionStyle
    {
        Graduated,
    }
}
