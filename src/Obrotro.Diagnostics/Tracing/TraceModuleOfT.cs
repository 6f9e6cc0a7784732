/*
 * Static trace helpers for a module named by the installer type TInstaller. Each closed generic
 * type resolves the name once and writes Information, Warning or Error lines through TraceWriter.
 * Each level has two forms: one prefixes the message with the result of TC.TakePending(), the
 * other with the string form of a given TC.
 */
namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>A trace module whose installer type names it; its lines go out under the installer's module name.</summary>
    public abstract class TraceModule<TInstaller> where TInstaller : TraceModuleInstaller
    {
        /// <summary>
        /// Set by the static initializer once per TInstaller, so the attribute is read only on
        /// first use.
        /// </summary>
        private static readonly string Name = ModuleName();

        public static void TraceInformation(string fmt, params object[] args)
        {
            TraceWriter.Write(Name, "Information", TC.TakePending() + TraceWriter.Format(fmt, args));
        }

        public static void TraceInformation(TC context, string fmt, params object[] args)
        {
            // Concatenation turns a null context into an empty prefix.
            TraceWriter.Write(Name, "Information", context + TraceWriter.Format(fmt, args));
        }

        public static void TraceWarning(string fmt, params object[] args)
        {
            TraceWriter.Write(Name, "Warning", TC.TakePending() + TraceWriter.Format(fmt, args));
        }

        public static void TraceWarning(TC context, string fmt, params object[] args)
        {
            TraceWriter.Write(Name, "Warning", context + TraceWriter.Format(fmt, args));
        }

        public static void TraceError(string fmt, params object[] args)
        {
            TraceWriter.Write(Name, "Error", TC.TakePending() + TraceWriter.Format(fmt, args));
        }

        public static void TraceError(TC context, string fmt, params object[] args)
        {
            TraceWriter.Write(Name, "Error", context + TraceWriter.Format(fmt, args));
        }

        private static string ModuleName()
        {
            var attributes = typeof(TInstaller).GetCustomAttributes(typeof(TraceModuleAttribute), false);
            // Reads TraceModuleAttribute's Name, else the installer type's simple name; inherited
            // attributes are ignored.
            return attributes.Length > 0 ? ((TraceModuleAttribute)attributes[0]).Name : typeof(TInstaller).Name;
        }
    }
}
