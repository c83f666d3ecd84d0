/*
 * Starts the Service class in the current process through TestStartupAndStop when run
 * interactively, and otherwise hands it to the Windows service control manager.
 */
using System;
using System.ServiceProcess;

namespace GarmeMex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            if (Environment.UserInteractive)
            {
                var service = new Service();
                service.TestStartupAndStop(args);
            }
            else
            {
                ServiceBase.Run(new ServiceBase[] { new Service() });
            }
        }
    }
}
