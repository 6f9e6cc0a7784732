using System;
using System.IO;
using System.Linq;

namespace Obrotro.Console.Common.IconConverter
{
    public static class EmbeddedResources
    {
        /// <summary>
        /// The resource of the id's assembly named after the id ("....&lt;id&gt;.&lt;ext&gt;"); icon files
        /// (.ico, .icl, .exe, .dll) come back as their first icon in ICO form.
        /// </summary>
        public static EmbeddedResourceInfo GetEmbeddedResource(Enum embeddedResourceId)
        {
            var assembly = embeddedResourceId.GetType().Assembly;
            var name = assembly.GetManifestResourceNames()
                .First(n => ("." + Path.GetFileNameWithoutExtension(n)).EndsWith("." + embeddedResourceId, StringComparison.Ordinal));

            using (var stream = assembly.GetManifestResourceStream(name))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                var isIcon = new[] { ".ico", ".icl", ".exe", ".dll" }.Contains(Path.GetExtension(name).ToLowerInvariant());
                return new EmbeddedResourceInfo(name, isIcon ? IconExtractor.ExtractIcons(memory).First() : memory.ToArray());
            }
        }
    }
}
