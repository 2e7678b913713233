/*
 * Compares an update catalogue with the installed components, queues each newer update in the
 * licence manager's PendingActions document, and later downloads the queued files and marks them
 * READY. Check must run before InstallProduct, because InstallProduct only picks up entries whose
 * status is PENDING. Both methods touch PendingActions only while holding LisenceMgr._locker.
 * InstallProduct takes a snapshot under the lock and downloads outside it, so a slow download does
 * not block other users of the document. Setting ShutdownEvent stops the download loop between
 * files.
 */
namespace Rensavel.Services
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Xml.Linq;

    internal class GetUpdates
    {
        /// <summary>
        /// Shared licence manager; its PendingActions document holds the queue that Check fills and
        /// InstallProduct drains.
        /// </summary>
        protected LisenceMgr MngLicense = null;
        /// <summary>
        /// Optional; while it is null, InstallProduct never stops early.
        /// </summary>
        public ManualResetEvent ShutdownEvent = null;

        public GetUpdates(LisenceMgr mngLicense)
        {
            this.MngLicense = mngLicense;
        }

        /// <summary>
        /// Queues as PENDING each update that is newer than an installed component and not queued
        /// yet. True when one was queued.
        /// </summary>
        public bool Check(XDocument installed, XDocument updates)
        {
            bool added = false;
            // A missing document returns false without writing a log entry.
            if (installed == null || updates == null) return false;
            try
            {
                lock (LisenceMgr._locker)
                {
                    foreach (XElement update in updates.Descendants("Updates").Elements("Update"))
                    {
                        string lcname = (string)update.Attribute("lcname");
                        // Updates are matched to components by lcname, so an update for a
                        // component that is not installed is skipped.
                        XElement component = installed.Descendants("Installed").Elements("Component")
                            .FirstOrDefault(c => (string)c.Attribute("lcname") == lcname);
                        if (component == null) continue;
                        if (new Version((string)update.Attribute("version")) <= new Version((string)component.Attribute("version")))
                            continue;

                        // The queue document is created on first use with an empty Pending root.
                        if (this.MngLicense.PendingActions == null)
                            this.MngLicense.PendingActions = new XDocument(new XElement("Pending"));
                        string hash = (string)update.Attribute("hash");
                        // The duplicate test looks at the hash whatever the status, so an entry
                        // already READY also stops the same update from being queued again.
                        if (this.MngLicense.PendingActions.Descendants("Pending").Elements("Update")
                            .Any(p => (string)p.Attribute("hash") == hash))
                            continue;

                        // Copying keeps the catalogue unchanged while the queued entry keeps every
                        // attribute, including url, hash and version.
                        XElement pending = new XElement(update);
                        pending.SetAttributeValue("status", "PENDING");
                        this.MngLicense.PendingActions.Element("Pending").Add(pending);
                        added = true;
                    }
                }
            }
            catch (Exception e)
            {
                // The method still returns true if an update was queued before the failure.
                EventLog.WriteEntry("RensavelLicMngr", "GetUpdates::Check()::Exception() = " + e.Message);
            }
            return added;
        }

        /// <summary>
        /// Downloads each PENDING update into SxCapture/Updates and marks it READY. True when one
        /// became READY.
        /// </summary>
        public bool InstallProduct()
        {
            bool ready = false;
            try
            {
                List<XElement> pending;
                lock (LisenceMgr._locker)
                {
                    // If nothing has ever been queued, there is nothing to download.
                    if (this.MngLicense.PendingActions == null) return false;
                    // The list holds the live elements of PendingActions, so the attributes set
                    // after each download change the document itself.
                    pending = this.MngLicense.PendingActions.Descendants("Pending").Elements("Update")
                        .Where(u => (string)u.Attribute("status") == "PENDING").ToList();
                }
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                string updatesDir = Path.Combine(Path.Combine(pf, "SxCapture"), "Updates");
                Directory.CreateDirectory(updatesDir);

                foreach (XElement update in pending)
                {
                    // WaitOne with a zero timeout only polls; entries not yet reached stay PENDING
                    // for a later call.
                    if (this.ShutdownEvent != null && this.ShutdownEvent.WaitOne(0, true)) break;
                    string url = (string)update.Attribute("url");
                    try
                    {
                        string local = Path.Combine(updatesDir, Path.GetFileName(new Uri(url).LocalPath));
                        using (WebClient client = new WebClient())
                        {
                            client.DownloadFile(url, local);
                        }
                        lock (LisenceMgr._locker)
                        {
                            // The status is written under the lock because other threads read the
                            // same document.
                            update.SetAttributeValue("status", "READY");
                            update.SetAttributeValue("local", local);
                        }
                        ready = true;
                    }
                    catch (Exception e)
                    {
                        // A failed download leaves its entry PENDING and moves on to the next one.
                        EventLog.WriteEntry("RensavelLicMngr", "GetUpdates::InstallProduct()::Exception() = " + url + " " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the per-file loop, such as creating the Updates folder.
                EventLog.WriteEntry("RensavelLicMngr", "GetUpdates::InstallProduct()::Exception() = " + e.Message);
            }
            return ready;
        }
    }
}
