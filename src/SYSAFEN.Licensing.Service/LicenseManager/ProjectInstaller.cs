/*
 * Registers the service through the designer-built installers, to run as LocalSystem with delayed
 * automatic start, and starts it right after installation by looking it up under the configured
 * service name.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace LicenseManager
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            using (ServiceController sc = new ServiceController(this.serviceInstaller.ServiceName))
            {
                sc.Start();
            }
        }
    }
}
