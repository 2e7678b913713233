using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Rensavel.Services.Tests
{
    public class YouSendItTests : WorkDirectory
    {
        [Fact]
        public void SentFileReachesTheStoreAndTheJobEndsUploaded()
        {
            TestLicense mgr = new TestLicense();
            Assert.NotEqual("<Success>OK</Success>",
                mgr.ProcessLicenseReq(Cmd("LoginToYouSendIt", new XElement("usr", "user@example.com"), new XElement("pw", ""))));
            Assert.Equal("<Success>OK</Success>",
                mgr.ProcessLicenseReq(Cmd("LoginToYouSendIt", new XElement("usr", "user@example.com"), new XElement("pw", "secret"))));

            File.WriteAllText("scan.pdf", "scanned page");
            Assert.Equal("<Success>OK</Success>", mgr.ProcessLicenseReq(Cmd("YouSendItSend",
                new XElement("rcpt", "friend@example.com"), new XElement("tt", "Scans"), new XElement("msg", "Here"),
                new XElement("verify", "FALSE"), new XElement("receipt", "FALSE"), new XElement("usepw", "FALSE"),
                new XElement("notify", "FALSE"), new XElement("file", Path.GetFullPath("scan.pdf")))));

            XDocument jobs = (XDocument)Field(mgr.Sender, typeof(YouSendIt), "YSIJobs");
            XElement job = jobs.Root.Element("job");
            for (int i = 0; i < 100 && (string)job.Attribute("status") != "UPLOADED"; i++) Thread.Sleep(100);
            Assert.Equal("UPLOADED", (string)job.Attribute("status"));
            string stored = Assert.Single(Directory.GetFiles("YouSendItStore", "*", SearchOption.AllDirectories));
            Assert.Equal("scanned page", File.ReadAllText(stored));
        }
    }
}
