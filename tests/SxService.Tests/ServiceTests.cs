/*
 * Drives the service through its OnStart, OnStop and OnCustomCommand with Call and Field. The
 * first test checks that a component registered by request is written at stop and read back by a
 * new manager. The second checks that two control codes count the scanner in the registry and
 * launch the notifier. The third checks that failures of Windows-only parts end up in the log
 * instead of being thrown.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace Rensavel.Services.Tests
{
    public class ServiceTests : WorkDirectory
    {
        [Fact]
        public void RegisteredComponentIsSavedAtStopAndReloaded()
        {
            SxService service = new SxService();
            Call(service, "OnStart", new object[] { new string[0] });
            // Lets the main thread finish its start-up, which loads the licence file once more,
            // and wait in its loop.
            Thread main = (Thread)Field(service, typeof(SxService), "Mainthread");
            // Polls up to 100 times at 100 ms, about 10 seconds, so the registration below is not
            // replaced when start-up reloads the licence file.
            for (int i = 0; i < 100 && (main.ThreadState & ThreadState.WaitSleepJoin) == 0; i++) Thread.Sleep(100);
            try
            {
                Assert.Equal("<Success>NOLICENSE</Success>",
                    Request(Cmd("IsAuthorized", new XElement("app", "RensavelStudio"), new XElement("feature", "Rensavel"))));
                Assert.Equal("<Success>OK</Success>",
                    Request(Cmd("RegisterComponent", new XElement("app", "SxScan"), new XElement("ver", "2.1.0.0"), new XElement("type", "Manual"))));
            }
            finally
            {
                // Stopping in finally shuts the main thread down even when an assertion fails, and
                // the stop is what writes the file read below.
                Call(service, "OnStop");
            }

            // A new manager reads the file from disk. The component was registered as SxScan and
            // is expected back with lcname sxscan.
            LisenceMgr reloaded = new LisenceMgr();
            reloaded.LoadLicense();
            Assert.Contains(reloaded.InstalledComponenents().Descendants("Component"),
                c => (string)c.Attribute("lcname") == "sxscan" && (string)c.Attribute("version") == "2.1.0.0");
        }

        [Fact]
        public void ControlCodesLaunchTheNotifierAndCountTheScanner()
        {
            // The notifier is copied to SxCapture under the working directory, which is the path
            // RunNotifier builds when CommonProgramFiles is empty.
            Directory.CreateDirectory("SxCapture");
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(ServiceTests).Assembly.Location), "SxNotify.exe"),
                      Path.Combine("SxCapture", "SxNotify.exe"));
            string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Rensavel\Hardware\BulletScan";
            // The count is read first, so the assertion checks an increase of one whatever earlier
            // runs left; ?? 0 covers a key that does not exist yet.
            int before = Convert.ToInt32(Registry.GetValue(key, "F600", 0) ?? 0);

            SxService service = new SxService();
            Call(service, "OnCustomCommand", 130);
            Call(service, "OnCustomCommand", 132);

            Assert.Equal(before + 1, Convert.ToInt32(Registry.GetValue(key, "F600", 0)));
            string log = Path.Combine("SxCapture", "SxNotify.log");
            string text = String.Empty;
            // The notifier runs in its own process, so the log is polled for up to about 10
            // seconds. An IOException while the file is still being written is ignored.
            for (int i = 0; i < 100 && !text.Contains("/f:\"Updates\""); i++)
            {
                Thread.Sleep(100);
                try { text = File.ReadAllText(log); } catch (IOException) { }
            }
            Assert.Contains("/f:\"Updates\"", text);

            // Clearing first makes the NotEmpty check prove that this call set the message.
            Helpers.LastException = String.Empty;
            Assert.False(Helpers.LaunchAppIntoDifferentSession("\"" + Path.Combine(Dir, "Missing.exe") + "\" /f:\"Updates\""));
            Assert.NotEmpty(Helpers.LastException);
        }

        [Fact]
        public void HostPartsMissingUnderMonoAreLoggedNotThrown()
        {
            // None of the three calls may throw; each failure must show up as a log entry instead.
            string log = Logged(() =>
            {
                Assert.False(new TestService().FingerPrintHardware());
                new WMIDevices(new LisenceMgr()).UpdatedHardwareUsage(TimeSpan.FromHours(1));
                new SxServiceInstaller().Install(new Hashtable());
            });
            Assert.Contains("RensavelLicMngr::FingerPrintHardware()::Exception()", log);
            Assert.Contains("WMIDevices::UpdatedHardwareUsage()::Exception()", log);
            Assert.Contains("SxServiceInstaller::Install()::Exception()", log);
        }

        /// <summary>The service with its licence manager made, as OnStart makes it.</summary>
        internal class TestService : SxService
        {
            public TestService()
            {
                // Sets the manager that only OnStart would otherwise create, so
                // FingerPrintHardware can be called without starting the service.
                this.MngLicense = new LisenceMgr();
            }
        }
    }
}
