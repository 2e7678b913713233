/*
 * Keeps a set of XML documents (license, updates, pricing, installed components, scanner record,
 * pending actions and released hardware) in memory and answers XML command requests against them.
 * It also stores them in one XML file under the common program files folder, with each section
 * encrypted. LoadLicense reads that file, or its backup copy, and decrypts each section through
 * LoadLicenseSection. SaveLicense encrypts the non-null sections, rewrites the file and replaces
 * the hidden backup. RefreshLicense runs RetrieveLicense, which exchanges data with a cloud
 * service, and then saves. ProcessLicenseReq chooses a command by the cmd element's id attribute
 * while holding the shared static lock, and wraps each result in a Success or Failed element.
 */
using Microsoft.Win32;
using RONOS.Encryption;
using Rensavel.Services.RensavelCloud;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.XPath;
using System.ServiceModel;
using System.Linq;
using System.Diagnostics;
using System.ServiceProcess;

namespace Rensavel.Services
{
    class LisenceMgr
    {  
        /// <summary>
        /// Created the first time a LoginToYouSendIt command arrives and reused after that; the
        /// YouSendItSend command answers NOLOGIN while this is still null.
        /// </summary>
        protected YouSendIt YSI;
        
        /// <summary>
        /// IsAuthorized compares this with the license's hardware attribute, and an empty value
        /// skips that check. RetrieveLicense also sends it in its first license request, and
        /// UpdateHardware stores it as the HardwareSignature of the scanner record.
        /// </summary>
        public string FingerPrint { get; set; }

        /// <summary>
        /// Static, so every instance shares it. ProcessLicenseReq, LoadLicense and SaveLicense take
        /// it. SaveLicense is also reached from inside ProcessLicenseReq's lock (through
        /// SetUpdateStatus and RegisterComponent), which works because a C# lock can be re-entered
        /// by the thread that already holds it.
        /// </summary>
        public static readonly object _locker = new object();        
        /// <summary>
        /// Set by LoadLicense or by the Pending argument of SaveLicense. GetUpdates reads it and
        /// SetUpdateStatus changes it.
        /// </summary>
        public volatile XDocument PendingActions = null;
        /// <summary>
        /// Each section stays null until it is loaded or received. SaveLicense leaves null sections
        /// out of the file, and a section that is missing from the file loads back as null.
        /// </summary>
        protected XDocument CurrentLicense = null;
        protected XDocument CurrentUpdates = null;
        protected XDocument CurrentPricing = null;
        protected XDocument CurrentInstall = null;
        protected XDocument CurrentScanner = null;
        protected XDocument ReleasedHardware = null;
        /// <summary>
        /// Set once by the constructor; the backup path is built from it by replacing ".xml" with
        /// ".Backup.xml".
        /// </summary>
        protected string LicenseFilePath;
        
        /// <summary>
        /// Returns the field's own document rather than a new one, so callers see the shared
        /// instance that AddComponent and SaveLicense work on.
        /// </summary>
        public XDocument InstalledComponenents()
        {
            return CurrentInstall;
        }
        public XDocument UpdatedComponenents()
        {
            return CurrentUpdates;
        }
        protected string LicApplication = String.Empty;
        protected string LicAppVersion = String.Empty;

        /// <summary>
        /// The uppercase "N" form of this value, cut to its first 16 characters, is the key for
        /// both LoadLicenseSection and SaveLicense, so the two stay readable only while they derive
        /// it the same way.
        /// </summary>
        protected Guid RensavelInternal = new Guid("00000000-0000-0000-0000-000000000000");
        /// <summary>
        /// Formatted into the password that RetrieveLicense sends when it authenticates.
        /// </summary>
        protected Guid RensavelService = new Guid("00000000-0000-0000-0000-000000000000");

        /// <summary>
        /// Only works out the file path and makes sure the SxCapture folder exists; no license data
        /// is read until LoadLicense is called.
        /// </summary>
        public LisenceMgr()
        {
            this.FingerPrint = String.Empty;
            string commonprogram = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            // create rensavel folder
            string ourDir = Path.Combine(commonprogram, "SxCapture");

            if (!Directory.Exists(ourDir))
            {
                Directory.CreateDirectory(ourDir);
            }
            // complete path with filename
            this.LicenseFilePath = Path.Combine(ourDir, "SxLicense.xml");
        }

        /// <summary>
        /// Returns a status code. The checks run in this order: no license loaded, missing app or
        /// feature, hardware mismatch, and no matching license element. After that it walks each
        /// matching element. "Not Limited" returns OK at once, while an unexpired time limit or a
        /// usage count under its limit moves on to the next element. An unrecognised type also
        /// moves on, and OK is returned once the loop ends.
        /// </summary>
        protected string IsAuthorized(string App, string Feature)
        {

            if (this.CurrentLicense == null)  return "NOLICENSE";

            if (App == null) return "NOAPPLICATION";
            if (string.Empty == App) return "NOAPPLICATION";
            if (Feature == null) return "NOFEATURE";
            if (string.Empty == Feature) return "NOFEATURE";

            // A license document without an SxLicense root throws a null reference here, which
            // ProcessLicenseReq reports as a Failed response.
            if (this.CurrentLicense.Element("SxLicense").Attribute("hardware") != null)
                if (this.FingerPrint != string.Empty)
                {
                    string hdw = this.CurrentLicense.Element("SxLicense").Attribute("hardware").Value;
                    // A plain case-sensitive comparison. It runs only when the license has a
                    // hardware attribute and FingerPrint is non-empty.
                    if (!hdw.Equals(this.FingerPrint))
                        return "INVALIDLICENSE";
                }

            // //SxLicense/application[@name="RensavelStudio"]/license[@name="Rensavel"]
            var license = FindLicenses(App, Feature);
            // Count() runs the lazy query once and the foreach below runs it again.
            if ( license.Count() == 0 ) return "NOTFOUND";

            foreach (XElement l in license)
            {
                string access = l.Attribute("status").Value;
                if (access.Equals("Not Authorized")) return "NOTAUTHORIZED";
                // Any status other than the exact text "Enabled" stops the check, so the status is
                // tested before the type.
                if (!access.Equals("Enabled")) return "NOTENABLED";
                string type = l.Attribute("type").Value;
                if (type.Equals("Not Limited")) return "OK";
                if (type.Equals("Disabled")) return "DISABLED";
                if (type.Equals("Time Limited"))
                {
                    string expires = l.Attribute("expires").Value.ToLower();
                    // The count is the text before the first space, so "2 Hours" becomes "2 hours"
                    // and gives a delay of 2. Text with no space makes IndexOf return -1,
                    // Substring throws, and the request ends as Failed.
                    int delay = Convert.ToInt32(expires.Substring(0, expires.IndexOf(" ")));
                    // The generated time is parsed with the current culture and compared below
                    // with the current UTC time.
                    DateTime generated = DateTime.Parse(this.CurrentLicense.Element("SxLicense").Attribute("generated").Value);
                    // A unit matching none of the tests below leaves the offset at zero, so the
                    // license counts as expired from the moment it was generated.
                    TimeSpan offset = new TimeSpan(0);
                    if (expires.Contains("minute"))
                    {
                        offset = new TimeSpan(0, delay, 0);
                    }
                    if (expires.Contains("hour"))
                    {
                        offset = new TimeSpan(delay, 0, 0);
                    }
                    if (expires.Contains("day"))
                    {
                        offset = new TimeSpan(delay, 0, 0, 0);
                    }
                    if (expires.Contains("year"))
                    {
                        // A year is taken as 365 days, so "2 years" adds 730 days.
                        offset = new TimeSpan(365 * delay, 0, 0, 0);
                    }
                    // Example: generated at 10:00 with "30 minutes" gives an offset of 30 minutes,
                    // so any check after 10:30 returns EXPIRED.
                    if (DateTime.Now.ToUniversalTime() > (generated + offset)) return "EXPIRED";

                    // A time limit that has not run out does not decide the result; the next
                    // matching element is examined.
                    continue;
                }

                if (type.Equals("Usage Limited"))
                {
                    // For example, "5 transfers" gives a limit of 5. The used attribute is written
                    // by IncrementUsage, and while it is missing the feature has never been
                    // counted.
                    var usage = l.Attribute("expires").Value.ToLower();
                    int limit = Convert.ToInt32(usage.Substring(0, usage.IndexOf(" ")));
                    // test if we already count an attribute
                    // if we have check if expired
                    if (l.Attribute("used") == null) continue;
                    int used = Convert.ToInt32(l.Attribute("used").Value);
                    // With used at 4 the check continues; at 5 or more it returns MAXTRANSFER.
                    if (used < limit) continue;
                    return "MAXTRANSFER";
                }
            }
            return "OK";
        }
        /// <summary>
        /// Makes the same input checks as IsAuthorized but skips the hardware and status checks.
        /// For each matching element it raises ucount, and for "Usage Limited" elements it also
        /// raises used. The changes stay in memory until the next SaveLicense, and RetrieveLicense
        /// sends them to the cloud with the license.
        /// </summary>
        protected string IncrementUsage(string App, string Feature)
        {

            if (this.CurrentLicense == null) return "NOLICENSE";

            if (App == null) return "NOAPPLICATION";
            if (string.Empty == App) return "NOAPPLICATION";
            if (Feature == null) return "NOFEATURE";
            if (string.Empty == Feature) return "NOFEATURE";

            // //SxLicense/application[@name="RensavelStudio"]/license[@name="Rensavel"]
            var license = FindLicenses(App, Feature).ToList();
            if (license.Count() == 0) return "NOTFOUND";

            // The list was made before this loop, so the query is not run again while attributes
            // are being added to the elements it returns.
            foreach (XElement l in license)
            {
                string type = l.Attribute("type").Value;
                if (type.Equals("Usage Limited"))
                {
                    var usage = l.Attribute("expires").Value.ToLower();
                    int limit = Convert.ToInt32(usage.Substring(0, usage.IndexOf(" ")));
                    // test if we already count an attribute
                    if (l.Attribute("used") != null)
                    {
                        int used = Convert.ToInt32(l.Attribute("used").Value);
                        used++;
                        // Example: used="2" is rewritten as used="3".
                        l.Attribute("used").Value = used.ToString();
                    }
                    else l.Add(new XAttribute("used", "1"));
                }
                // test if we already count an attribute
                if (l.Attribute("ucount") != null)
                {
                    int ucount = Convert.ToInt32(l.Attribute("ucount").Value);
                    ucount++;
                    l.Attribute("ucount").Value = ucount.ToString();
                }
                else l.Add(new XAttribute("ucount", "1"));
            }
            return "OK";
        }

        /// <summary>
        /// A lazy query. It finds SxLicense elements at any depth, then application children whose
        /// name equals app, then license children whose name equals feature, using exact
        /// case-sensitive matches.
        /// </summary>
        private IEnumerable<XElement> FindLicenses(string app, string feature)
        {
            return this.CurrentLicense.Descendants("SxLicense").Elements("application")
                .Where(a => AttrEquals(a, "name", app))
                .Elements("license")
                .Where(l => AttrEquals(l, "name", feature));
        }

        /// <summary>
        /// An element without the attribute never matches. A null value is compared as an empty
        /// string, so an attribute that is present but empty matches a null argument.
        /// </summary>
        private static bool AttrEquals(XElement e, string name, string value)
        {
            XAttribute a = e.Attribute(name);
            return a != null && a.Value == (value ?? string.Empty);
        }

        /// <summary>
        /// The thrown exceptions are only there to reach the catch, which swallows them, so any
        /// failure returns false. It returns true only when Model, VID and PID all match. A
        /// matching entry without a Family attribute throws before the assignment, which leaves
        /// family as "NOTOURS".
        /// </summary>
        public bool IsReleasedHardware(string name, string vid, string pid, out string family)
        {
            family = "NOTOURS";
            try
            {
                if (this.ReleasedHardware == null) throw new Exception("NOHARDWAREDATA");

                XElement hw = this.ReleasedHardware.Descendants("Released").Elements("Hardware")
                    .FirstOrDefault(h => AttrEquals(h, "Model", name) && AttrEquals(h, "VID", vid) && AttrEquals(h, "PID", pid));
                //not found ?
                if (hw == null ) throw new Exception("NOTFOUND");

                family = hw.Attribute("Family").Value;
                return true;
            }
            catch { }
            return false;
        }
        
        /// <summary>
        /// Expects a request such as a cmd element with an id attribute and child elements like app
        /// and feature. Parse errors, missing elements and thrown exceptions all become a Failed
        /// element holding the exception message. An unknown id returns an empty Success element.
        /// </summary>
        public string ProcessLicenseReq(string request)
        {
            string response = String.Empty;

            try
            {
                XDocument CMD = XDocument.Parse(request);

                string ID = CMD.Element("cmd").Attribute("id").Value;
                // The request is parsed before the lock is taken, so a malformed request never
                // holds the lock.
                lock (_locker)
                {
                    // called from rensavel studio or untwain to verify license data
                    if (ID.Equals("IsAuthorized"))
                    {
                        // Codes such as NOTFOUND or EXPIRED still come back inside Success, so
                        // callers must read the text inside it.
                        response = IsAuthorized(CMD.Element("cmd").Element("app").Value, CMD.Element("cmd").Element("feature").Value);
                    }
                    else if (ID.Equals("IncrementUsage"))
                    {
                        response = IncrementUsage(CMD.Element("cmd").Element("app").Value, CMD.Element("cmd").Element("feature").Value);
                    }
                    else if (ID.Equals("RegisterComponent"))
                    {
                        // AddComponent saves the file itself when the entry changes.
                        this.AddComponent(CMD.Element("cmd").Element("app").Value, CMD.Element("cmd").Element("ver").Value, CMD.Element("cmd").Element("type").Value);
                        response = "OK";

                    }
                    else if (ID.Equals("GetUpdates"))
                    {
                        if (this.PendingActions != null)
                        {
                            string path = "//Pending/Update[@status='READY']";
                            // Each READY Update element is appended as unformatted XML with no
                            // wrapper, so the text is empty when nothing is pending.
                            IEnumerable<XElement> actions = this.PendingActions.XPathSelectElements(path);
                            if (actions.Count() != 0)
                            {
                                foreach (XElement update in actions)
                                {
                                    response += update.ToString(SaveOptions.DisableFormatting);
                                }
                            }
                        }
                    }
                    else if (ID.Equals("SetUpdateStatus"))
                    {
                        if (this.PendingActions != null)
                        {
                            // Marks the Update element with this hash as INSTALLED and saves at
                            // once. An unknown hash gives Failed with NOTFOUND, and with no
                            // pending data the command does nothing and still succeeds.
                            string hash = CMD.Element("cmd").Element("hash").Value;
                            XElement update = this.PendingActions.Descendants("Pending").Elements("Update")
                                .FirstOrDefault(u => AttrEquals(u, "hash", hash));
                            if (update == null) throw new Exception("NOTFOUND");
                            update.Attribute("status").Value = "INSTALLED";
                            this.SaveLicense();
                        }
                    }
                    else if (ID.Equals("LoginToYouSendIt"))
                    {
                        if (this.YSI == null)
                        {
                            // Created once here and reused by later logins and sends.
                            this.YSI = new YouSendIt(true);
                        }
                        response = this.YSI.Login(CMD.Element("cmd").Element("usr").Value, CMD.Element("cmd").Element("pw").Value);
                    }
                    else if (ID.Equals("YouSendItSend"))
                    {
                        if (this.YSI == null) throw new Exception("NOLOGIN");
                        response = this.YSI.Start(CMD);
                    }
                    else if (ID.Equals("GetPricingInfo"))
                    {
                        if (this.CurrentPricing == null) throw new Exception("NOPRICEDATA");
                        string appName = CMD.Element("cmd").Element("app").Value;
                        string featureName = CMD.Element("cmd").Element("feature").Value;
                        XElement price = this.CurrentPricing.Descendants("PriceInfo").Elements("Pricing")
                            .FirstOrDefault(p => AttrEquals(p, "AppName", appName) && AttrEquals(p, "Feature", featureName));
                        if (price == null) throw new Exception("NOTFOUND");
                        // Returns the Price attribute text of the first Pricing entry that matches
                        // both AppName and Feature.
                        response = price.Attribute("Price").Value;
                    }
                    else if (ID.Equals("UpdateHardware")) // called from twain udsm to register scanner
                    {
                        // Records a scanner only while no scanner record is held. Later requests
                        // are ignored until RetrieveLicense uploads the record and clears it.
                        // Nothing is written to the file here.
                        if (this.CurrentScanner == null)
                        {
                            this.CurrentScanner = new XDocument();
                            this.CurrentScanner.Add(new XElement("Hardware",new XAttribute("HardwareSignature",this.FingerPrint)));

                            this.CurrentScanner.Element("Hardware").Add(CMD.Element("cmd").Element("scanner"));

                        }

                        response = "OK";
                    }
                }
                response = "<Success>" + response + "</Success>";
            }
            catch (Exception ex)
            {
                response = "<Failed>" + ex.Message + "</Failed>";
            }
            return response;
        }
        public bool RefreshLicense()
        {
            bool bState = false;
            // Shows how far the refresh got when an error is logged: 0 means retrieving failed and
            // 1 means saving failed.
            int istep = 0;
            try {
                this.RetrieveLicense();
                istep++;
                this.SaveLicense();
                istep++;
                bState = true;
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("RensavelLicMngr", "LisenceMgr::RefreshLicense()::Exception() = [" + istep + "] " + e.Message);
            }
            
            return bState; 
        }
        /// <summary>
        /// The license's interval attribute is read as a number of seconds, so interval="3600"
        /// gives 01:00:00. A missing license, root or attribute, or a value that is not a number,
        /// returns the delay that was passed in.
        /// </summary>
        public TimeSpan UpdateTimeSpan(TimeSpan delay)
        {
            TimeSpan newDelay = delay;
            if (this.CurrentLicense == null) return newDelay;
            if (this.CurrentLicense.Element("SxLicense") == null)return newDelay;
            if (this.CurrentLicense.Element("SxLicense").Attribute("interval") == null) return newDelay;

            try
            {
                int seconds = Convert.ToInt32(this.CurrentLicense.Element("SxLicense").Attribute("interval").Value);
                newDelay = new TimeSpan(0, 0, seconds);
                EventLog.WriteEntry("RensavelLicMngr", "LisenceMgr::UpdateTimeSpan() = " + newDelay.ToString());
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("RensavelLicMngr", "LisenceMgr::UpdateTimeSpan()::Exception() = " + e.Message);
            }
            return newDelay;
        }

        /// <summary>
        /// Steps, in order: authenticate to get a handler, then send the current license (or a
        /// small stub that carries the fingerprint and client version) and replace CurrentLicense
        /// when the status is OK. Next it fetches updates, pricing and released hardware, and
        /// finally it uploads any held scanner record. Exceptions reach RefreshLicense, and the
        /// client is closed in every case.
        /// </summary>
        protected void RetrieveLicense()
        {
            // The endpoint comes from the CloudService app setting; Transport mode makes the
            // binding use HTTPS.
            EndpointAddress epAddr = new EndpointAddress(System.Configuration.ConfigurationManager.AppSettings["CloudService"]);
            BasicHttpBinding basicBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            RensavelCloudServicesClient hSoap = new RensavelCloudServicesClient(basicBinding, epAddr);
            
            try
            {
                // connect to license registry server
                // Requests {Authentication}["Username,Password"]
                string username = "cloudaccess@cloud.example";
                string password = "{" + RensavelService.ToString().ToUpper() + "}";
                string request = "<root><user><eMail>" + username + "</eMail><Password>" + password + "</Password></user></root>";

                XDocument WebContent = XDocument.Parse(hSoap.AuthenticateUser(request), LoadOptions.None);
                // A non-OK status stops the whole refresh, and the error text, prefixed with "CLD:
                // ", ends up in RefreshLicense's event log entry.
                if (WebContent.Element("webcontent").Element("status").Value != "OK")
                    throw new Exception("CLD: " + WebContent.Element("webcontent").Element("error").Value);
                string cloudhandler = WebContent.Element("webcontent").Element("handler").Value;
                string xmlout;
                string version = Assembly.GetEntryAssembly().GetName().Version.ToString();
                if (this.CurrentLicense == null)
                    xmlout = "<SxLicense hardware=\"" + this.FingerPrint + "\" clientver=\"" + version + "\" />";
                else
                {
                    // clientver is updated on the in-memory license before it is sent, so this
                    // change stays even if the exchange fails.
                    if (this.CurrentLicense.Element("SxLicense").Attribute("clientver") == null)
                        this.CurrentLicense.Element("SxLicense").Add(new XAttribute("clientver", version));
                    else this.CurrentLicense.Element("SxLicense").Attribute("clientver").Value = version;

                    xmlout = this.CurrentLicense.ToString(SaveOptions.DisableFormatting);
                }
                WebContent = XDocument.Parse(hSoap.GetLicenseFile(cloudhandler, xmlout), LoadOptions.None);
                if (WebContent.Element("webcontent").Element("status").Value.Equals("OK"))
                {
                    // The SxLicense element is parsed again as a separate document so that it
                    // becomes the root, which IsAuthorized and UpdateTimeSpan expect. A non-OK
                    // status keeps the old license without any error.
                    this.CurrentLicense = XDocument.Parse(WebContent.Element("webcontent").Element("SxLicense").ToString(SaveOptions.DisableFormatting), LoadOptions.None);
                }

                WebContent = XDocument.Parse(hSoap.GetUpdates(cloudhandler));

                if (WebContent.Element("webcontent").Element("status").Value.Equals("OK"))
                {
                    // Each section is replaced only when the response contains it; sections that
                    // are absent keep their earlier values.
                    if (WebContent.Element("webcontent").Element("Updates") != null)
                        this.CurrentUpdates = XDocument.Parse(WebContent.Element("webcontent").Element("Updates").ToString(SaveOptions.DisableFormatting), LoadOptions.None);

                    if (WebContent.Element("webcontent").Element("PriceInfo") != null)
                        this.CurrentPricing = XDocument.Parse(WebContent.Element("webcontent").Element("PriceInfo").ToString(SaveOptions.DisableFormatting), LoadOptions.None);

                    if (WebContent.Element("webcontent").Element("Released") != null)
                        this.ReleasedHardware = XDocument.Parse(WebContent.Element("webcontent").Element("Released").ToString(SaveOptions.DisableFormatting), LoadOptions.None);
                }

                if (this.CurrentScanner != null)
                {
                    WebContent = XDocument.Parse(hSoap.UpdateHardware(cloudhandler, CurrentScanner.ToString(SaveOptions.DisableFormatting)));
                    if (WebContent.Element("webcontent").Element("status").Value.Equals("OK"))
                    {
                        this.CurrentScanner.RemoveNodes();
                        // Clearing the record lets the next UpdateHardware command record a
                        // scanner again.
                        this.CurrentScanner = null;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                hSoap.Close();
            }
        }
        /// <summary>
        /// Uses the main file if it exists, otherwise the backup, and with neither it registers the
        /// setup component (which creates the file) and returns. After loading it assigns the
        /// sections under the lock and registers the setup component. IntPtr.Size of 8 means a
        /// 64-bit process.
        /// </summary>
        public void LoadLicense()
        {
            XDocument lic;
           
            string version = Assembly.GetEntryAssembly().GetName().Version.ToString();

            if (!File.Exists(this.LicenseFilePath))
            {
                // For example, SxLicense.xml gives SxLicense.Backup.xml, the same name SaveLicense
                // writes.
                string backup = this.LicenseFilePath.Replace(".xml", ".Backup.xml");
                if (!File.Exists(backup))
                {
                    if (IntPtr.Size == 8)
                        this.AddComponent("SxLicenseSetup64", version, "Automatic");
                    else
                        this.AddComponent("SxLicenseSetup", version, "Automatic");

                    return;
                }
                else
                {
                    lic = XDocument.Load(backup);
                }
            }
            else
            {
                lic = XDocument.Load(this.LicenseFilePath);
            }

            lock (LisenceMgr._locker)
            {
                // A file without an SxCapture root throws out of LoadLicense; a missing section
                // becomes null through LoadLicenseSection.
                this.CurrentLicense = this.LoadLicenseSection(lic.Element("SxCapture").Element("sLicense"));
                this.CurrentUpdates = this.LoadLicenseSection(lic.Element("SxCapture").Element("sUpdates"));
                this.CurrentInstall = this.LoadLicenseSection(lic.Element("SxCapture").Element("sInstalled"));
                this.CurrentPricing = this.LoadLicenseSection(lic.Element("SxCapture").Element("sPricing"));
                this.CurrentScanner = this.LoadLicenseSection(lic.Element("SxCapture").Element("sScanners"));
                this.PendingActions = this.LoadLicenseSection(lic.Element("SxCapture").Element("sPending"));
                this.ReleasedHardware = this.LoadLicenseSection(lic.Element("SxCapture").Element("sReleased"));
            };
            if (IntPtr.Size == 8)
                this.AddComponent("SxLicenseSetup64", version, "Automatic");
            else
                this.AddComponent("SxLicenseSetup", version, "Automatic");
        }

        /// <summary>
        /// Entries are keyed by the lowercase name. The same name and version returns without
        /// saving. The same name with a different version is replaced, so "SxLicenseSetup64" keeps
        /// one entry under "sxlicensesetup64". The entry's text holds the name in its original
        /// case, and each change rewrites the whole file.
        /// </summary>
        public void AddComponent(string app, string version, string type)
        {
            if (this.CurrentInstall == null)
            {
                this.CurrentInstall = new XDocument();
                this.CurrentInstall.Add(new XElement("Installed"));
            }
            string lcname = app.ToLower();
            XElement existing = this.CurrentInstall.Descendants("Installed").Elements("Component")
                .FirstOrDefault(c => AttrEquals(c, "lcname", lcname) && AttrEquals(c, "version", version));
            if (existing != null) return;
            // if version changed we need to do this 
            existing = this.CurrentInstall.Descendants("Installed").Elements("Component")
                .FirstOrDefault(c => AttrEquals(c, "lcname", lcname));
            if (existing != null) 
                existing.Remove();

            XElement component = new XElement("Component");
            component.Add(new XAttribute("lcname", app.ToLower()));
            component.Add(new XAttribute("version", version));
            component.Add(new XAttribute("method", type));
            // The UTC time is written as "HH:mm:ss MM/dd/yyyy", the same format as the file's
            // generated attribute.
            component.Add(new XAttribute("added", DateTime.Now.ToUniversalTime().ToString("HH:mm:ss MM/dd/yyyy")));
            component.Value = app;
            this.CurrentInstall.Element("Installed").Add(component);
            this.SaveLicense();

        }


        /// <summary>
        /// The element text is the encrypted section, decrypted with the same 16-character key that
        /// SaveLicense uses. Text that fails to decrypt or parse throws to the caller.
        /// </summary>
        protected XDocument LoadLicenseSection(XElement e)
        {
            if (e == null) return null;
            string decrypted;
            string cipher = e.Value;
            string passkey = RensavelInternal.ToString("N");
            passkey = passkey.ToUpper();
            decrypted = BFEncryption.Decrypt(passkey.Substring(0, 16), cipher, true);
            XDocument license = XDocument.Parse(decrypted);
            return license;
        }
        /// <summary>
        /// A non-null Pending argument replaces PendingActions before writing. It builds a new
        /// SxCapture root stamped with the UTC time and puts each non-null section, encrypted, into
        /// an element with the name LoadLicense reads.
        /// </summary>
        public void SaveLicense(XDocument Pending = null)
        {
            string passkey = RensavelInternal.ToString("N");
            passkey = passkey.ToUpper();

            XDocument lic = new XDocument();
            lic.Add(new XElement("SxCapture"));
            XElement sxcapture = lic.Element("SxCapture");
            sxcapture.Add(new XAttribute("generated", DateTime.Now.ToUniversalTime().ToString("HH:mm:ss MM/dd/yyyy")));

            lock (_locker) // for access of private data members
            {
                if (Pending != null)
                    this.PendingActions = Pending;

                // build the xml data
                if (this.CurrentLicense != null)
                    sxcapture.Add(new XElement("sLicense", BFEncryption.Encrypt(passkey.Substring(0, 16), this.CurrentLicense.ToString(SaveOptions.DisableFormatting))));
                if (this.CurrentUpdates != null)
                    sxcapture.Add(new XElement("sUpdates", BFEncryption.Encrypt(passkey.Substring(0, 16), this.CurrentUpdates.ToString(SaveOptions.DisableFormatting))));
                if (this.CurrentInstall != null)
                    sxcapture.Add(new XElement("sInstalled", BFEncryption.Encrypt(passkey.Substring(0, 16), this.CurrentInstall.ToString(SaveOptions.DisableFormatting))));
                if (this.PendingActions != null)
                    sxcapture.Add(new XElement("sPending", BFEncryption.Encrypt(passkey.Substring(0, 16), this.PendingActions.ToString(SaveOptions.DisableFormatting))));
                if (this.CurrentPricing != null)
                    sxcapture.Add(new XElement("sPricing", BFEncryption.Encrypt(passkey.Substring(0, 16), this.CurrentPricing.ToString(SaveOptions.DisableFormatting))));
                if (this.CurrentScanner != null)
                    sxcapture.Add(new XElement("sScanners", BFEncryption.Encrypt(passkey.Substring(0, 16), this.CurrentScanner.ToString(SaveOptions.DisableFormatting))));
                if (this.ReleasedHardware != null)
                    sxcapture.Add(new XElement("sReleased", BFEncryption.Encrypt(passkey.Substring(0, 16), this.ReleasedHardware.ToString(SaveOptions.DisableFormatting))));

                // save it
                if (File.Exists(this.LicenseFilePath)) File.Delete(this.LicenseFilePath);

                lic.Save(this.LicenseFilePath);
                // save a backup


                string backup = this.LicenseFilePath.Replace(".xml", ".Backup.xml");
                // File.Copy without the overwrite flag throws if the target exists, so the old
                // backup is removed first.
                if (File.Exists(backup))
                {
                    File.Delete(backup);
                }
                File.Copy(this.LicenseFilePath, backup);
                // SetAttributes replaces all attributes, so both files end up marked only as
                // hidden.
                File.SetAttributes(backup, FileAttributes.Hidden);
                File.SetAttributes(this.LicenseFilePath, FileAttributes.Hidden);
            }

        }
    }
}
