/*
 * Entry point that runs the RendaRen service when started without arguments and otherwise installs
 * or uninstalls it from the command line through the assembly's installers and ServiceController.
 * With "-install" the service is installed and then started; with "-uninstall" it is stopped and
 * then removed. Any other single argument throws NotImplementedException, and two or more
 * arguments do nothing. Each helper first checks IsInstalled and returns early when there is
 * nothing to do.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SYSAFEN.Licensing.Service
{
    static class Program
    {
        /// <summary>
        /// Must match the ServiceName set in ProjectInstaller's designer code and in RendaRen,
        /// because ServiceController finds the service by this name.
        /// </summary>
        const string serviceName = "RendaRen";
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                ServiceBase[] ServicesToRun = new ServiceBase[] { new RendaRen() };
                ServiceBase.Run(ServicesToRun);
            }
            else if (args.Length == 1)
            {
                switch (args[0])
                {
                    case "-install":
                        InstallService();
                        StartService();
                        break;
                    case "-uninstall":
                        StopService();
                        UninstallService();
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
        }
        /// <summary>
        /// Reading Status throws when no service with this name exists, and that is taken to mean
        /// the service is not installed.
        /// </summary>
        static bool IsInstalled()
        {
            using (ServiceController controller = new ServiceController(serviceName))
            {

                try
                {
                    ServiceControllerStatus status = controller.Status;
                }
                catch
                {
                    return false;
                }

                return true;
            }
        }
        static bool IsRunning()
        {
            using (ServiceController controller = new ServiceController(serviceName))
            {
                if (!IsInstalled()) return false;
                return (controller.Status == ServiceControllerStatus.Running);
            }
        }
        /// <summary>
        /// The AssemblyInstaller runs the installers marked RunInstaller(true) in the assembly that
        /// contains RendaRen, with no command-line options; UseNewContext gives it a fresh install
        /// context.
        /// </summary>
        static AssemblyInstaller GetInstaller()
        {
            AssemblyInstaller installer = new AssemblyInstaller(typeof(RendaRen).Assembly, null);
            installer.UseNewContext = true;
            return installer;
        }
        static void InstallService()
        {
            if (IsInstalled()) return;

            using (AssemblyInstaller installer = GetInstaller())
            {
                // The same state dictionary is passed to Install, Commit and Rollback, so each
                // step sees what the earlier steps recorded.
                IDictionary state = new Hashtable();
                try
                {
                    installer.Install(state);
                    installer.Commit(state);
                }
                catch
                {
                    // Errors from Rollback are swallowed so that the original install exception is
                    // the one rethrown.
                    try
                    {
                        installer.Rollback(state);
                    }
                    catch { }
                    throw;
                }
            }
        }

        static void UninstallService()
        {
            if (!IsInstalled()) return;
            using (AssemblyInstaller installer = GetInstaller())
            {
                IDictionary state = new Hashtable();
                installer.Uninstall(state);
            }
        }

        static void StartService()
        {
            if (!IsInstalled()) return;
            using (ServiceController controller = new ServiceController(serviceName))
            {
                if (controller.Status != ServiceControllerStatus.Running)
                {
                    controller.Start();
                    // WaitForStatus throws a timeout exception if the service has not reached
                    // Running within ten seconds; StopService waits for Stopped in the same way.
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                }
            }
        }

        static void StopService()
        {
            if (!IsInstalled()) return;
            using (ServiceController controller = new ServiceController(serviceName))
            {
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }
            }
        }
    }
}
