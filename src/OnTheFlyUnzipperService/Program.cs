using System.ServiceProcess;

namespace OnTheFlyUnzipperService
{
    static class Program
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
            // Blocks until the service control manager stops every service in the array.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
