/*
 * Shared setup for the licence tests: it resets every piece of static and persisted licence state
 * before each test and offers helpers that hand in terms, read the status, load or save the
 * licence record and find an unused port. xUnit builds a new test-class instance per test, so the
 * constructor runs before every test. Because the state lives in process-wide statics, the current
 * user's registry and a file under CommonApplicationData, parallel test runs are turned off for
 * the whole assembly.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Licensing;
using Microsoft.Win32;
using Runtime2;
using Status;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BELTENIA.Tests
{
    /// <summary>
    /// LicenseManager finds the provider through this attribute, so every check on
    /// LicensedComponent reaches HardwareLicenseProvider.
    /// </summary>
    [LicenseProvider(typeof(HardwareLicenseProvider))]
    internal class LicensedComponent
    {
    }

    /// <summary>
    /// Before each test: no saved records, no terms, no running limits, a fresh status.
    /// </summary>
    public abstract class LicenseTestBase
    {
        protected LicenseTestBase()
        {
            HardwareLicenseProvider.FormatLicenseKey(true);
            // Passing false lets an absent key go without an exception; the trailing backslash is
            // trimmed off the stored base before it is used as a key name.
            Registry.CurrentUser.DeleteSubKeyTree(HardwareLicenseProvider.FieldKeys.SecondRegistryBase.TrimEnd('\\'), false);
            // File.Delete does nothing when the file is already absent.
            File.Delete(RecordFilePath);

            // These private static flags are cleared by reflection so the next check is requested
            // and initialised afresh.
            foreach (string name in new[] { "LicenseRequested", "Initialized" })
                typeof(HardwareLicenseProvider).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            foreach (string name in new[] { "ServiceLicense", "HostLicense", "TimerLicense", "LicenseSession" })
            {
                // Each named nested type keeps one Instance; its timer is disposed before the
                // Instance is cleared, so a callback left over from an earlier test cannot change
                // this test's status.
                FieldInfo instance = typeof(HardwareLicenseProvider).GetNestedType(name, BindingFlags.NonPublic).GetField("Instance", BindingFlags.NonPublic | BindingFlags.Static);
                object limit = instance.GetValue(null);
                if (limit != null)
                    ((IDisposable)limit.GetType().GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(limit))?.Dispose();
                instance.SetValue(null, null);
            }

            HardwareLicenseProvider.ActiveLicense = null;
            HardwareLicenseProvider.IsValid = false;
            // The status is set back to Valid, so only this test's own checks can move it.
            LicenseHost.Current().HeldInMemory = false;
            LicenseHost.Current().SetStatus(LicenseStatus.Valid);
        }

        private protected static string RecordFilePath
        {
            // Joined by plain concatenation, so any separator has to come from RecordFilePrefix.
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + HardwareLicenseProvider.FieldKeys.RecordFilePrefix + HardwareLicenseProvider.LicenseName; }
        }

        /// <summary>
        /// Hands the terms in as the program does and asks for a licensed component's licence.
        /// </summary>
        private protected static bool Check(HardwareLicenseProvider.LicenseOptions terms)
        {
            HardwareLicenseProvider.ActiveLicense = terms;
            // IsValid reports a refusal as false where Validate would throw.
            return LicenseManager.IsValid(typeof(LicensedComponent));
        }

        private protected static LicenseStatus Status
        {
            get { return LicenseHost.Current().GetStatus(); }
        }

        private protected static HardwareLicenseProvider.LicenseRecord SavedRecord()
        {
            HardwareLicenseProvider.LicenseRecord record = null;
            // Registry and file are both loaded into the same record, the file second.
            HardwareLicenseProvider.LoadFromRegistryAll(ref record, null, false);
            HardwareLicenseProvider.LoadFromFileStorageAll(ref record, null, false);
            return record;
        }

        private protected static void Save(HardwareLicenseProvider.LicenseRecord record)
        {
            HardwareLicenseProvider.SaveLicense(ref record, typeof(HardwareLicenseProvider), false, null);
        }

        private protected static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; stopping the listener releases it,
            // so connections to it are refused unless something else binds there.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
