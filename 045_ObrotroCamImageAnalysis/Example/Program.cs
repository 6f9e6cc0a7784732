// Example caller of the image analysis library: it runs the loaders that the library holds (the capabilities
// of the Obrotro products, and the well-known products installed) on this machine's registry, and writes the
// ImageData as DataContract XML to standard output. A loader that fails is listed under Errors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Obrotro.Cam.ImageAnalysis.Data;
using Obrotro.Cam.ImageAnalysis.DataLoaders;
using Obrotro.Cam.ImageAnalysis.Internal;

namespace Obrotro.Cam.ImageAnalysis.Example
{
    public static class Program
    {
        sealed class Settings : IImageAnalyzerSettings
        {
        }

        public static int Main(string[] args)
        {
            Run(Console.Out);
            return 0;
        }

        public static void Run(TextWriter output)
        {
            var errors = new List<Error>();
            var data = new ImageData { MachineName = Environment.MachineName, Errors = errors };
            Load(errors, () =>
            {
                var capabilities = new CapabilitiesLoader(new Settings()).Execute().ToList();
                data.Capabilities = new CapabilityCollection(capabilities.OfType<Capability>().Select(x => x.Name));
                data.Properties = capabilities.OfType<CapabilityProperty>().ToList();
            });
            Load(errors, () => data.Products = WellKnownProduct.GetAll().Select(InstalledProducts.Find).Where(x => x != null).ToList());
            using (var writer = XmlWriter.Create(output, new XmlWriterSettings { Indent = true }))
            {
                new DataContractSerializer(typeof(ImageData)).WriteObject(writer, data);
            }
            output.WriteLine();
        }

        static void Load(List<Error> errors, Action load)
        {
            try
            {
                load();
            }
            catch (Exception e)
            {
                errors.Add(new Error { Exception = e.ToString(), ExceptionTypeName = e.GetType().FullName, Message = e.Message });
            }
        }
    }
}
