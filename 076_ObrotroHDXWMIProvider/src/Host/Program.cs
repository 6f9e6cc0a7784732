// Host of the HDX WMI provider. On Windows WMI itself loads the provider; here this program registers the
// provider's classes in root\obrotro\hdx with WMI and serves them until its input ends, then withdraws them.
// Each input line is a WQL query in root\obrotro\hdx, answered with one line per instance, e.g.
//   select * from Obrotro_VirtualChannel_Thinwire_Enum where sessionid=0
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Instrumentation;
using System.Reflection;

namespace Obrotro.HDX.WMI.Provider.Host
{
    public static class Program
    {
        const string Namespace = @"root\obrotro\hdx";

        public static int Main(string[] args)
        {
            return Run(Console.In, Console.Out);
        }

        public static int Run(TextReader input, TextWriter output)
        {
            Type[] classes = typeof(Program).Assembly.GetTypes()
                .Where(t => t.IsDefined(typeof(ManagementEntityAttribute), false)).ToArray();
            foreach (Type type in classes)
            {
                InstrumentationManager.RegisterType(type);
            }
            try
            {
                string query;
                while ((query = input.ReadLine()) != null)
                {
                    if (query.Trim().Length == 0)
                    {
                        continue;
                    }
                    try
                    {
                        foreach (ManagementBaseObject instance in new ManagementObjectSearcher(Namespace, query).Get())
                        {
                            output.WriteLine(string.Join(" ", instance.Properties.Cast<PropertyData>().Select(p => p.Name + "=" + Text(p.Value))));
                        }
                    }
                    catch (ManagementException e)
                    {
                        output.WriteLine(e.Message);
                    }
                }
            }
            finally
            {
                foreach (Type type in classes)
                {
                    InstrumentationManager.UnregisterType(type);
                }
            }
            return 0;
        }

        static string Text(object value)
        {
            var list = value as string[];
            return (list != null) ? "[" + string.Join(",", list) + "]" : Convert.ToString(value);
        }
    }
}
