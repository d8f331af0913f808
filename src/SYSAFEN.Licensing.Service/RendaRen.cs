/*
 * Windows service that hosts LicenseManService over a local named pipe and runs periodic
 * subscription renewal. OnStart calls HttpUtils.Tls.ForceTls12 and opens a WCF ServiceHost for the
 * ILicenseMan contract. It then runs maintenance once right away on a background task and
 * afterwards every hour from a timer. OnStop closes the host and disposes the timer.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;
using SYSAFEN.Licensing.ServiceLib;
using SYSAFEN.Licensing.ServiceLib.Services;
using SYSAFEN.Licensing.Shared.Utils;
using HttpUtils = SYSAFEN.Licensing.Shared.Utils.HttpUtils;
using SYSAFEN.Licensing.Shared.ServiceContracts;

namespace SYSAFEN.Licensing.Service
{
    public class RendaRen : ServiceBase
    {
        public ServiceHost serviceHost = null;
        static LicenseServiceLib licenseServiceLib;
        System.Timers.Timer timer;
        /// <summary>
        /// 1000 * 60 * 60 = 3,600,000 milliseconds, so maintenance runs once an hour.
        /// </summary>
        double timerInterval = 1000 * 60 * 60;/* milliseconds */

        private IContainer components = null;
        private LicenseManager.ProjectInstaller projectInstaller;

        public RendaRen()
        {
            licenseServiceLib = new LicenseServiceLib();
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            HttpUtils.Tls.ForceTls12();
            LogService.LogInfo("Starting VP Licensing service.", true);
            LogService.LogInfo(string.Format("License service version is {0}.", LicenseManService.Version), true);
            // A host left from an earlier start is closed before a new one replaces it in the
            // field.
            if (serviceHost != null)
            {
                LogService.LogDebug("Closing existing service host.");
                serviceHost.Close();
            }
            // Create a ServiceHost for the LicenseManService type on the named pipe base address
            LogService.LogDebug("Creating new service host.");
            // Clients reach the single endpoint at the base address plus "/" over
            // NetNamedPipeBinding, which accepts only local connections.
            serviceHost = new ServiceHost(typeof(LicenseManService), new Uri("net.pipe://localhost/SYSAFEN.Licensing.Service.Pipe"));
            serviceHost.AddServiceEndpoint(typeof(ILicenseMan), new NetNamedPipeBinding(), "/");
            LogService.LogDebug("Opening service host.");
            try
            {
                serviceHost.Open();
            }
            catch (Exception e)
            {
                LogService.LogError("Could not open service host.");
                LogService.LogError(e);
                // Rethrowing makes the start fail, so the maintenance task and the timer below are
                // never set up when the host cannot be opened.
                throw e;
            }

            // Runs maintenance immediately instead of waiting an hour for the first tick; the
            // timer field may still be null when it is passed here, and the handler ignores it.
            Task.Factory.StartNew(() =>
            {
                timer_Elapsed(timer, null);
            });
            timer = new System.Timers.Timer(timerInterval);
            // AutoReset keeps the timer firing at every interval until OnStop stops it.
            timer.AutoReset = true;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            timer.Start();
        }
        protected override void OnStop()
        {
            LogService.LogInfo("Stopping VP Licensing service.", true);
            try
            {
                if (serviceHost != null)
                {
                    LogService.LogDebug("Closing existing service host.");
                    serviceHost.Close();
                    serviceHost = null;
                }
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                throw e;
            }
            timer.Stop();
            timer.Dispose();
            timer = null;
        }

        /// <summary>
        /// Called both from the start-up task and from the timer's thread-pool thread; it ignores
        /// both arguments.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            LogService.LogInfo("Performing periodic maintenance.");
            LicenseServiceLib.RenewExpiredSubscriptions();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the same service name that Program and ProjectInstaller use.
        /// </summary>
        private void InitializeComponent()
        {
            this.projectInstaller = new LicenseManager.ProjectInstaller();
            // 
            // RendaRen
            // 
            this.ServiceName = "RendaRen";
        }
    }
}
