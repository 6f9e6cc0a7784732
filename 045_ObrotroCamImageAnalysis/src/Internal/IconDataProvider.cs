namespace Obrotro.Cam.ImageAnalysis.Internal
{
    using System.Drawing;
    using System.IO;

    /// <summary>
    /// Loads an application's icon when its data is first asked for.
    /// </summary>
    internal sealed class IconDataProvider
    {
        /// <summary>
        /// The file that holds the icon.
        /// </summary>
        private readonly string _iconLocation;

        /// <summary>
        /// Initializes a new instance of the <see cref="IconDataProvider"/> class.
        /// </summary>
        /// <param name="iconLocation">The file that holds the icon (an .ico file or an executable).</param>
        public IconDataProvider(string iconLocation)
        {
            _iconLocation = iconLocation;
        }

        /// <summary>
        /// Gets the icon in .ico format.
        /// </summary>
        /// <returns>The icon data, or <c>null</c> when the file is not there.</returns>
        public byte[] GetData()
        {
            if (string.IsNullOrEmpty(_iconLocation) || !File.Exists(_iconLocation))
            {
                return null;
            }

            using (var icon = Icon.ExtractAssociatedIcon(_iconLocation))
            using (var stream = new MemoryStream())
            {
                icon.Save(stream);
                return stream.ToArray();
            }
        }
    }
}
