using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Rensavel.Services.Tests
{
    public class UpdatesTests : WorkDirectory
    {
        [Fact]
        public void NewerUpdateIsDownloadedAndHandedToTheClient()
        {
            LisenceMgr mgr = new LisenceMgr();
            mgr.AddComponent("SxScan", "1.0.0.0", "Manual");
            File.WriteAllText("SxScan-2.msi", "payload");
            string url = new Uri(Path.GetFullPath("SxScan-2.msi")).AbsoluteUri;
            XDocument catalogue = XDocument.Parse(
                "<Updates><Update lcname='sxscan' version='2.0.0.0' hash='H2' url='" + url + "'/>" +
                "<Update lcname='sxscan' version='0.9.0.0' hash='H0' url='" + url + "'/>" +
                "<Update lcname='other' version='9.0.0.0' hash='H9' url='" + url + "'/></Updates>");
            GetUpdates updates = new GetUpdates(mgr) { ShutdownEvent = new ManualResetEvent(false) };

            Assert.True(updates.Check(mgr.InstalledComponenents(), catalogue));
            // The second Check finds H2 already queued, so nothing new is added.
            Assert.False(updates.Check(mgr.InstalledComponenents(), catalogue));
            Assert.True(updates.InstallProduct());
            Assert.Equal("payload", File.ReadAllText(Path.Combine("SxCapture", "Updates", "SxScan-2.msi")));

            XElement ready = XElement.Parse(mgr.ProcessLicenseReq(Cmd("GetUpdates")));
            XElement update = Assert.Single(ready.Elements("Update"));
            Assert.Equal("H2", (string)update.Attribute("hash"));
            Assert.Equal("READY", (string)update.Attribute("status"));

            // Known hash H2 is removed and an empty Success comes back. Unknown hash H7 gives
            // NOTFOUND. The last request shows the queue is now empty.
            Assert.Equal("<Success></Success>", mgr.ProcessLicenseReq(Cmd("SetUpdateStatus", new XElement("hash", "H2"))));
            Assert.Equal("<Failed>NOTFOUND</Failed>", mgr.ProcessLicenseReq(Cmd("SetUpdateStatus", new XElement("hash", "H7"))));
            Assert.Equal("<Success></Success>", mgr.ProcessLicenseReq(Cmd("GetUpdates")));
        }
    }
}
