using System.ServiceProcess;

namespace PrivaLor
{
    static class Program
    {
        /// <summary>
        /// The main entry point: hands the service to the service control manager (mono-service
        /// off Windows).
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new ZalriNex()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
