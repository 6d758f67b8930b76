using System.ServiceProcess;

namespace SyvoRio
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            // ServiceBase.Run hands the service to the service control manager and blocks until
            // the service stops.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new APIServiceTest()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
