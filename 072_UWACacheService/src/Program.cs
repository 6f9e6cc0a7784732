using System.ServiceModel;
using System.ServiceProcess;

namespace UWACacheService
{
    /// <summary>
    /// The service process: while running it hosts UWACacheServiceImpl at the endpoints of its .config.
    /// </summary>
    public class Program : ServiceBase
    {
        private ServiceHost host;

        public Program()
        {
            ServiceName = "ObrotroUWACacheService";
        }

        public static void Main()
        {
            ServiceBase.Run(new Program());
        }

        protected override void OnStart(string[] args)
        {
            host = new ServiceHost(typeof(UWACacheServiceImpl));
            host.Open();
        }

        protected override void OnStop()
        {
            host.Close();
        }
    }
}
