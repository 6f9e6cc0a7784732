using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Obrotro.Console.Common.Properties;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// This class helps with some of the common tasks dealing with convert a .NET exception into something which
    /// we can surface to our users.
    /// </summary>
    public static class ExceptionHelper
    {
        #region Members
        /// <summary>
        /// A tag that that holds the support URL. For use with Exception.Data dictionary.
        /// </summary>
        public const string SupportUrlTag = @"Obrotro_SupportUrl";

        /// <summary>
        /// A tag that suppresses the error details. For use with Exception.Data dictionary.
        /// </summary>
        public const string SuppressErrorDetailsTag = "Obrotro_SuppressErrorDetails";

        /// <summary>
        /// A tag that holds the source of the error. For use with Exception.Data dictionary.
        /// </summary>
        public const string ErrorSourceTag = "Error Source";

        /// <summary>
        /// This is the display name of our application.
        /// </summary>
        public const string StudioDisplayName = @"Obrotro Studio";

        /// <summary>
        /// Specifies if under this exception the error details should be omitted. 
        /// </summary>
        public static void SuppressErrorDetails(this Exception exception)
        {
            // Throws on null. Calling it again just overwrites the same Data entry.
            if (exception == null)
                throw new ArgumentNullException("exception");

            // SuppressDetailsOnTaggedExceptions only honours a boxed bool true, so a bool must be
            // stored here, not a string.
            exception.Data[SuppressErrorDetailsTag] = true;
        }

        /// <summary>
        /// Attaches a support URL to this exception
        /// </summary>
        public static void AttachSupportUrl(this Exception exception, Uri supportUrl, bool suppressErrorDetails = false)
        {
            if (exception == null)
                throw new ArgumentNullException("exception");

            if (supportUrl == null)
                throw new ArgumentNullException("supportUrl");

            // Stored as a Uri because ExtractSupportUrl reads it back with "as Uri". The key is a
            // string, so ExceptionDataGenerator also prints this entry in the details.
            exception.Data[SupportUrlTag] = supportUrl;
            if (suppressErrorDetails)
            {
                SuppressErrorDetails(exception);
            }
        }

        #endregion
        
        #region Public Methods

        /// <summary>
        /// This message returns a human readably representation of what went wrong. This is useful for showing the user
        /// generic errors and exceptions in a format that they can understand.
        /// </summary>
        public static string GetFriendlyExceptionMessage(Exception exception)
        {
            // Known wrappers are peeled off first so message generators see the real error. A null
            // exception throws in UnwrapException.
            exception = UnwrapException(exception);

            // Find the first generator that returns non-null when applied.
            return MessageGenerators
                .Select(gen => gen(exception))
                .FirstOrDefault(message => message != null) ?? exception.Message;
        }

        /// <summary>
        /// This returns details about an exception which is useful for logging or attaching to support calls.
        /// </summary>
        public static string GetExceptionDetails(Exception exception)
        {
            // Locker keeps registration from adding to DetailsGenerators while it is being
            // enumerated here.
            lock (Locker)
            {
                // The first level gets the "Exception" header and every later level in the
                // InnerException chain gets the "Inner exception" header.
                bool isFirstException = true;

                StringBuilder stringBuilder = new StringBuilder();
                // Walks the whole chain without unwrapping, so wrapper exceptions appear here too.
                // Every generator runs on each level, and null results are skipped.
                while (exception != null)
                {
                    stringBuilder.AppendLine(isFirstException ? CommonResources.ExceptionHelper_Exception : CommonResources.ExceptionHelper_InnerException);

                    // Find all generators that return non-null when applied.
                    foreach (string msg in DetailsGenerators
                        .Select((gen => gen(exception)))
                        .Where(message => message != null))
                    {
                        // Each line of msg is indented four spaces under its level header.
                        AppendIndented(stringBuilder, msg, 4);
                    }

                    exception = exception.InnerException;
                    isFirstException = false;
                }

                var result = stringBuilder.ToString();
                // A non-null exception always writes at least one header, so null comes back only
                // for a null input.
                return string.IsNullOrEmpty(result) ? null : result;
            }
        }

        /// <summary>
        /// The secure detail just contains the custom details and no normal or com exception details.
        /// </summary>
        public static string GetExceptionSecureDetail(Exception exception)
        {
            // Secure detail uses only the Data dictionary generator, which leaves out the stack
            // trace and the COM HResult.
            bool isFirstException = true;

            StringBuilder stringBuilder = new StringBuilder();
            while (exception != null)
            {
                string header = isFirstException ? CommonResources.ExceptionHelper_Exception : CommonResources.ExceptionHelper_InnerException;
                string details = ExceptionDataGenerator(exception);

                // A level with no string-keyed Data entries is dropped along with its header. An
                // "Inner exception" block can therefore appear with no "Exception" block before
                // it.
                if (!string.IsNullOrEmpty(details))
                {
                    stringBuilder.AppendLine(header);
                    AppendIndented(stringBuilder, details, 4);
                }

                exception = exception.InnerException;
                isFirstException = false;
            }

            string result = stringBuilder.ToString();
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// This returns any "Learn More" URL associated with this exception.
        /// </summary>
        public static Uri GetLearnMoreUrl(Exception exception)
        {
            // Unwrapped like the friendly message, so a support URL tagged on a wrapper that has
            // an inner exception is not found.
            exception = UnwrapException(exception);

            foreach (Func<Exception, Uri> gen in LearnMoreUrlGenerators)
            {
                // The first non-null URL in registration order wins, with the built-in
                // ExtractSupportUrl first. A generator that throws is skipped.
                try
                {
                   
                    Uri result = gen(exception);
                    if (result != null)
                        return result;
                }
                catch (Exception)
                {
                    // Ignore bad generators
                }
            }

            return null;
        }

        /// <summary>
        /// This allows users of the helper class to register new types of exceptions which are simply wrappers for
        /// other .NET exceptions.
        /// </summary>
        public static void RegisterWrapperException<T>() where T : Exception
        {
            // UnwrapException matches the exact runtime type, so types derived from T are not
            // unwrapped.
            lock (Locker)
                WrapperExceptionTypes.Add(typeof(T));
        }

        /// <summary>
        /// This allows you to register a new message handler which when passed a .NET exception will return a human 
        /// friendly exception.
        /// </summary>
        public static void RegisterExceptionMessageGenerator(Func<Exception, string> generator)
        {
           lock (Locker)
           {
                if (generator == null)
                    throw new ArgumentNullException("generator");

                // The first non-null message wins, so earlier registrations take priority. With
                // none registered, exception.Message is used.
                MessageGenerators.Add(generator);
           }
        }

        /// <summary>
        /// This allows you to register a new details generator for .NET exception, details should be 
        /// a multi-line log for this exception which can be used to log information to a log file.
        /// </summary>
        public static void RegisterExceptionDetailsGenerator(Func<Exception, string> generator)
        {
            lock (Locker)
            {
                if (generator == null)
                    throw new ArgumentNullException("generator");

                // Runs after the three built-in generators, so its output follows the stack trace
                // within each level.
                DetailsGenerators.Add(generator);
            }
        }

        /// <summary>
        /// This allows you to register a new anonymous details generator for .NET exception,
        /// an anonymous details is a collection of key, value pairs, for analytics purposes, 
        /// we should provide consolidated anonymous details for UE report.
        /// </summary>
        public static void RegisterExceptionAnonymousMultipleDetailsGenerator(Func<Exception, IList<KeyValuePair<string, string>>> generator)
        {
            lock (Locker)
            {
                if (generator == null)
                    throw new ArgumentNullException("generator");

                // The set rejects a delegate that is already registered, and the list keeps
                // registration order for output.
                if (AnonymousDetailsGeneratorSet.Add(generator))
                {
                    AnonymousDetailsGenerators.Add(generator);
                }
            }
        }

        /// <summary>
        /// This allows you to register a new anonymous details generator for .NET exception, we provide
        /// it for convenience, it only have one key value pair (normally numbers or version compares) for analytics purposes.
        /// </summary>
        public static void RegisterExceptionAnonymousDetailsGenerator(Func<Exception, KeyValuePair<string, string>?> generator)
        {
            if (generator == null)
                throw new ArgumentNullException("generator");

            // Deduplication has to use the caller's delegate. The wrapping lambda below is a new
            // object on every call and would never match in AnonymousDetailsGeneratorSet.
            bool added;
            lock (Locker)
                added = AnonymousSingleDetailsGeneratorSet.Add(generator);
            // RegisterExceptionAnonymousMultipleDetailsGenerator takes Locker itself.
            if (added)
            {
                RegisterExceptionAnonymousMultipleDetailsGenerator(delegate(Exception exception)
                {
                    KeyValuePair<string, string>? generatedItem = generator(exception);
                    // Null means no detail. GetExceptionAnonymousDetails filters out the null the
                    // wrapper returns.
                    if (generatedItem == null)
                        return null;

                    return new[] { generatedItem.Value };
                });
            }
        }

        /// <summary>
        /// This allows you to register a generator which will create a "Learn More" URL for an exception.
        /// </summary>
        public static void RegisterLearnMoreUrlGenerator(Func<Exception, Uri> generator)
        {
          lock (Locker)
            {
                if (generator == null)
                    throw new ArgumentNullException("generator");

                // Runs after ExtractSupportUrl, so a URL tagged on the exception takes precedence
                // over this generator.
                LearnMoreUrlGenerators.Add(generator);
            }
        }

        public static Exception GetOriginalInnerException(Exception exception)
        {
            // Returns the input unchanged when it is not a registered wrapper type or has no inner
            // exception.
            return UnwrapException(exception);
        }

        /// <summary>
        /// This method returns True if we should show error details via UI such as an error dialog box.
        /// </summary>
        public static bool ShouldShowDetails(Exception exception)
        {
            // Details are shown only when no suppressor fires. Only the exception passed in is
            // checked: it is not unwrapped and its inner exceptions are not examined.
            return DetailsSuppression.All(func => !func(exception));
        }

        /// <summary>
        /// Get Anonymous details got from GetExceptionAnonymousDetails, for analytics purpose
        /// </summary>
        public static IList<KeyValuePair<string, string>> GetExceptionAnonymousDetails(Exception exception)
        {
            // Pairs from all generators are flattened in registration order, skipping null or
            // empty results. The result is never null, and the exception is not unwrapped.
            return AnonymousDetailsGenerators
                .Select(anonymousDetailsGenerator => anonymousDetailsGenerator(exception))
                .Where(details => details != null && details.Any())
                .SelectMany(details => details)
                .ToList();
        }
        #endregion

        #region Private Methods / Functions

        /// <summary>
        /// This returns a set of generators which can provide custom "Learn More" URLs (also known as support URLs or
        /// knowledge base article URLs) when specific exceptions are raised.
        /// </summary>
        private static List<Func<Exception, Uri>> CreateLearnMoreUrlGenerators()
        {
            return new List<Func<Exception, Uri>>
            {
                // If an exception is thrown, and the SupportUrlTag property was set, then return the support URL.
                ExtractSupportUrl
            };
        }

        private static Uri ExtractSupportUrl(Exception e)
        {
            if (!e.Data.Contains(SupportUrlTag))
                return null;

            // Any value under the tag that is not a Uri yields null.
            return e.Data[SupportUrlTag] as Uri;
        }

        /// <summary>
        /// This method appends a string to a StringBuilder providing custom indentation.
        /// </summary>
        private static void AppendIndented(StringBuilder sb, string str, int indent)
        {
            string padding = new string(' ', indent);
            // Splitting on '\n' and stripping '\r' handles both CRLF and LF. A trailing newline in
            // str adds one final line containing only padding.
            foreach (string line in str.Split('\n'))
            {
                sb.Append(padding);
                sb.AppendLine(line.Replace("\r", ""));
            }
        }

        /// <summary>
        /// This returns a set of types that are known wrapper types. Throwing one of these exceptions simply means 
        /// that the module raising the exception has wrapped an underlying exception so it can be reported to calling
        /// code. Rather than bubbling up that wrapper to the calling code, setting it as the inner exception of
        /// the wrapper is less disruptive to users of libraries. For example, when a TargetInvocationException is
        /// raised (thrown as below), it signifies an exception was raised by the library you called but is simply being
        /// wrapped so yoiu can handle it. This is essentially a way to hide unnecessary exceptions from the user in the UI.
        /// 
        /// try 
        /// {
        ///      method.Invoke(...)
        /// }
        /// catch (TargetInvocationException ex)
        /// {
        ///      throw ex.InnerException;
        /// }
        /// </summary>
        private static HashSet<Type> CreateWrappers()
        {
            // UnwrapException matches these by exact type.
            return new HashSet<Type>{  typeof (System.Reflection.TargetInvocationException), typeof (ObrotroAggregateException)};
        }

        /// <summary>
        /// This returns a set of "details" generators which when passed an exception return information about the exception
        /// which is useful for logging, or providing to a dialog box. This returns new List each time because generators
        /// can be replaced by callers.
        /// </summary>
        private static List<Func<Exception, string>> CreateDetailsGenerators()
        {
            // This order sets the order within each level of the details: Data entries, then
            // HResult, then stack trace.
            return new List<Func<Exception, string>>{
                ExceptionDataGenerator,
                ComExceptionDetailsGenerator,
                StackTraceGenerator
            };
        }

        /// <summary>
        /// This returns a blank list of generators which are used to pass back anonymous details for analytics purpose.
        /// It will always starts with an empty list.
        /// </summary>
        private static IList<Func<Exception, IList<KeyValuePair<string, string>>>> CreateAnonymousGenerators()
        {
            return new List<Func<Exception, IList<KeyValuePair<string, string>>>>();
        }

        /// <summary>
        /// This generator looks for tags in the Data dictionary in the exception and returns them as an error detail.
        /// </summary>
        private static string ExceptionDataGenerator(Exception arg)
        {
            StringBuilder stringBuilder = new StringBuilder();

            // Only string keys are listed, so the support URL and suppression tags show up as
            // well. With none, an empty string is returned rather than null.
            foreach (object key in arg.Data.Keys)
            {
                var keyString = key as string;
                if (keyString != null)
                    stringBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} : {1}", keyString, arg.Data[keyString]));
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// This simply appends the type, message, and stack trace of the exception for analysis by a support person.
        /// </summary>
        private static string StackTraceGenerator(Exception arg)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("StackTrace: ");
            stringBuilder.Append(arg.GetType().FullName);
            stringBuilder.Append(" ");
            stringBuilder.AppendLine(arg.Message);
            // StackTrace is null for an exception that was never thrown, and AppendLine then
            // writes only a line break.
            stringBuilder.AppendLine(arg.StackTrace);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// If the exception is a COM exception then returns the HResult
        /// </summary>
        private static string ComExceptionDetailsGenerator(Exception arg)
        {
            var comException = arg as COMException;
            if (comException == null)
                return null;

            // ErrorCode is printed as a signed decimal int.
            return string.Format(CultureInfo.InvariantCulture, "HResult: {0}\n", comException.ErrorCode);
        }

        /// <summary>
        /// This method unwraps a wrapper exception so we can peel off any known wrapper exceptions and 
        /// return true exceptions to the caller.
        /// </summary>
        internal static Exception UnwrapException(Exception exception)
        {
            Exception next;
            // Stops at the first non-wrapper, or at a wrapper with no inner exception, which is
            // then returned itself.
            while (WrapperExceptionTypes.Contains(exception.GetType()) && (next = exception.InnerException) != null)
                exception = next;
            return exception;
        }

        private static bool SuppressIHideErrorDetails(Exception ex)
        {
            var suppressErrorDetails = ex as IHideErrorDetails;
            // Applies only when the exception implements IHideErrorDetails and its flag is true.
            return suppressErrorDetails != null && suppressErrorDetails.HideErrorDetails;
        }

        private static IList<Func<Exception, bool>> CreateDetailsSuppressors()
        {
            return new List<Func<Exception, bool>>()
            {
                SuppressIHideErrorDetails,
                SuppressDetailsOnTaggedExceptions,
            };
        }

        private static bool SuppressDetailsOnTaggedExceptions(Exception exception)
        {
            if (exception.Data.Contains(SuppressErrorDetailsTag))
            {
                // Only a boxed bool true suppresses details. The string "true" or any other value
                // does not.
                if ((exception.Data[SuppressErrorDetailsTag] as bool?) == true)
                    return true;
            }

            return false;
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// This contains a set of special exception handlers for handling exceptions which are derived from other
        /// exceptions and thus we would only need to return the inner exception to the UI rather than create a whole
        /// new UI for a wrapper.
        /// </summary>
        private static readonly HashSet<Type> WrapperExceptionTypes = CreateWrappers();

        /// <summary>
        /// Starts empty, so until something registers, the friendly message is just
        /// exception.Message.
        /// </summary>
        private static readonly IList<Func<Exception, string>> MessageGenerators = new List<Func<Exception, string>>();
        private static readonly IList<Func<Exception, string>> DetailsGenerators = CreateDetailsGenerators();
        private static readonly IList<Func<Exception, IList<KeyValuePair<string, string>>>> AnonymousDetailsGenerators = CreateAnonymousGenerators();
        private static readonly IList<Func<Exception, Uri>> LearnMoreUrlGenerators = CreateLearnMoreUrlGenerators();
        private static readonly IList<Func<Exception, bool>> DetailsSuppression = CreateDetailsSuppressors();

        private static readonly HashSet<Func<Exception, KeyValuePair<string, string>?>>
            AnonymousSingleDetailsGeneratorSet = new HashSet<Func<Exception, KeyValuePair<string, string>?>>();

        private static readonly HashSet<Func<Exception, IList<KeyValuePair<string, string>>>>
            AnonymousDetailsGeneratorSet = new HashSet<Func<Exception, IList<KeyValuePair<string, string>>>>();

        /// <summary>
        /// Guards the registration lists and sets, and GetExceptionDetails.
        /// </summary>
        private static readonly object Locker = new object();

        #endregion

    }
}
