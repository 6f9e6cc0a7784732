/*
 * Carries only a browser name for a published desktop; it has no key and no EntityBase timestamps.
 */
namespace Obrotro.Monitor.Model
{
    public class BrokerPublishedDesktop
    {
        #region Instantiation

        public BrokerPublishedDesktop()
        {
        }
        #endregion Instantiation

        #region Public Properties

        public string BrowserName { get; set; }

        #endregion Public Properties
    }
}
