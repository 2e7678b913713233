/*
 * Runs as a Windows service that loads dependent assemblies from embedded resources, loads license
 * state, then starts two worker threads that share one shutdown event. One thread answers license
 * queries over a pipe. The other wakes each Delay interval and, once updates are switched on,
 * refreshes the license, checks and installs updates, and reports hardware usage. Custom service
 * commands switch that periodic work on or off and launch notifier actions. OnStop signals the
 * event, waits for both threads, then saves the license.
 */
namespace Rensavel.Services
{
    using System;
    using System.IO;
    using System.ServiceProcess;
    using System.ServiceModel;
    using System.Reflection;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Management;
    using System.Net;
    using System.Threading;

    using RONOS;
    using RONOS.Encryption;

    using SxLicenseMngr = SxLicenseLib.LicenseMngr;

    internal class SxService : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Runs ServiceMain, the periodic license, update and hardware loop.
        /// </summary>
        protected System.Threading.Thread Mainthread = null;
        protected System.Threading.Thread Pipethread = null;
        /// <summary>
        /// Created in OnStart before either thread starts; setting it is how OnStop ends both
        /// loops.
        /// </summary>
        protected System.Threading.ManualResetEvent ShutdownEvent = null;
        /// <summary>
        /// Wait between main-loop passes, starting at 20 minutes; the license manager may replace
        /// it after each refresh.
        /// </summary>
        protected TimeSpan Delay;
        protected LisenceMgr MngLicense = null;
        protected PipeServer PipeLine = null;
        /// <summary>
        /// False until custom command 129 arrives, so the main loop wakes on schedule but does
        /// nothing.
        /// </summary>
        protected bool RunUpdates = false;
        
        /// <summary>
        /// Service Constructor.
        /// </summary>
        public SxService()
        {
            this.ServiceName = "RensavelLicMngr";

            this.Delay = new TimeSpan(0, 0, 20, 0, 0);

            // Registered before any other member runs, so assemblies the runtime cannot find on
            // disk can be served from this executable's resources.
            AppDomain.CurrentDomain.AssemblyResolve += 
                new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        /// <summary>
        /// LoadLibrary from recourse stream.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private Assembly CurrentDomain_AssemblyResolve(object sender, 
                                                      ResolveEventArgs args)
        {
            // Resource name is "Rensavel.Services.<simple assembly name>.dll"; version and culture
            // from the request are ignored.
            string[] DllPath = { "Rensavel",
                                 "Services",
                                 new AssemblyName(args.Name).Name + ".dll",
                                };
            using (Stream stream = Assembly.GetExecutingAssembly().
                GetManifestResourceStream(string.Join(".", DllPath)))
            {
                // Returning null tells the runtime this handler has no match, so the load fails as
                // it would without the handler.
                if (stream == null) return null;

                byte[] arrAssembly = new byte[stream.Length];

                stream.Read(arrAssembly, 0, arrAssembly.Length);

                return Assembly.Load(arrAssembly);
            }
        }
        
        protected override void OnStart(string[] args)
        {
            // Manage License Lib. //
            this.MngLicense = new LisenceMgr();
            // Loaded here, before the threads start, so MngLicense is already set when either
            // thread first uses it.
            this.MngLicense.LoadLicense();

            /// Start main thread. /// 
            this.ShutdownEvent = new ManualResetEvent(false);

            this.Mainthread = new Thread(this.ServiceMain);
            this.Mainthread.Start();

            /// Start pipe thread. /// 
            this.Pipethread = new Thread(this.PipeServerMain);
            this.Pipethread.Start();

            base.OnStart(args);
        }

        protected override void OnStop()
        {
            this.ShutdownEvent.Set();
            // Each Join waits at most ten seconds, so stopping can take up to twenty; a thread
            // still running after that is not aborted.
            this.Mainthread.Join(10000);
            this.Pipethread.Join(10000);

            // Saved after the joins, so the worker threads have stopped changing license state
            // unless a join timed out.
            this.MngLicense.SaveLicense(null);

            base.OnStop();
        }

        protected override void OnCustomCommand(int command)
        {
            // Windows passes only codes 128 to 255 to custom commands; any code not listed here
            // falls through to the base call.
            switch (command)
            {
                case 128:
                    {
                        this.RunUpdates = false;
                        break;
                    }
                case 129:
                    {
                        this.RunUpdates = true;
                        break;
                    }
                case 130:
                    {
                        Helpers.RunNotifier("/f:\"Updates\"");
                        break;
                    }
                case 131:
                    {
                        Helpers.RunNotifier("/f:\"yousendit\" " +
                                            "/t:\"YouSendIt Notification\" " +
                                            "/m:\"Upload completed, click here to goto website.\" " +
                                            "/u:\"http://user.cloud.example\"");
                        break;
                    }
                case 132:
                    {
                        Helpers.UpdateScanningHardwareCounts("F600",
                                                             "BulletScan");
                        break;
                    }
            }
            // Then call the base.
            base.OnCustomCommand(command);
        }

        protected void PipeServerMain()
        {
            try
            {
                this.PipeLine = new PipeServer();
                this.PipeLine.CreatePipeServerEx();

                // A zero timeout only polls the event, so the loop checks for shutdown without
                // blocking.
                while (!ShutdownEvent.WaitOne(0, true))
                {
                    // A failed exchange with one client is logged, and after one wait of 2000 the
                    // next client is served.
                    try
                    {
                        string szQuery = this.PipeLine.ConnectPipeServerEx(this.ShutdownEvent, 
                                                                           2000);
                        // ConnectPipeServerEx is given the shutdown event and may return because
                        // stop was requested, so the query is not processed in that case.
                        if (ShutdownEvent.WaitOne(0, true)) 
                            break;

                        string szReply = this.MngLicense.ProcessLicenseReq(szQuery);
                        this.PipeLine.SendReplyEx(szReply);
                    }
                    catch (Exception e)
                    {
                        EventLog.WriteEntry("RensavelLicMngr",
                            this.ServiceName + "::PipeServerMain()::Exception() = " + e.Message);
                        // Waits two seconds unless stop is signalled first, so repeated failures
                        // do not spin the CPU.
                        ShutdownEvent.WaitOne(2000, true);
                    }
                }
                // Reached only when the loop ends through shutdown; a failure creating the pipe
                // goes straight to the outer catch.
                this.PipeLine.CleanupPipeServerEx();
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("RensavelLicMngr",
                    this.ServiceName + "::PipeServerMain()::Exception() = " + e.Message);
            }
        }

        protected void ServiceMain()
        {
            GetUpdates updates = new GetUpdates(this.MngLicense);
            WMIDevices wmiDevice = new WMIDevices(this.MngLicense);
            // Gives the updater the same event, so stop can end its work as well.
            updates.ShutdownEvent = ShutdownEvent;

            // The fingerprint is taken before the license reload; it returns at once if one is
            // already stored.
            this.FingerPrintHardware();
            this.MngLicense.LoadLicense();

            // Main loop...
            while (!ShutdownEvent.WaitOne(this.Delay, true))
            {
                if (!this.RunUpdates) continue;

                if (this.IsConnectedToInternet())
                {
                    this.MngLicense.RefreshLicense();
                    // The new Delay sets the next wait and also the usage window below.
                    this.Delay = this.MngLicense.UpdateTimeSpan(this.Delay);
                }
                if (updates.Check(this.MngLicense.InstalledComponenents(),
                                  this.MngLicense.UpdatedComponenents()))
                {
                    this.MngLicense.SaveLicense(null);
                }
                if (updates.InstallProduct())
                {
                    this.MngLicense.SaveLicense(null);
                }

                // Three times the current Delay in whole minutes; with the default 20 minutes this
                // gives a 60-minute window.
                TimeSpan tspan = 
                    new TimeSpan(0, 3 * (int) this.Delay.TotalMinutes, 0);
                wmiDevice.UpdatedHardwareUsage(tspan);
            }
        }

        /// <summary>
        /// Counts as connected if a DNS lookup of a public host name succeeds; any exception, such
        /// as a resolution failure, gives false.
        /// </summary>
        public bool IsConnectedToInternet()
        {
            bool isConnected = false;
            try
            {
                Dns.GetHostEntry("www.google.com");
                isConnected = true;
            }
            catch
            {
            }
            return isConnected;
        }

        public bool FingerPrintHardware()
        {
            // A stored fingerprint skips COM activation entirely.
            if (this.MngLicense.FingerPrint.Length > 0) return true;

            try
            {
                SxLicenseMngr LicenseMngr = (SxLicenseMngr)Activator.CreateInstance(
                    Type.GetTypeFromCLSID(new Guid("E160476E-CC89-42C4-9451-1EA5F63B3CF9")));
                if (LicenseMngr != null)
                {
                    // Perform a ping the library.
                    string szAuthenticator = "Rensavel LLC verify component on: " + DateTime.UtcNow;
                    // The component is handed a timestamped text and must return it encrypted,
                    // which proves it is the expected library before its fingerprint is trusted.
                    string szResults = LicenseMngr.VerifyAuthenticator(szAuthenticator);

                    // The IV.
                    Guid iv = new Guid("00000000-0000-0000-0000-000000000000");
                    string hash = iv.ToString("N");
                    hash = hash.ToUpper();

                    // Decrypt the results.
                    string results = BFEncryption.Decrypt(hash.Substring(0, 16),
                                                          szResults,
                                                          false);
                    // Only the decrypted length of the text is compared; if the result is longer
                    // than the text, Substring throws and the failure is logged.
                    szAuthenticator = szAuthenticator.Substring(0, results.Length);

                    // Validate the authenticator for match.
                    if (!szAuthenticator.Equals(results)) throw new Exception("License Component validation failed");

                    // Load the fingerprint.
                    this.MngLicense.FingerPrint = LicenseMngr.GetHardwareFingerPrint();

                    EventLog.WriteEntry("RensavelLicMngr",
                        this.ServiceName + "::FingerPrintHardware()::Finish() FingerPrint = " +
                        this.MngLicense.FingerPrint);
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("RensavelLicMngr",
                    this.ServiceName + "::FingerPrintHardware()::Exception() = " + ex.Message);
            }
            // Any failure above leaves the fingerprint as it was, so the result reports only
            // whether one is now present.
            if (this.MngLicense.FingerPrint.Length > 0) return true;

            return false;
        }
    }
}
