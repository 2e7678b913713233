/*
 * Sends files through an upload API client and tracks each send as an XML job. Login must run
 * first, because it is the only place the client is created. Start reads a "cmd" document,
 * prepares a send, copies each file into its own folder, and queues a job in the shared YSIJobs
 * document. It then starts a thread running Uploader, which uploads the files, deletes the copies,
 * commits each send and may launch a notification program. Results come back as the ysiError
 * string: "OK" or the API exception message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using System.Threading;
using System.Security.Permissions;
using System.Security.Principal;
using System.Net.Sockets;
using System.ServiceProcess;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Configuration.Install;
using System.Management;

using YouSendIt;

namespace Rensavel.Services
{
    class YouSendIt
    {
        protected YouSendItAPI YSI;
        /// <summary>
        /// Root "YSI" holds one "job" element per send; jobs and their files carry a status
        /// attribute of "START" or "UPLOADED".
        /// </summary>
        protected XDocument YSIJobs;
        /// <summary>
        /// Static, so it is shared by every instance, though each instance has its own YSIJobs.
        /// </summary>
        public static readonly object _locker = new object();
        /// <summary>
        /// Per instance, so only one Uploader run per object works through the jobs at a time.
        /// </summary>
        protected readonly object _uploading = new object();
        protected Thread UploadThread;
        protected string ysiToken;
        protected string ysiError;
        protected string ysiServer;

        protected string AccessKey = "YOUR_ACCESS_KEY";
        protected string SecretKey = "YOUR_SECRET_KEY";

        public YouSendIt(bool UseTestServer = true)
        {
            if (UseTestServer)
                ysiServer = "https://test-api.yousendit.com";
            else
                ysiServer = "https://developer-api.yousendit.com";
        }
        public string Login(string user, string pw)
        {
            // The client is created once and reused by every later Login and Start.
            if (YSI == null)
                YSI = new YouSendItAPI(ysiServer, AccessKey, SecretKey);

            try
            {
                ysiToken = YSI.login(user, pw);
                ysiError = "OK";
            }
            catch (APIException e)
            {
                ysiError = e.Message;
            }

            return ysiError;
        }

        public string Start(XDocument cmd)
        {
            try
            {
                // first get the file element
                var files = cmd.Element("cmd").Elements("file");
                // prepare this send
                var send = YSI.prepareSend(cmd.Element("cmd").Element("rcpt").Value, files.Count(),
                    cmd.Element("cmd").Element("tt").Value, cmd.Element("cmd").Element("msg").Value,
                    cmd.Element("cmd").Element("verify").Value.Equals("TRUE"),
                    cmd.Element("cmd").Element("receipt").Value.Equals("TRUE"),
                    cmd.Element("cmd").Element("usepw").Value.Equals("TRUE") ? cmd.Element("cmd").Element("pw").Value : null);

                // prepareSend should return one upload URL per file. A mismatch throws a plain
                // Exception, which the APIException handler does not catch, so it reaches the
                // caller before anything is copied or queued.
                if (send.uploadURL.Count() != files.Count())
                    throw new Exception("File counts don't match");

                // work on the YSI doc, add new job
                if (YSIJobs == null)
                {
                    // Created lazily on the first Start; Uploader relies on the "YSI" root
                    // existing.
                    YSIJobs = new XDocument();
                    YSIJobs.Add(new XElement("YSI"));
                }
                // create a new job element                
                XDocument newJob = new XDocument();
                // Notify is copied as given; Uploader treats only the exact text "TRUE" as a
                // request to notify.
                newJob.Add(new XElement("job", new XAttribute("itemID", send.itemID),
                    new XAttribute("Notify", cmd.Element("cmd").Element("notify").Value)));

                string pf = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                pf = System.IO.Path.Combine(pf, "SxCapture");
                if (!Directory.Exists(pf))
                    Directory.CreateDirectory(pf);
                string uploads = System.IO.Path.Combine(pf, "UpLoads");
                if (!Directory.Exists(uploads))
                    Directory.CreateDirectory(uploads);

                // add all files
                int index = 0;
                foreach (var file in files)
                {
                    // Example: itemID "A" with two files gives the folders "A-0" and "A-1", paired
                    // with uploadURL[0] and uploadURL[1].
                    string fname = System.IO.Path.GetFileName(file.Value);
                    // each file has a folder of its own, so that equal names never meet
                    string copy = Path.Combine(uploads, send.itemID + "-" + index, fname);
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    // The job records the copy's path, and Uploader deletes that copy, so the
                    // caller's original file is left alone.
                    File.Copy(file.Value, copy);
                    newJob.Element("job").Add(new XElement("file", new XAttribute("url", send.uploadURL[index++]),
                        new XAttribute("local", copy)));
                }

                // The job joins the shared document only after all its files are copied, so
                // Uploader never sees a half-built job.
                lock (_locker)
                {
                    YSIJobs.Element("YSI").Add(newJob.Element("job"));
                }

                // Each Start spawns a new thread; earlier runs still in progress make it wait on
                // _uploading.
                UploadThread = new Thread(Uploader);
                UploadThread.Start();
                UploadThread.IsBackground = true;

                ysiError = "OK";
            }
            catch (APIException e)
            {
                ysiError = e.Message;
            }
            return ysiError;
        }

        protected void Uploader()
        {
            // one upload run at a time, so that a job is never sent twice
            lock (_uploading)
            {
                try
                {
                    string NotifyURL = String.Empty;
                    bool doNotify = false;
                    IEnumerable<XElement> jobs;
                    lock (_locker)
                    {
                        // ToList takes a snapshot, so Start can add jobs under _locker while this
                        // run loops; jobs added later wait for a later run.
                        jobs = YSIJobs.Element("YSI").Elements("job").ToList();
                    }
                    // check and upload
                    foreach (var job in jobs)
                    {
                        if (job.Attribute("status") == null)
                            job.Add(new XAttribute("status", "START"));

                        // Committed jobs stay in the document and are skipped on every later run.
                        if (job.Attribute("status").Value.Equals("UPLOADED"))
                            continue;

                        var itemid = job.Attribute("itemID").Value;
                        var files = job.Elements("file");
                        foreach (var file in files)
                        {
                            var localfile = file.Attribute("local").Value;
                            var urlfile = file.Attribute("url").Value;
                            // a file sent by an earlier run that failed later is not sent again
                            if (file.Attribute("status") != null && file.Attribute("status").Value.Equals("UPLOADED"))
                                continue;
                            file.SetAttributeValue("status", "START");
                            YSI.uploadFile(itemid, urlfile, localfile);
                            // Marked before the status query, so a failing query does not cause
                            // the file to be uploaded again.
                            file.Attribute("status").Value = "UPLOADED";

                            var ysistatus = YSI.getUploadStatus(urlfile);
                            file.SetAttributeValue("ysistatus", ysistatus.status.ToString());
                            if (ysistatus.bytesReceivedSpecified)
                                file.SetAttributeValue("recieved", ysistatus.bytesReceived.ToString());

                            // Deletion failures are only logged and do not undo the upload.
                            // Directory.Delete without recursion removes the folder only when it
                            // is empty, which it is once its single copy is gone.
                            try
                            {
                                File.Delete(localfile);
                                Directory.Delete(Path.GetDirectoryName(localfile));
                            }
                            catch (System.Exception u)
                            {
                                System.Diagnostics.EventLog.WriteEntry("RensavelLicMngr", "System.IO.File.Delete('" + localfile + "')::Exception() = " + u.Message);
                            }
                        }
                        // Reached only after every file of the job has uploaded. If an exception
                        // escapes earlier, the job keeps "START" and its pending files are retried
                        // by the next run.
                        NotifyURL = YSI.commitSend(itemid);
                        job.Attribute("status").Value = "UPLOADED";
                        job.Add(new XAttribute("pageurl", NotifyURL));
                        // Combined over the whole run, so three committed jobs needing notice
                        // still launch the program once.
                        doNotify |= job.Attribute("Notify").Value.Equals("TRUE");
                    }
                    // notify if required
                    if (doNotify)
                    {
                        try
                        {
                            string pf = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                            pf = System.IO.Path.Combine(pf, "SxCapture");
                            if (!Directory.Exists(pf))
                                Directory.CreateDirectory(pf);
                            string sxNotify = System.IO.Path.Combine(pf, "SxNotify.exe");
                            string commandLine = "\"" + sxNotify + "\" /f:\"yousendit\" /t:\"YouSendIt Notification\" /m:\"Upload completed.\"";

                            // A false result reports the failure through Helpers.LastException
                            // instead of an exception.
                            if (!Helpers.LaunchAppIntoDifferentSession(commandLine))
                            {
                                System.Diagnostics.EventLog.WriteEntry("RensavelLicMngr", "LaunchAppIntoDifferentSession()::Exception() = " + Helpers.LastException);
                            }
                        }
                        catch (System.Exception u)
                        {
                            System.Diagnostics.EventLog.WriteEntry("RensavelLicMngr", "SxLicense::LaunchAppIntoDifferentSession()::Exception() = " + u.Message);
                        }
                    }

                    // Written by the background thread, so Start's return value covers only its
                    // own steps, and a later call sees this run's outcome.
                    ysiError = "OK";
                }
                catch (APIException e)
                {
                    ysiError = e.Message;
                    System.Diagnostics.EventLog.WriteEntry("RensavelLicMngr", "YouSendIt::Uploader()::Exception() = " + e.Message);
                }
            }
        }

    }
}
