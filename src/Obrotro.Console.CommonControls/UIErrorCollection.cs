namespace Obrotro.Console.CommonControls
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// The error messages that a dialog shows to its user.
    /// </summary>
    public class UIErrorCollection : Collection<string>
    {
    }
}
