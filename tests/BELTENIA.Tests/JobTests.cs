/*
 * Drives the licence check end to end through the entry points the program uses: plugin start-up,
 * LicenseManager on a component marked with HardwareLicenseProvider, trial start counts, machine
 * binding, web and net.tcp activation, reply signatures and saved enum numbers. Each test inherits
 * LicenseTestBase, whose constructor clears saved records, terms and running limits, so every test
 * starts refused and sets its own terms through ActiveLicense before asking. Outcomes are read
 * back through the shared status and the provider's IsValid flag.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using Licensing;
using Status;
using Xunit;

namespace BELTENIA.Tests
{
    /// <summary>
    /// One test for each use of the licensing, through the code as the program joins it.
    /// </summary>
    public class JobTests : LicenseTestBase
    {
        [Fact]
        public void Start_RunsTheCheckOnce_AndIsRefusedWithoutTerms()
        {
            PluginApplication plugin = new PluginApplication();

            // With no terms set, the first Initialize must throw, leave the status at AccessDenied
            // and leave IsValid false.
            Assert.Throws<LicenseException>(() => plugin.Initialize());
            Assert.Equal(LicenseStatus.AccessDenied, Status);
            Assert.False(HardwareLicenseProvider.IsValid);

            // This second call has no assertion around it, so it must return without throwing: the
            // refused check is not run again on a later start.
            plugin.Initialize();
        }

        [Fact]
        public void LicensedComponent_IsGrantedOnlyWithTerms()
        {
            // Check(null) clears the terms, and LicenseManager.IsValid answers false rather than
            // throwing.
            Assert.False(Check(null));
            Assert.Equal(LicenseStatus.AccessDenied, Status);

            HardwareLicenseProvider.ActiveLicense = new HardwareLicenseProvider.LicenseOptions { TimeoutSeconds = 5 };
            // Validate, unlike IsValid, throws on refusal; here the grant comes back as a License
            // whose key is LicenseName.
            License license = LicenseManager.Validate(typeof(LicensedComponent), null);

            Assert.Equal(HardwareLicenseProvider.LicenseName, license.LicenseKey);
            Assert.True(HardwareLicenseProvider.IsValid);
            Assert.Equal(LicenseStatus.Valid, Status);
        }

        [Fact]
        public void TrialStarts_AreRefusedAtAndPastTheirBound_AndTheCountCarriesOver()
        {
            HardwareLicenseProvider.LicenseOptions terms = new HardwareLicenseProvider.LicenseOptions { TimeoutSeconds = 2 };

            // TimeoutSeconds 2 bounds the number of starts: start 1 passes, start 2 is at the
            // bound and is refused, start 3 is past it and refused as well.
            Assert.True(Check(terms));
            Assert.False(Check(terms));
            Assert.Equal(LicenseStatus.melreRiaFileCheck, Status);
            Assert.False(Check(terms));
            // All three starts, the refused ones included, are counted in the saved record, which
            // reads 3 afterwards.
            Assert.Equal(3, SavedRecord().IntegerValueTwo);
        }

        [Fact]
        public void HardwareBoundLicence_IsRefusedWhenThisMachinesKeyCannotBeMatched()
        {
            HardwareLicenseProvider.LicenseOptions terms = new HardwareLicenseProvider.LicenseOptions
            {
                defaultProductCode = new string('0', 29),
                OptionOa = true, OptionOb = true, OptionOc = true, OptionOd = true, OptionOe = true, OptionOj = true,
                OptionQa = true, successMessage = "This licence belongs to another machine."
            };

            // These terms bind the licence to a machine key that this machine does not match, so
            // the refusal carries melreRiaMachCheck.
            Assert.False(Check(terms));
            Assert.Equal(LicenseStatus.melreRiaMachCheck, Status);
        }

        [Fact]
        public void WebLicence_EndsInServerErrorWhenTheActivationCannotBeSent()
        {
            // FreePort gives a port where nothing listens, so sending the activation fails and the
            // status is ServerError instead of AccessDenied.
            Assert.False(Check(new HardwareLicenseProvider.LicenseOptions { OptionNw = "http://127.0.0.1:" + FreePort() + "/activate" }));
            Assert.Equal(LicenseStatus.ServerError, Status);
        }

        [Fact]
        public void NetTcpLicence_IsRefusedByTheLicenceServer()
        {
            string address = "net.tcp://127.0.0.1:" + FreePort() + "/licence";
            // A real net.tcp host with security off serves RefusingLicenseService, so a reply does
            // arrive and its refusal maps to AccessDenied, unlike
            // NetTcpLicence_EndsInServerErrorWithNoServer where nothing answers.
            ServiceHost server = new ServiceHost(typeof(LicenseServer.RefusingLicenseService));
            server.AddServiceEndpoint(typeof(IDataExchangeService), new NetTcpBinding(SecurityMode.None), address);
            server.Open();
            try
            {
                Assert.False(Check(new HardwareLicenseProvider.LicenseOptions { OptionNx = address }));
                Assert.Equal(LicenseStatus.AccessDenied, Status);
            }
            finally
            {
                // Abort closes the host at once without waiting on open channels, and runs even
                // when an assertion has failed.
                server.Abort();
            }
        }

        [Fact]
        public void SignedReplies_VerifyOnlyWithTheSignersKey()
        {
            byte[] data = Encoding.UTF8.GetBytes("reply body");
            using (RSACryptoServiceProvider signer = new RSACryptoServiceProvider(2048))
            {
                // Signed with SHA-1 under the private key; only the public half is exported into
                // the verifier.
                byte[] signature = signer.SignData(data, new SHA1CryptoServiceProvider());
                HardwareLicenseProvider.RsaSignatureVerifier verifier = new HardwareLicenseProvider.RsaSignatureVerifier(2048);
                verifier.ImportParameters(signer.ExportParameters(false));

                Assert.True(verifier.VerifySha1Signature(data, signature));
                // Flipping a single bit of the signature must make verification fail.
                signature[10] ^= 1;
                Assert.False(verifier.VerifySha1Signature(data, signature));
                // A genuine signature made over a different body must fail too.
                Assert.False(verifier.VerifySha1Signature(Encoding.UTF8.GetBytes("other body"), signer.SignData(data, new SHA1CryptoServiceProvider())));
            }
        }

        [Fact]
        public void Enums_KeepTheirSavedNumbers()
        {
            // These numbers are stored, so they are pinned here; reordering or inserting members
            // would shift them and fail this test.
            Assert.Equal(new[] { 0, 1 }, new[] { (int)eTextStyleName.TSSD_Rein, (int)eTextStyleName.Standard });
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, new[] {
                (int)eFontName.Tssdeng, (int)eFontName.HzChinese, (int)eFontName.Txt, (int)eFontName.China,
                (int)eFontName.GbBig5, (int)eFontName.Tssdeng2, (int)eFontName.TssdChinese, (int)eFontName.Complex });
        }
    }
}
