/*
 * Tests the YouSendIt sender through the licence manager, each in a fresh working directory, so
 * the YouSendItStore folder and the test files belong to one test. The first test logs in, sends
 * two files and polls the sender's private job list until its job is marked UPLOADED. The second
 * builds a job by hand and runs Uploader twice through reflection, first with one file missing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using YouSendIt;

namespace Rensavel.Services.Tests
{
    public class YouSendItTests : WorkDirectory
    {
        [Fact]
        public void SentFileReachesTheStoreAndTheJobEndsUploaded()
        {
            TestLicense mgr = new TestLicense();
            // An empty password must not get the success reply, and the following login with a
            // password must get it.
            Assert.NotEqual("<Success>OK</Success>",
                mgr.ProcessLicenseReq(Cmd("LoginToYouSendIt", new XElement("usr", "user@example.com"), new XElement("pw", ""))));
            Assert.Equal("<Success>OK</Success>",
                mgr.ProcessLicenseReq(Cmd("LoginToYouSendIt", new XElement("usr", "user@example.com"), new XElement("pw", "secret"))));

            // two files of the same name, from different folders
            File.WriteAllText("scan.pdf", "scanned page");
            // Both files are named scan.pdf, and the store is checked by sorted contents, so the
            // order and names the files are stored under do not matter.
            Directory.CreateDirectory("other");
            File.WriteAllText(Path.Combine("other", "scan.pdf"), "other page");
            Assert.Equal("<Success>OK</Success>", mgr.ProcessLicenseReq(Cmd("YouSendItSend",
                new XElement("rcpt", "friend@example.com"), new XElement("tt", "Scans"), new XElement("msg", "Here"),
                new XElement("verify", "FALSE"), new XElement("receipt", "FALSE"), new XElement("usepw", "FALSE"),
                new XElement("notify", "FALSE"), new XElement("file", Path.GetFullPath("scan.pdf")),
                new XElement("file", Path.GetFullPath(Path.Combine("other", "scan.pdf"))))));

            XDocument jobs = (XDocument)Field(mgr.Sender, typeof(YouSendIt), "YSIJobs");
            XElement job = jobs.Root.Element("job");
            // The job may still be uploading after ProcessLicenseReq returns, so the test waits up
            // to 100 × 100 ms, that is 10 seconds, before asserting.
            for (int i = 0; i < 100 && (string)job.Attribute("status") != "UPLOADED"; i++) Thread.Sleep(100);
            Assert.Equal("UPLOADED", (string)job.Attribute("status"));
            Assert.Equal(new[] { "other page", "scanned page" },
                Directory.GetFiles("YouSendItStore", "*", SearchOption.AllDirectories).Select(File.ReadAllText).OrderBy(t => t));
        }

        [Fact]
        public void JobThatFailedMidwayIsLoggedAndFinishedByTheNextRun()
        {
            TestLicense mgr = new TestLicense();
            mgr.ProcessLicenseReq(Cmd("LoginToYouSendIt", new XElement("usr", "user@example.com"), new XElement("pw", "secret")));
            YouSendIt sender = mgr.Sender;
            // Asking for 2 files gives the two upload URLs used by the two file elements below.
            SendInfo send = ((YouSendItAPI)Field(sender, typeof(YouSendIt), "YSI")).prepareSend("friend@example.com", 2, "Scans", "Here", false, false, null);
            // a job as Start leaves it, whose second file is not there at the first run
            File.WriteAllText("a.pdf", "page a");
            XElement job = new XElement("job", new XAttribute("itemID", send.itemID), new XAttribute("Notify", "FALSE"),
                new XElement("file", new XAttribute("url", send.uploadURL[0]), new XAttribute("local", Path.GetFullPath("a.pdf"))),
                new XElement("file", new XAttribute("url", send.uploadURL[1]), new XAttribute("local", Path.GetFullPath("b.pdf"))));
            // Replacing the job list means Uploader sees only this hand-built job.
            typeof(YouSendIt).GetField("YSIJobs", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(sender, new XDocument(new XElement("YSI", job)));

            string log = Logged(() => Call(sender, "Uploader"));
            // With b.pdf absent the first run must leave the status at START and log the exception
            // entry.
            Assert.Equal("START", (string)job.Attribute("status"));
            Assert.Contains("YouSendIt::Uploader()::Exception()", log);

            File.WriteAllText("b.pdf", "page b");
            // The second run finishes the same job, and the store then holds exactly the two
            // pages, with page a not stored twice.
            Call(sender, "Uploader");
            Assert.Equal("UPLOADED", (string)job.Attribute("status"));
            Assert.Equal(new[] { "page a", "page b" },
                Directory.GetFiles("YouSendItStore", "*", SearchOption.AllDirectories).Select(File.ReadAllText).OrderBy(t => t));
        }
    }
}
