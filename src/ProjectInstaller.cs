/*
 * Registers the service with the installer tools: a process installer sets it to run as the local
 * system account, and a service installer sets its name, display name and description.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace LaunchingService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service name set here matches the one Service1 gives itself.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceInstaller1.Description = "Servizio per il lancio di applicazioni";
            this.serviceInstaller1.DisplayName = "iQuoteService";
            this.serviceInstaller1.ServiceName = "LaunchingService";
            this.Installers.AddRange(new Installer[]
            {
                this.serviceProcessInstaller1,
                this.serviceInstaller1
            }
            );
        }
    }

}
