/*
 * Checks the answers of IsAuthorized and IncrementUsage before and after a fixed licence is
 * loaded, and with a hardware fingerprint that matches or differs from the licence's hardware
 * attribute. Each assertion expects a Success reply whose text gives the verdict.
 */
using System;
using System.Xml.Linq;
using Xunit;

namespace Rensavel.Services.Tests
{
    public class LicenseTests : WorkDirectory
    {
        /// <summary>
        /// hardware HW-1 must equal the fingerprint for any feature to be judged. The generated
        /// time lies far enough back that the 30-day Trial is expired. Scans allows a single use.
        /// </summary>
        private const string Licence =
            "<SxLicense generated='2020-01-01T00:00:00Z' hardware='HW-1'><application name='RensavelStudio'>" +
            "<license name='Denied' status='Not Authorized' type='Not Limited'/>" +
            "<license name='Trial' status='Enabled' type='Time Limited' expires='30 days'/>" +
            "<license name='Scans' status='Enabled' type='Usage Limited' expires='1 scans'/>" +
            "</application></SxLicense>";

        private static string Ask(LisenceMgr mgr, string id, string app, string feature)
        {
            return mgr.ProcessLicenseReq(Cmd(id, new XElement("app", app), new XElement("feature", feature)));
        }

        [Fact]
        public void RulesRefuseAsWritten()
        {
            TestLicense mgr = new TestLicense();
            // With no licence loaded, every feature gives NOLICENSE, IncrementUsage included.
            Assert.Equal("<Success>NOLICENSE</Success>", Ask(mgr, "IsAuthorized", "RensavelStudio", "Denied"));
            Assert.Equal("<Success>NOLICENSE</Success>", Ask(mgr, "IncrementUsage", "RensavelStudio", "Scans"));

            mgr.Use(Licence);
            mgr.FingerPrint = "HW-1";
            Assert.Equal("<Success>NOAPPLICATION</Success>", Ask(mgr, "IsAuthorized", "", "Denied"));
            Assert.Equal("<Success>NOTAUTHORIZED</Success>", Ask(mgr, "IsAuthorized", "RensavelStudio", "Denied"));
            Assert.Equal("<Success>EXPIRED</Success>", Ask(mgr, "IsAuthorized", "RensavelStudio", "Trial"));
            Assert.Equal("<Success>NOTFOUND</Success>", Ask(mgr, "IsAuthorized", "RensavelStudio", "Other"));

            // One increment uses up the one allowed scan, so the next check reports MAXTRANSFER.
            Assert.Equal("<Success>OK</Success>", Ask(mgr, "IncrementUsage", "RensavelStudio", "Scans"));
            Assert.Equal("<Success>MAXTRANSFER</Success>", Ask(mgr, "IsAuthorized", "RensavelStudio", "Scans"));

            mgr.FingerPrint = "HW-2";
            // A fingerprint mismatch gives INVALIDLICENSE even for Denied, so the hardware check
            // comes before the feature status.
            Assert.Equal("<Success>INVALIDLICENSE</Success>", Ask(mgr, "IsAuthorized", "RensavelStudio", "Denied"));
        }
    }
}
