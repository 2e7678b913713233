/*
 * Exercises the licence manager against a locally running cloud service. ServiceDomain runs the
 * manager in its own AppDomain, with SxService.exe as the entry assembly and this test assembly's
 * config file. The first test checks that a refresh brings in prices and released hardware but
 * grants no licence. The second checks that a scanner registered by request is posted at the next
 * refresh and removed from the local licence file.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace Rensavel.Services.Tests
{
    /// <summary>Needs the cloud stand-in running: stubs/RensavelCloud/cloud.sh.</summary>
    public class CloudTests : WorkDirectory
    {
        /// <summary>
        /// Builds the request with Cmd from an id plus app and feature elements, and sends it into
        /// the other domain.
        /// </summary>
        private static string Ask(ServiceDomain mgr, string id, string app, string feature)
        {
            return mgr.Request(Cmd(id, new XElement("app", app), new XElement("feature", feature)));
        }

        [Fact]
        public void RefreshLoadsTheCatalogueButNoLicence()
        {
            ServiceDomain mgr = ServiceDomain.Create();
            Assert.True(mgr.Refresh());

            // The expected price and family come from the catalogue file the cloud service was
            // started with.
            Assert.Equal("<Success>49.00</Success>", Ask(mgr, "GetPricingInfo", "RensavelStudio", "Rensavel"));
            Assert.Equal("<Failed>NOTFOUND</Failed>", Ask(mgr, "GetPricingInfo", "RensavelStudio", "Other"));
            Assert.Equal("BulletScan", mgr.Family("F600", "04A9", "1905"));
            // The same vendor and product IDs under another name give no family, so the name is
            // part of the match.
            Assert.Null(mgr.Family("F700", "04A9", "1905"));
            Assert.Equal("<Success>NOLICENSE</Success>", Ask(mgr, "IsAuthorized", "RensavelStudio", "Rensavel"));
        }

        [Fact]
        public void ScannerIsPostedAtTheNextRefreshAndCleared()
        {
            ServiceDomain mgr = ServiceDomain.Create();
            string serial = Guid.NewGuid().ToString("N");
            Assert.Equal("<Success>OK</Success>", mgr.Request(Cmd("UpdateHardware",
                new XElement("scanner", new XAttribute("model", "F600"), new XAttribute("serial", serial)))));
            Assert.True(mgr.Refresh());

            // Four levels up from the test assembly, then into bin: this must be the same hardware
            // file given to the cloud service on its command line.
            string posted = Path.Combine(Path.GetDirectoryName(typeof(CloudTests).Assembly.Location), "..", "..", "..", "..", "bin", "hardware.xml");
            Assert.Contains(serial, File.ReadAllText(posted));
            // After posting, the sScanners element is gone from SxLicense.xml under the working
            // directory.
            Assert.Null(XDocument.Load(Path.Combine("SxCapture", "SxLicense.xml")).Root.Element("sScanners"));
        }
    }

    /// <summary>
    /// A licence manager in a domain set up as mono-service sets up a service's: the service is its
    /// entry assembly, and its config file, this assembly's, names the cloud stand-in.
    /// </summary>
    public class ServiceDomain : MarshalByRefObject
    {
        /// <summary>
        /// Created inside the new domain, because the instance is made there by
        /// CreateInstanceAndUnwrap; calls from the test cross over by reference.
        /// </summary>
        private readonly LisenceMgr mgr = new LisenceMgr();

        internal static ServiceDomain Create()
        {
            string tests = typeof(ServiceDomain).Assembly.Location;
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = Path.GetDirectoryName(tests);
            setup.ConfigurationFile = tests + ".config";
            AppDomain domain = AppDomain.CreateDomain("SxService", null, setup);
            // This runs before the instance is created, so the manager sees SxService.exe as the
            // domain's entry assembly.
            domain.ExecuteAssembly(Path.Combine(setup.ApplicationBase, "SxService.exe"));
            return (ServiceDomain)domain.CreateInstanceAndUnwrap(typeof(ServiceDomain).Assembly.FullName, typeof(ServiceDomain).FullName);
        }

        public string Request(string request)
        {
            return mgr.ProcessLicenseReq(request);
        }

        public bool Refresh()
        {
            return mgr.RefreshLicense();
        }

        public string Family(string name, string vid, string pid)
        {
            string family;
            // family is read only when the hardware was accepted.
            return mgr.IsReleasedHardware(name, vid, pid, out family) ? family : null;
        }
    }
}
