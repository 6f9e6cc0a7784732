/*
 * Base class for monitor workers. Each constructor stores a config listener and a site-services
 * lease listener, then subscribes private handlers either to the given virtual site context's
 * sources or to the process-wide singletons. Whatever each source's RegisterListener returns is
 * passed straight to the matching handler, so the derived listener runs once during construction
 * and again on later changes. Because these abstract listeners are first called from the base
 * constructor, a derived class's constructor body has not yet run when they execute.
 */
using System;
using System.Linq;

using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Logic;

namespace Obrotro.Monitor.Common
{
    public abstract class MonitorWorker : IMonitorWorker
    {
        /// <summary>
        /// When null, registration falls back to MonitorSystemConfiguration.GetInstance() and
        /// SiteServicesLeaseStateManager.Instance.
        /// </summary>
        protected MonitorVirtualSiteContextBase _virtualSiteContext;
        private Action<IMonitorSystemConfiguration> _configDelegate;
        private Action<ISiteServicesLeaseState> _siteServicesDelegate;

        public abstract void StartWorker();
        public abstract void StopWorker();
        public abstract string Name { get; }
        public abstract Boolean Running { get; protected set; }
        protected abstract void ConfigChangeListener(IMonitorSystemConfiguration newConfig);
        protected abstract void SiteServicesChangeListener(ISiteServicesLeaseState newLease);

        protected MonitorWorker()
        {
            RegisterConfigChangeListener(ConfigChangeListener);
            RegisterSiteServicesChangeListener(SiteServicesChangeListener);
        }

        protected MonitorWorker(MonitorVirtualSiteContextBase virtualContextBase)
        {
            // Must be assigned before the Register calls, because they read it to choose between
            // the context's sources and the global ones.
            _virtualSiteContext = virtualContextBase;

            RegisterConfigChangeListener(ConfigChangeListener);
            RegisterSiteServicesChangeListener(SiteServicesChangeListener);
        }

        /// <summary>
        /// Used to register a singular delegate to receive config
        /// callbacks from this class. To manage deregistration of listeners,
        /// child classes need to do it manually and keep a reference to
        /// the current callback delegate passed.
        /// </summary>
        /// <param name="callback"></param>
        protected void RegisterConfigChangeListener(Action<IMonitorSystemConfiguration> callback)
        {
            // Stored before RegisterListener is called, so the immediate handler call already has
            // a delegate to forward to. Calling this again replaces the stored delegate and
            // registers ConfigChangeHandler with the source once more.
            _configDelegate = callback;

            if (_virtualSiteContext != null)
            {
                ConfigChangeHandler(_virtualSiteContext.MonitorSystemConfiguration.RegisterListener(ConfigChangeHandler));
            }
            else
            {
                ConfigChangeHandler(MonitorSystemConfiguration.GetInstance().RegisterListener(ConfigChangeHandler));
            }
        }

        protected void RegisterSiteServicesChangeListener(Action<ISiteServicesLeaseState> callback)
        {
            _siteServicesDelegate = callback;

            if (_virtualSiteContext != null)
            {
                SiteServicesChangeHandler(_virtualSiteContext.SiteServicesLeaseStateManager.RegisterListener(SiteServicesChangeHandler));
            }
            else
            {
                SiteServicesChangeHandler(SiteServicesLeaseStateManager.Instance.RegisterListener(SiteServicesChangeHandler));
            }
        }

        private void ConfigChangeHandler(IMonitorSystemConfiguration newConfig)
        {
            // Forwards the new value only when a listener delegate has been stored.
            if (_configDelegate != null && _configDelegate.GetInvocationList().Any())
            {
                _configDelegate(newConfig);
            }
        }

        private void SiteServicesChangeHandler(ISiteServicesLeaseState newState)
        {
            if (_siteServicesDelegate != null && _siteServicesDelegate.GetInvocationList().Any())
            {
                _siteServicesDelegate(newState);
            }
        }
    }
}
