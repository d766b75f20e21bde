using System.Configuration.Install;
using System.ServiceProcess;

namespace Untitled
{
    internal static class Program
    {
        /// <summary> 
        /// The main entry point for the application.
        /// </summary> 
        static void Main()
        {


            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[] 
			{ 
				new Service1() 
			};
            // Blocks while the services run; this only works when the service control manager
            // starts the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
