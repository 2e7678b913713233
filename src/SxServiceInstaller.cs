using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Rensavel.Services
{
    /// <summary>
    /// RunInstaller(true) lets InstallUtil and setup projects find and run this installer class.
    /// </summary>
    [RunInstaller(true)]
    public class SxServiceInstaller : Installer
    {
        /// <summary>
        /// Must equal the name the service registers under, because every ServiceController here
        /// looks the service up by this name.
        /// </summary>
        protected string SrvName = "RensavelLicMngr";
        /// <summary>
        /// Holds the position of the service installer in Installers, which the constructor sets;
        /// it is -1 until then.
        /// </summary>
        protected int SrvInstaller = -1;

        public SxServiceInstaller()
        {
            // Instantiate installers for process and services
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            // The services are local to system
            processInstaller.Account = ServiceAccount.LocalSystem;

            // will start automatically after install
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            // define its name as seen by ServiceController lib
            // use the .exe file name for consistency
            serviceInstaller.ServiceName = SrvName;

            // used to show the display name
            serviceInstaller.DisplayName = "Rensavel License Management Service";

            // is a text that describes what this service is all about
            serviceInstaller.Description = "Rensavel License and Update Management Service";

            // sets the event hadler to the OnBeforeUninstall implementation
            serviceInstaller.BeforeUninstall += new InstallEventHandler(serviceAdmin_BeforeUninstall);

            // sets the event handler to the OnCommitted implementation
            serviceInstaller.Committed += new InstallEventHandler(serviceAdmin_Committed);

            // sets the event handler to the OnBeforeRollback implementation
            serviceInstaller.BeforeRollback += new InstallEventHandler(serviceAdmin_BeforeRollback);

            // configures the service as desired
            Installers.Add(processInstaller);
            // Installers.Add returns the position of the added installer in the collection.
            SrvInstaller = Installers.Add(serviceInstaller);
        }

        /// <summary>
        /// The OnBeforeRollback implementation attempts to stop the service
        /// even though this must have been stopped in OnBeforeUninstall
        /// </summary>
        private void serviceAdmin_BeforeRollback(object sender, InstallEventArgs e)
        {
            // Stops the service before a rollback removes it, with the same stop-and-wait steps as
            // an uninstall.
            serviceAdmin_BeforeUninstall(sender, e);
        }

        /// <summary>
        /// This event is raised when the install is finally committed and
        /// is run last after all other operations have completed. It attempts
        /// to start the specified service, since either the OnRollback or
        /// OnBeforeUninstall has stopped it.
        /// </summary>
        private void serviceAdmin_Committed(object sender, InstallEventArgs e)
        {
            // Any failure here, including the 60-second wait running out, is only logged, so a
            // service that fails to start does not undo a committed install.
            try
            {
                ServiceController sc = new ServiceController(SrvName);

                // A service that is already starting gets no second Start; it is only waited on
                // below.
                if (!sc.Status.Equals(ServiceControllerStatus.Running)
                 && !sc.Status.Equals(ServiceControllerStatus.StartPending))
                {
                    sc.Start();
                    // Refresh so the next check reads the state after Start rather than the value
                    // read above.
                    sc.Refresh();
                }

                if (sc.Status.Equals(ServiceControllerStatus.StartPending))
                {
                    // WaitForStatus throws a timeout exception if Running is not reached within
                    // this span, and the catch below logs it.
                    TimeSpan timeoutSrv = new TimeSpan(0, 1, 0); // delay 60 seconds
                    sc.WaitForStatus(ServiceControllerStatus.Running, timeoutSrv);
                }

                sc.Close();

            }
            catch (System.Exception oEx)
            {
                System.Diagnostics.EventLog.WriteEntry("RensavelLicMngr", "SxServiceInstaller::OnCommitted()::Exception() = " + oEx.Message);
            }
        }

        /// <summary>
        /// This event handler is executed before the uninstall is performed
        /// and stops the service if it is still running.
        /// </summary>
        private void serviceAdmin_BeforeUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                ServiceController sc = new ServiceController(SrvName);

                // A service that is already stopping gets no second Stop; it is only waited on
                // below.
                if (!sc.Status.Equals(ServiceControllerStatus.Stopped)
                  && !sc.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    sc.Stop();
                    sc.Refresh();
                }

                if (sc.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    TimeSpan timeoutSrv = new TimeSpan(0, 1, 0); // delay 60 seconds
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeoutSrv);
                }
                sc.Close();

            }
            catch (System.Exception oEx)
            {
                System.Diagnostics.EventLog.WriteEntry("RensavelLicMngr", "SxServiceInstaller::BeforeUninstall()::Exception() = " + oEx.Message);
            }
        }

        /// <summary>
        /// Errors from the base uninstall are logged and not rethrown, so the uninstall runs to its
        /// end.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                base.Uninstall(savedState);
            }
            catch (System.Exception oEx)
            {
                System.Diagnostics.EventLog.WriteEntry("RensavelLicMngr", "SxServiceInstaller::Uninstall()::base.Exception() = " + oEx.Message);
            }

        }

        /// <summary>
        /// Stops a copy that is already running before the normal install runs over it.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            // here in case user just wish to re-install but it's already running
            try
            {
                // When the service is not installed yet, reading Status throws, and the catch logs
                // it while installation goes ahead.
                ServiceController sc = new ServiceController(SrvName);

                if (!sc.Status.Equals(ServiceControllerStatus.Stopped)
                  && !sc.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    sc.Stop();
                    sc.Refresh();
                }

                if (sc.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    TimeSpan timeoutSrv = new TimeSpan(0, 1, 0); // delay 60 seconds
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeoutSrv);
                }
                sc.Close();

            }
            catch (System.Exception oEx)
            {
                System.Diagnostics.EventLog.WriteEntry("RensavelLicMngr", "SxServiceInstaller::Install()::Exception() = " + oEx.Message);
            }

            // normal processing
            try
            {
                base.Install(stateSaver);
            }
            catch (System.Exception oEx)
            {
                // A bare throw keeps the original stack and lets the framework roll back the
                // install.
                System.Diagnostics.EventLog.WriteEntry("RensavelLicMngr", "SxServiceInstaller::Install()::base.Exception() = " + oEx.Message);
                // the installer rolls back what was done
                throw;
            }
        }
    }
}
