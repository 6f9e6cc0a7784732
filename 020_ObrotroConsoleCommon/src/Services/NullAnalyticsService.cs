namespace Obrotro.Console.Common.Services
{
    /// <summary>Sends nothing: the analytics service that CommonInitialization registers.</summary>
    public class NullAnalyticsService : IAnalyticsService
    {
        public void TimingHit(string category, string variable, long milliseconds, string label)
        {
        }
    }
}
