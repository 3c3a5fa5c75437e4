using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Threading;

namespace Licensing
{
    internal partial class HardwareLicenseProvider : LicenseProvider
    {
        [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint firmwareTableProviderSignature, uint firmwareTableId, byte[] firmwareTableBuffer, uint bufferSize);

        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

        /// <summary>
        /// The mask of the next bit that NextRandomBit hands out; 1 means a fresh word is drawn.
        /// </summary>
        private uint nextBitMask = 1;

        private static string CachedNetworkId = "";
        private static bool NetworkIdLoaded = false;

        /// <summary>
        /// Names of the saved records and the placeholders of the messages.
        /// </summary>
        internal static class FieldKeys
        {
            /// <summary>Registry base, under HKEY_CURRENT_USER, of the saved records.</summary>
            internal const string RegistryBase = "Software\\BELTENIA\\Licensing\\";
            /// <summary>Second registry base, only read.</summary>
            internal const string SecondRegistryBase = "Software\\BELTENIA\\";
            /// <summary>Prefix of the record file in the common application data folder.</summary>
            internal static readonly string RecordFilePrefix = Path.DirectorySeparatorChar + "BELTENIA.";
            internal const string DaysUsed = "{DaysUsed}";
            internal const string DaysLeft = "{DaysLeft}";
            internal const string StartsLeft = "{StartsLeft}";
            internal const string DaysAllowed = "{DaysAllowed}";
            internal const string ExpiryDate = "{ExpiryDate}";
            internal const string CurrentTime = "{Now}";
            internal const string StartsUsed = "{StartsUsed}";
            internal const string StartsAllowed = "{StartsAllowed}";
        }

        /// <summary>
        /// The system UUID from the SMBIOS system information (type 1), read once. Any failure,
        /// as under Mono, is cached as empty.
        /// </summary>
        private static string GetSmbiosIdentifier()
        {
            if (!SmbiosIdentifierLoaded)
            {
                SmbiosIdentifierLoaded = true;
                try
                {
                    // 'RSMB' asks for the raw SMBIOS data: an 8-byte header, then the structures.
                    byte[] data = new byte[GetSystemFirmwareTable(0x52534D42, 0, null, 0)];
                    GetSystemFirmwareTable(0x52534D42, 0, data, (uint)data.Length);
                    int i = 8;
                    while (i + 1 < data.Length && data[i] != 1)
                    {
                        // Each structure is its formatted part, then strings ended by two zeros.
                        i += data[i + 1];
                        while (i + 1 < data.Length && (data[i] != 0 || data[i + 1] != 0))
                            i++;
                        i += 2;
                    }
                    if (i + 24 <= data.Length && data[i + 1] >= 24)
                    {
                        byte[] uuid = new byte[16];
                        Array.Copy(data, i + 8, uuid, 0, 16);
                        CachedSmbiosIdentifier = new Guid(uuid).ToString().ToUpper();
                    }
                }
                catch
                {
                    CachedSmbiosIdentifier = "";
                }
            }
            return CachedSmbiosIdentifier;
        }

        /// <summary>
        /// The hardware address of the first network adapter, read once. Any failure, as under
        /// Mono, is cached as empty.
        /// </summary>
        private static string GetNetworkId()
        {
            if (!NetworkIdLoaded)
            {
                NetworkIdLoaded = true;
                IntPtr buffer = IntPtr.Zero;
                try
                {
                    long length = 0;
                    GetAdaptersInfo(IntPtr.Zero, ref length);
                    buffer = Marshal.AllocHGlobal((int)length);
                    // IP_ADAPTER_INFO: Next, ComboIndex, AdapterName[260], Description[132],
                    // AddressLength, Address[8].
                    if (length > 0 && GetAdaptersInfo(buffer, ref length) == 0)
                    {
                        int offset = IntPtr.Size + 4 + 260 + 132;
                        int count = Math.Min(Marshal.ReadInt32(buffer, offset), 8);
                        byte[] address = new byte[count];
                        Marshal.Copy(IntPtr.Add(buffer, offset + 4), address, 0, count);
                        CachedNetworkId = BitConverter.ToString(address).Replace("-", "");
                    }
                }
                catch
                {
                    CachedNetworkId = "";
                }
                finally
                {
                    if (buffer != IntPtr.Zero)
                        Marshal.FreeHGlobal(buffer);
                }
            }
            return CachedNetworkId;
        }

        /// <summary>
        /// The serial number of the system volume, read once. Any failure, as under Mono, is
        /// cached as empty.
        /// </summary>
        private static string GetDiskSerial2()
        {
            if (!DiskSerial2Loaded)
            {
                DiskSerial2Loaded = true;
                try
                {
                    uint serial, maxLength, flags;
                    if (GetVolumeInformation(Path.GetPathRoot(Environment.SystemDirectory), null, 0, out serial, out maxLength, out flags, null, 0))
                        CachedDiskSerial2 = serial.ToString("X8");
                }
                catch
                {
                    CachedDiskSerial2 = "";
                }
            }
            return CachedDiskSerial2;
        }

        /// <summary>
        /// The licence check. The terms are ActiveLicense, handed in by the program; without them
        /// nothing is granted. Each lock and server that the terms set must accept, then every
        /// trial limit they set is started from the saved record and must not be reached.
        /// </summary>
        internal System.ComponentModel.License GetLicense2(LicenseContext context, Type type, object instance, bool allowExceptions, bool silent, bool closeExisting, bool bReg, string product, string serial, NetworkCredential credential, bool reserved1, bool reserved2, bool reserved3)
        {
            LoadLicense(false);
            FormatLicenseKey(true);

            Status.LicenseStatus status = Status.LicenseStatus.Valid;
            LicenseOptions options = ActiveLicense;
            bool granted = options != null;
            if (!granted)
                status = Status.LicenseStatus.AccessDenied;

            if (granted && !String.IsNullOrEmpty(options.defaultProductCode))
            {
                bool segment1 = false, segment2 = false, segment3 = false, segment4 = false, segment5 = false, segment6 = false;
                granted = ValidateKeySegments(options.OptionOu, options, ref segment2, ref segment3, ref segment4, ref segment5, ref segment1, ref segment6);
                if (!granted)
                {
                    status = Status.LicenseStatus.melreRiaMachCheck;
                    if (!silent)
                        ShowLicenseWarningAndExit(options);
                }
            }

            if (granted && !String.IsNullOrEmpty(options.OptionNw))
                granted = TryActivateLocal(LicenseKey, SecondaryKeyBytes, Encoding.Unicode.GetBytes(LicenseName), options, options, ref status, silent);

            if (granted && !String.IsNullOrEmpty(options.OptionNx))
            {
                string sessionId;
                granted = TryActivateOverService(LicenseKey, SecondaryKeyBytes, options, options, ref status, silent, closeExisting, out sessionId, SecurityMode.None, credential);
            }

            Runtime2.LicenseHost host = Runtime2.LicenseHost.Current();
            if (granted)
            {
                host.SetStatus(Status.LicenseStatus.Valid);
                StartTrialLimits(options, type, String.IsNullOrEmpty(product) ? null : product, bReg);
                status = host.GetStatus();
                granted = status == Status.LicenseStatus.Valid;
            }

            host.SetStatus(status);
            IsValid = granted;
            if (granted)
            {
                host.HeldInMemory = true;
                return new LicenseInstance(this, LicenseName);
            }

            // Validate(type) hands in no instance, and LicenseException(type, instance) reads the
            // instance's type.
            if (allowExceptions)
                throw instance == null ? new LicenseException(type) : new LicenseException(type, instance);
            return null;
        }

        /// <summary>
        /// Starts each trial limit that the terms set, all on the newest saved record and one
        /// shared SessionStats. The days, date and starts limits run their first tick here, so a
        /// limit already reached sets the status before the answer.
        /// </summary>
        private static void StartTrialLimits(LicenseOptions options, Type type, string product, bool bReg)
        {
            LicenseRecord record = null;
            LoadFromRegistryAll(ref record, product, bReg);
            LoadFromFileStorageAll(ref record, product, bReg);
            LoadFromInstallAndDrives(ref record, type, product);
            if (record == null)
                record = new LicenseRecord();

            bool days = options.GraceDays != 0;
            bool date = options.ExpiryDate != default(DateTime);
            bool starts = options.TimeoutSeconds != 0;
            bool runTime = options.RuntimeSeconds != 0;

            SessionStats stats = new SessionStats();
            stats.threshold = (days ? 1 : 0) + (date ? 1 : 0) + (starts ? 1 : 0) + (runTime ? 1 : 0);

            if (ServiceLicense.Instance != null) ServiceLicense.Instance.Stop();
            if (HostLicense.Instance != null) HostLicense.Instance.Stop();
            if (TimerLicense.Instance != null) TimerLicense.Instance.Stop();
            if (LicenseSession.Instance != null) LicenseSession.Instance.StopWatcher();

            if (days)
            {
                ServiceLicense limit = ServiceLicense.Instance = new ServiceLicense(options, record, type, LicenseKey, SecondaryKeyBytes);
                limit.counter = stats;
                limit.timer = new Timer(limit.OnDayTick, null, 3600000, 3600000);
                limit.OnDayTick(null);
            }

            if (date)
            {
                HostLicense limit = HostLicense.Instance = new HostLicense(options, record, type, LicenseKey, SecondaryKeyBytes);
                limit.counter = stats;
                limit.timer = new Timer(limit.OnDateTick, null, 60000, 60000);
                limit.OnDateTick(null);
            }

            if (starts)
            {
                TimerLicense limit = TimerLicense.Instance = new TimerLicense(options, record, type, LicenseKey, SecondaryKeyBytes);
                limit.counter = stats;
                limit.timer = new Timer(limit.OnInvocationTick, null, Timeout.Infinite, Timeout.Infinite);
                limit.OnInvocationTick(null);
            }

            if (runTime)
            {
                LicenseSession limit = LicenseSession.Instance = new LicenseSession(options, type.Assembly);
                limit.counter = stats;
                limit.timer = new Timer(limit.OnTick, null, options.RuntimeSeconds * 1000, Timeout.Infinite);
            }

            if (days || date)
            {
                LastRefreshTime = DateTime.Now;
                if (RefreshTimer == null)
                {
                    RefreshTimer = new System.Timers.Timer(60000);
                    RefreshTimer.Elapsed += new System.Timers.ElapsedEventHandler(CheckClockRollback);
                }
                // Restarted, so its next tick comes a whole minute after LastRefreshTime.
                RefreshTimer.Stop();
                RefreshTimer.Start();
            }
        }
    }
}
