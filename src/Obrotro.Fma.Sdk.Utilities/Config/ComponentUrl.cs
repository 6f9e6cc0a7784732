using System.Globalization;

namespace Obrotro.Fma.Sdk.Utilities.Config
{
    /// <summary>An HTTP URL reservation of a service endpoint: any host (+), a port and a path.</summary>
    public class ComponentUrl
    {
        public ComponentUrl(ushort port, string path, bool isSsl)
        {
            Path = path;
            IsSsl = isSsl;
            Url = MakeUrl(port, path);
            SslUrl = isSsl ? MakeSslUrl(port, path) : null;
        }

        public string Path { get; private set; }

        public bool IsSsl { get; private set; }

        public string Url { get; private set; }

        /// <summary>The https form; null for an endpoint without SSL.</summary>
        public string SslUrl { get; private set; }

        public static string MakeUrl(ushort port, string path)
        {
            return Make("http", port, path);
        }

        public static string MakeSslUrl(ushort port, string path)
        {
            return Make("https", port, path);
        }

        /// <summary>scheme://+:port/path/ : the path starts and ends with '/', as a URL reservation needs.</summary>
        private static string Make(string scheme, ushort port, string path)
        {
            path = (path ?? string.Empty).Trim('/');
            return string.Format(CultureInfo.InvariantCulture, "{0}://+:{1}/{2}", scheme, port, path.Length == 0 ? string.Empty : path + "/");
        }
    }
}
