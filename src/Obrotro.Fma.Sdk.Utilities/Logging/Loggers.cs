namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>The area logs of the registered <see cref="ILoggerStore"/>; the base log until one is registered.</summary>
    public static class Loggers
    {
        public static IFmaLog Base
        {
            get { return Store == null ? Log.BaseFmaLog : Store.Base; }
        }

        public static IFmaLog Cmdlet
        {
            get { return Store == null ? Log.BaseFmaLog : Store.Cmdlet; }
        }

        public static IFmaLog Dal
        {
            get { return Store == null ? Log.BaseFmaLog : Store.Dal; }
        }

        private static ILoggerStore Store
        {
            get { return TypeResolver<ILoggerStore>.Instance; }
        }
    }
}
