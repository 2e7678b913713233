// Stand-in for the maker's cloud, RensavelCloudServices, whose licence part is a licence server: it
// never issues a licence. It signs in any request with an eMail and a Password, serves the Updates,
// PriceInfo and Released elements of a catalogue file, and appends posted hardware to a file.
// Usage: RensavelCloud.exe <https address> <catalogue.xml> <hardware file>
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using Rensavel.Services.RensavelCloud;

namespace RensavelCloud
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class CloudService : RensavelCloudServices
    {
        protected string Catalogue;
        protected string HardwareFile;

        public CloudService(string catalogue, string hardwareFile)
        {
            this.Catalogue = catalogue;
            this.HardwareFile = hardwareFile;
        }

        private static string Reply(string status, params object[] content)
        {
            return new XElement("webcontent", new XElement("status", status), content).ToString(SaveOptions.DisableFormatting);
        }

        public string AuthenticateUser(string xml)
        {
            XElement user = XDocument.Parse(xml).Root.Element("user");
            if (user == null || string.IsNullOrEmpty((string)user.Element("eMail")) || string.IsNullOrEmpty((string)user.Element("Password")))
                return Reply("FAILED", new XElement("error", "An eMail and a Password are needed"));
            return Reply("OK", new XElement("handler", Guid.NewGuid().ToString("N")));
        }

        public string GetLicenseFile(string token, string xml)
        {
            return Reply("FAILED", new XElement("error", "No licence is issued"));
        }

        public string GetUpdates(string token)
        {
            return Reply("OK", XDocument.Load(this.Catalogue).Root.Elements());
        }

        public string UpdateHardware(string token, string xml)
        {
            File.AppendAllText(this.HardwareFile, xml + Environment.NewLine);
            return Reply("OK");
        }

        public string UploadFile(Stream request) { throw new NotSupportedException(); }
        public Stream DownloadFile(string request) { throw new NotSupportedException(); }
        public string CloudStatus(string xml) { throw new NotSupportedException(); }
        public string CreateUser(string token, string xml) { throw new NotSupportedException(); }
        public string ActivateUser(string token) { throw new NotSupportedException(); }
        public string UpdatePointOfSale(string token, string xml) { throw new NotSupportedException(); }

        static void Main(string[] args)
        {
            ServiceHost host = new ServiceHost(new CloudService(args[1], args[2]));
            host.AddServiceEndpoint(typeof(RensavelCloudServices), new BasicHttpBinding(BasicHttpSecurityMode.Transport), args[0]);
            host.Open();
            Console.WriteLine("RensavelCloud stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
