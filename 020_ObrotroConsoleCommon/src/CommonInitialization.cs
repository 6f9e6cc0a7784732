using System;
using Obrotro.Console.Common.Services;
using Unity;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Performs library initialization required by the Common COmponent
    /// </summary>
    public class CommonInitialization
    {
        /// <summary>
        /// Gets or sets a value indicating whether the component has been initialized
        /// </summary>
        /// <value><c>true</c> if this instance is initialized; otherwise, <c>false</c>.</value>
        private bool IsInitialized { get; set; }

        /// <summary>
        /// Initializes the specified container.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="componentName">The name of the component assembly</param>
        /// <param name="version">Product version</param>
        /// <param name="errorIdPrefix">The prefix which should be used to error ids issued by this component</param>
        /// <param name="logger">Component level logger instance</param>
        public static void Initialize(IUnityContainer container, string componentName, string version, string errorIdPrefix, ICommonLog logger)
        {
            // Verify parameters
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }

            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            // Log
            logger.TraceMsg("Initializing Common library...");

            // Time and do the (fast) initialization 
            TimeSpan initializationTimeSpan = OperationTimer.TimeBlock(
                () =>
                {
                    // Any failure is logged and rethrown, so the timing message below is written
                    // only on success.
                    try
                    {
                        // Verify this isn't already initalized
                        CommonInitialization commonInitialization =
                            container.Resolve<CommonInitialization>();

                        // Until an instance is registered below, Resolve builds a new unflagged
                        // object each time. The flag is therefore true only after an earlier call
                        // completed, and a second call fails here.
                        if (commonInitialization.IsInitialized)
                        {
                            throw new InvalidOperationException(
                                "The Obrotro.Console.Common library has already been initialized");
                        }

                        // Register useful services
                        container.RegisterInstance<ICommonLog>(logger);
                        // EventBus must be resolved after ICommonLog is registered, because the
                        // CommonObject constructor resolves ICommonLog from the container.
                        container.RegisterInstance<IEventBus>(container.Resolve<EventBus>());
                        container.RegisterInstance<IComponentInfo>(new ComponentInfo(version, componentName, errorIdPrefix));
                        container.RegisterInstance<ICredentialsService>(container.Resolve<CredentialsService>());
                        container.RegisterInstance<IAnalyticsService>(new NullAnalyticsService());

                        // Register ourselves as having been initialized
                        container.RegisterInstance(commonInitialization);
                        // The registered instance is this same object, so every later Resolve sees
                        // the flag. If any registration above throws, the flag stays false.
                        commonInitialization.IsInitialized = true;
                    }
                    catch (Exception ex)
                    {
                        logger.TraceErr("Failure initializing Common library: {0}", ex);
                        throw;
                    }
                });

            // Log the time the initialize took
            logger.TraceMsg("Common library initialized ({0:0.0}ms)", initializationTimeSpan.TotalMilliseconds);
        }

        /// <summary>
        /// Checks that the Common library has been initialized.  Once the Common library has been initialized this method
        /// will return immediately.  This is a utility method commonly used by other libraries which need to want the Common
        /// library to be initialized but don't want to carry around a reference to it (interface component).  The other library
        /// can check if this method is called before making any calls to this library, so it doesn't have to have strong
        /// ordering guarantees at app init time.
        /// 
        /// As a secondary benefit, it could be called from Unit Tests to verify that things have initialized
        /// properly at app startup time.
        /// </summary>
        /// <param name="container">The container.</param>
        public static void VerifyInitialized(IUnityContainer container)
        {
            // Before Initialize has run, Resolve returns a fresh unflagged instance, so this check
            // throws.
            CommonInitialization commonInit = container.Resolve<CommonInitialization>();

            if (!commonInit.IsInitialized)
            {
                throw new InvalidOperationException(
                    "The Obrotro.Console.Common library has not been initialized");
            }
        }
    }
}
