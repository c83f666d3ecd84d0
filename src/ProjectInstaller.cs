/*
 * Registers the directory sync as a Windows service and looks after it during setup. The
 * constructor builds a process installer and a service installer and hooks a pre-install step that
 * removes any service already registered under the same name. Install chooses the run account from
 * the Username and Password context parameters. After installing, it writes an empty settings file
 * if none exists and starts the service. Uninstall deletes that file after the service is removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;

namespace GarmeMex
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();

            BeforeInstall += new InstallEventHandler(ProjectInstaller_BeforeInstall);
        }


        /// <summary>
        /// LocalSystem is used when either parameter is missing or empty; only when both are given
        /// does the service run under that account. The account fields are set before base.Install
        /// so the child process installer picks them up.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            if (String.IsNullOrEmpty(this.Context.Parameters["Username"]) ||
                  String.IsNullOrEmpty(this.Context.Parameters["Password"]))
            {
                this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            }
            else
            {
                this.serviceProcessInstaller.Account = ServiceAccount.User;
                this.serviceProcessInstaller.Username = this.Context.Parameters["Username"];
                this.serviceProcessInstaller.Password = this.Context.Parameters["Password"];
            }
            base.Install(stateSaver);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            deleteConfigFile();
        }


        /// <summary>
        /// This runs after the child installers have registered the service, so the
        /// ServiceController can find it by name and start it.
        /// </summary>
        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            createConfigFile();

            using (var sc = new ServiceController(serviceInstaller.ServiceName))
            {
                sc.Start();
            }
        }


        /// <summary>
        /// A separate ServiceInstaller that shares the current context removes the existing
        /// registration, so installing over an old version doesn't collide with it. The scan stops
        /// at the first service whose name matches.
        /// </summary>
        private void ProjectInstaller_BeforeInstall(object sender, InstallEventArgs e)
        {
            // uninstall old service if present
            var installedServices = new List<ServiceController>(ServiceController.GetServices());
            foreach (var service in installedServices)
            {
                if (service.ServiceName == this.serviceInstaller.ServiceName)
                {
                    var otherInstaller = new ServiceInstaller();
                    otherInstaller.Context = Context;
                    otherInstaller.ServiceName = serviceInstaller.ServiceName;
                    otherInstaller.Uninstall(null);

                    return;
                }
            }
        }

        /// <summary>
        /// An existing file is left alone, so reinstalling keeps the user's settings.
        /// </summary>
        private void createConfigFile()
        {
            string path = ServiceSettings.DefaultUsersConfigPath();
            if (File.Exists(path))
            {
                return;
            }
            ADConfig.SaveToFile(path, "");
        }

        /// <summary>
        /// Every failure is swallowed, so a missing or locked file never fails an uninstall after
        /// the service is already gone.
        /// </summary>
        private void deleteConfigFile()
        {
            try
            {
                string path = ServiceSettings.DefaultUsersConfigPath();
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // IGNORE
            }
        }

        /// <summary>
        /// The running Service listens on this pipe and calls Stop when the payload equals
        /// ShutdownMessage.
        /// </summary>
        public static void shutdownLaunchedProcess()
        {
            PipeClient.Send(Service.PipeName, Service.ShutdownMessage);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();
            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            this.serviceInstaller.Description = "The service runs a light SCIM-like server.";
            this.serviceInstaller.DisplayName = "Yandex.AD.SCIM";
            this.serviceInstaller.ServiceName = "GarmeMex";
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                this.serviceProcessInstaller,
                this.serviceInstaller});
        }
    }
}
