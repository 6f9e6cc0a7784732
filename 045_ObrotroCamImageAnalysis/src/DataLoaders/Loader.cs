namespace Obrotro.Cam.ImageAnalysis.DataLoaders
{
    using System;

    /// <summary>
    /// Provides a skeletal loader implementation.
    /// </summary>
    /// <typeparam name="T">The type of the loaded data.</typeparam>
    public abstract class Loader<T>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Loader&lt;T>"/> class.
        /// </summary>
        /// <param name="settings">The image analyzer runtime settings.</param>
        protected Loader(IImageAnalyzerSettings settings)
        {
            // Every loader requires settings, so subclasses may use Settings without a null check.
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            
            Settings = settings;
        }

        /// <summary>
        /// Gets the image analyzer runtime settings.
        /// </summary>
        public IImageAnalyzerSettings Settings { get; private set; }

        /// <summary>
        /// Executes this loader.
        /// </summary>
        /// <returns>The loaded data.</returns>
        public abstract T Execute();
    }
}
