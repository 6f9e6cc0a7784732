using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Unity;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Turns an exception into the error id shown to the user: the first registered helper that
    /// gives one, else the component's error-id prefix and the exception's HResult.
    /// </summary>
    public static class ErrorIdHelper
    {
        private static readonly List<Func<Exception, string>> Helpers = new List<Func<Exception, string>>();

        public static void RegisterExceptionIdentityHelper(Func<Exception, string> helper)
        {
            if (helper == null)
                throw new ArgumentNullException("helper");

            lock (Helpers)
            {
                Helpers.Add(helper);
            }
        }

        public static string ExceptionToErrorId(IUnityContainer container, Exception exception)
        {
            lock (Helpers)
            {
                var errorId = Helpers.Select(helper => helper(exception)).FirstOrDefault(id => id != null);
                if (errorId != null)
                    return errorId;
            }

            return container.Resolve<IComponentInfo>().ErrorIdPrefix + "-" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture);
        }
    }
}
