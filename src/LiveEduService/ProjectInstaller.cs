/*
 * Registers the Windows service named LiveEduService for installation, pairing a process installer
 * with a service installer set to start the service automatically.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace LiveEduService
{
    /// <summary>
    /// RunInstaller(true) lets installation tools such as InstallUtil find and run this installer.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private System.ServiceProcess.ServiceProcessInstaller LiveEduServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller LiveEduInstaller;
        /// <summary>
        /// Never assigned in this class, so it stays null and Dispose skips it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        private void InitializeComponent()
        {
            this.LiveEduServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.LiveEduInstaller = new System.ServiceProcess.ServiceInstaller();

            this.LiveEduServiceProcessInstaller.Password = null;
            this.LiveEduServiceProcessInstaller.Username = null;

            this.LiveEduInstaller.Description = "Сервис синхронизации учетных записей с сервисами Live@Edu";
            this.LiveEduInstaller.DisplayName = "Live@Edu Sync Service";
            this.LiveEduInstaller.ServiceName = "LiveEduService";
            this.LiveEduInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.LiveEduServiceProcessInstaller,
            this.LiveEduInstaller});
        }
    }
}
