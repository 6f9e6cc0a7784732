namespace Obrotro.Console.Common.Services
{
    public interface IAnalyticsService
    {
        void TimingHit(string category, string variable, long milliseconds, string label);
    }
}
