namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// A product's handler for the command-line switches that ArgumentParser.Parse does not know; it gets each such switch.
    /// </summary>
    public delegate void CustomArgumentParser(string argSwitch);
}
