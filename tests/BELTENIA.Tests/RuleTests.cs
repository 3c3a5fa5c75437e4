/*
 * Pins the rules the licence check depends on: a throwing refusal stays a refusal, trial days and
 * starts carry their counts across checks, an expiry holds even against a saved date ahead of the
 * clock, running time runs out on a timer, OptionPk waits for every started limit, the newest
 * saved record is used, net.tcp with no server is a server error, silent heartbeats drop the
 * licence, and random draws cover spans wider than an int. Each test starts from the cleared state
 * LicenseTestBase builds and reads results through Check, Status and SavedRecord.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Licensing;
using Runtime2;
using Status;
using Xunit;

namespace BELTENIA.Tests
{
    /// <summary>
    /// The rules that the licence check rests on.
    /// </summary>
    public class RuleTests : LicenseTestBase
    {
        [Fact]
        public void ARefusalThatThrows_DoesNotLetTheNextCheckThrough()
        {
            // No terms are set; the second Validate must throw as well, so a refusal is never
            // remembered as a grant.
            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(LicensedComponent)));
            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(LicensedComponent)));
        }

        [Fact]
        public void TrialDays_AreRefusedPastTheirBound_AndTheCountCarriesOver()
        {
            HardwareLicenseProvider.LicenseOptions terms = new HardwareLicenseProvider.LicenseOptions { GraceDays = 3 };

            Save(new HardwareLicenseProvider.LicenseRecord { ExpiryDate = DateTime.Today.AddDays(-3) });
            // With GraceDays 3, a saved date three days back still passes.
            Assert.True(Check(terms));

            // This record replaces the one before, starting the day count at 3 with a date of
            // yesterday.
            Save(new HardwareLicenseProvider.LicenseRecord { IntegerValueThree = 3, ExpiryDate = DateTime.Today.AddDays(-1) });
            Assert.False(Check(terms));
            Assert.Equal(LicenseStatus.melreRiaFileCheck, Status);
            Assert.False(Check(terms));
            // From 3, two refused checks on the same day leave 4, so the count rises once for the
            // new day and not once per check.
            Assert.Equal(4, SavedRecord().IntegerValueThree);
        }

        [Fact]
        public void ExpiryDate_IsRefusedOnceReached_EvenWithTheClockSetBack()
        {
            Assert.True(Check(new HardwareLicenseProvider.LicenseOptions { ExpiryDate = DateTime.Now.AddDays(1) }));

            // An expiry one minute in the past, with OptionOg set, is refused with
            // melreRiaMachCheck.
            Assert.False(Check(new HardwareLicenseProvider.LicenseOptions { ExpiryDate = DateTime.Now.AddMinutes(-1), OptionOg = true }));
            Assert.Equal(LicenseStatus.melreRiaMachCheck, Status);

            // A saved IssueDate two days ahead of the clock stands for a clock set back, so an
            // expiry still a day away is refused with melreRiaFileCheck.
            Save(new HardwareLicenseProvider.LicenseRecord { IssueDate = DateTime.Now.AddDays(2) });
            Assert.False(Check(new HardwareLicenseProvider.LicenseOptions { ExpiryDate = DateTime.Now.AddDays(1) }));
            Assert.Equal(LicenseStatus.melreRiaFileCheck, Status);
        }

        [Fact]
        public void RunTime_SetsTheStatusWhenItIsUsedUp()
        {
            Assert.True(Check(new HardwareLicenseProvider.LicenseOptions { RuntimeSeconds = 1 }));
            Assert.Equal(LicenseStatus.Valid, Status);

            // No check runs during the sleep; the status moves only because the one-second runtime
            // limit fires by itself, with a second of margin.
            Thread.Sleep(2000);
            Assert.Equal(LicenseStatus.melreRiaFileCheck, Status);
        }

        [Fact]
        public void OptionPk_ActsOnlyWhenEveryStartedLimitIsReached()
        {
            HardwareLicenseProvider.LicenseOptions terms = new HardwareLicenseProvider.LicenseOptions { TimeoutSeconds = 1, GraceDays = 30 };

            // TimeoutSeconds 1 is reached on the first start while 30 grace days are not, so
            // without OptionPk the check is refused.
            Assert.False(Check(terms));
            terms.OptionPk = true;
            // The same terms object with OptionPk set passes, because not every started limit has
            // been reached.
            Assert.True(Check(terms));
        }

        [Fact]
        public void TheNewestSavedRecordWins()
        {
            Save(new HardwareLicenseProvider.LicenseRecord { IntegerValueTwo = 1 });
            Thread.Sleep(20);
            // A fresh record is serialised with the provider's keys and written straight to the
            // file as UTF-16, after the 20 ms pause so it is the newer of the two saved copies.
            string newer = new HardwareLicenseProvider.LicenseRecord().Serialize(HardwareLicenseProvider.LicenseKey, HardwareLicenseProvider.SecondaryKeyBytes);
            File.WriteAllBytes(RecordFilePath, Encoding.Unicode.GetBytes(newer));

            Assert.True(Check(new HardwareLicenseProvider.LicenseOptions { TimeoutSeconds = 2 }));
            // Reading 1 shows the newer copy, counted from 0, was used; the older copy would have
            // gone on from 1.
            Assert.Equal(1, SavedRecord().IntegerValueTwo);
        }

        [Fact]
        public void NetTcpLicence_EndsInServerErrorWithNoServer()
        {
            // Nothing listens on the port, so the connection fails and the status is ServerError,
            // not the AccessDenied a refusing server gives.
            Assert.False(Check(new HardwareLicenseProvider.LicenseOptions { OptionNx = "net.tcp://127.0.0.1:" + FreePort() + "/licence" }));
            Assert.Equal(LicenseStatus.ServerError, Status);
        }

        [Fact]
        public void Heartbeats_LoseTheLicenceWhenTheServerStaysSilent()
        {
            HardwareLicenseProvider.LicenseOptions terms = new HardwareLicenseProvider.LicenseOptions();
            LicenseHost.Current().HeldInMemory = true;

            // IsValid is set by hand so the heartbeat has a licence to lose.
            HardwareLicenseProvider.IsValid = true;
            HardwareLicenseProvider.ExpiryWatcher watcher = new HardwareLicenseProvider.ExpiryWatcher(1, new byte[0], Guid.NewGuid(), 0, "http://127.0.0.1:" + FreePort() + "/", 1, terms);
            Thread.Sleep(10);
            // The heartbeat is called directly with a null state instead of waiting for its timer;
            // the silent server drops IsValid and sets melreRiaClientCheck.
            watcher.VerifyHeartbeat(null);
            Assert.False(HardwareLicenseProvider.IsValid);
            Assert.Equal(LicenseStatus.melreRiaClientCheck, Status);

            HardwareLicenseProvider.IsValid = true;
            LicenseHost.Current().SetStatus(LicenseStatus.Valid);
            string address = "net.tcp://127.0.0.1:" + FreePort() + "/licence";
            ChannelFactory<IDataExchangeService> factory = new ChannelFactory<IDataExchangeService>(new NetTcpBinding(SecurityMode.None), address);
            // The factory targets a net.tcp address with no host behind it.
            HardwareLicenseProvider.ServiceLicenseSession session = new HardwareLicenseProvider.ServiceLicenseSession(1, new byte[0], Guid.NewGuid(), 0, address, 1, terms, null, factory);
            HardwareLicenseProvider.ServiceLicenseSession.RegisterSession(session.sessionId, session);
            Thread.Sleep(10);
            session.Heartbeat(null);
            Assert.False(HardwareLicenseProvider.IsValid);
            Assert.Equal(LicenseStatus.melreRiaClientCheck, Status);
            // A session that loses its licence is also taken out of the registered sessions.
            Assert.Equal(0, HardwareLicenseProvider.ServiceLicenseSession.GetSessionCount());

            // The release at exit reaches every session, also past one that expires on it.
            for (int i = 0; i < 2; i++)
            {
                session = new HardwareLicenseProvider.ServiceLicenseSession(1, new byte[0], Guid.NewGuid(), 0, address, 1, terms, null, factory);
                HardwareLicenseProvider.ServiceLicenseSession.RegisterSession(session.sessionId, session);
            }
            Thread.Sleep(10);
            // HeartbeatAll(true) must visit every registered session even as the one being handled
            // drops out of the set, leaving none.
            HardwareLicenseProvider.ServiceLicenseSession.HeartbeatAll(true);
            Assert.Equal(0, HardwareLicenseProvider.ServiceLicenseSession.GetSessionCount());
        }

        [Fact]
        public void RandomRange_SpreadsOverASpanWiderThanAnInt()
        {
            HardwareLicenseProvider random = new HardwareLicenseProvider();
            random.SeedRandom(1);
            int[] draws = new int[100];
            for (int i = 0; i < draws.Length; i++)
                draws[i] = random.NextRandomRange(-2000000000, 2000000000);

            // With seed 1, all 100 draws must differ and at least one must exceed 1,000,000,000,
            // so results reach the upper part of the range rather than bunching.
            Assert.Equal(draws.Length, draws.Distinct().Count());
            Assert.True(draws.Max() > 1000000000);
        }
    }
}
