namespace Obrotro.Cam.ImageAnalysis
{
    /// <summary>
    /// Defines the image analyzer runtime settings that every loader is given.
    /// </summary>
    public interface IImageAnalyzerSettings
    {
    }
}
