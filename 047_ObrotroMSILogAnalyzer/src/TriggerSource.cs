namespace Obrotro.MSILogAnalyzer
{
    /// <summary>
    /// Who started the analysis.
    /// </summary>
    public enum TriggerSource
    {
        SmartCheck,
        CarisUploader
    }
}
