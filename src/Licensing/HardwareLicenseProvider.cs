using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Decryption;

namespace Licensing
{
    [DesignTimeVisible(false)]
    internal partial class HardwareLicenseProvider : LicenseProvider
    {
        [DllImport("user32.dll", EntryPoint = "EnableWindow")]
        internal static extern bool EnableWindow(IntPtr hWnd, bool enable);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
        public static extern uint GetModuleFileName([In] IntPtr hModule, [Out] StringBuilder fileName, [In][MarshalAs(UnmanagedType.U4)] int size);

        [DllImport("kernel32.dll", EntryPoint = "TerminateProcess", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool TerminateProcess(IntPtr hProcess, int uExitCode);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32", EntryPoint = "GetFileSize", SetLastError = true)]
        private static extern uint GetFileSize(uint hFile, IntPtr fileSizeHigh);

        [DllImport("kernel32", EntryPoint = "ReadFile", SetLastError = true)]
        private static extern uint ReadFile(uint hFile, byte[] buffer, uint bytesToRead, ref uint bytesRead, IntPtr overlapped);

        [DllImport("kernel32", EntryPoint = "CreateFile", SetLastError = true)]
        private static extern uint CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", EntryPoint = "CreateFile")]
        private static extern IntPtr CreateFileAlt(string fileName, uint desiredAccess, int shareMode, IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
        private static extern bool WriteFile(uint hFile, byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(uint handle);

        [DllImport("iphlpapi.dll", EntryPoint = "GetAdaptersInfo", CharSet = CharSet.Ansi)]
        internal static extern int GetAdaptersInfo(IntPtr adapterInfo, ref long bufferLength);

        private const int LicenseCheckValue = 1718264361;
        /// <summary>
        /// 1/2^31. Multiplying a 31-bit value by it gives a double in [0, 1).
        /// </summary>
        private const double InvIntScale = 4.656612873077393E-10;
        /// <summary>
        /// 1/2^32. Multiplying a full 32-bit value by it gives a double in [0, 1).
        /// </summary>
        private const double InvUIntScale = 2.3283064365386963E-10;
        private const uint RandomSeedA = 842502087U;
        private const uint RandomSeedB = 3579807591U;
        private const uint RandomSeedC = 273326509U;
        private const uint Bit30Mask = 1073741824U;
        private const uint Bit31Mask = 2147483648U;
        private const uint FlagOne = 1U;
        private const uint FlagTwo = 2U;
        private const uint StateOne = 1U;
        private const uint StateTwo = 2U;
        private const uint StateThree = 3U;
        private const uint StateFour = 4U;
        internal static object SyncLock = new object();
        internal static object KeyBuildLock = new object();
        private static SortedList CachedLicenses = new SortedList();
        private static SortedList LicenseCache = new SortedList();
        private static bool LicenseRequested = false;
        private static bool Initialized = false;
        internal static byte[] EmptyBuffer = new byte[0];
        private uint RngStateA = 0;
        private uint RngStateB = 0;
        private uint RngStateC = 0;
        private uint RngStateD = 0;
        private uint RngStateE = 0;

        internal static byte[] LicenseKey = new byte[32];
        internal static byte[] SecondaryKeyBytes = new byte[16];
        internal static string KeyString = "";
        internal static string SecondaryKeyString = "";
        private static System.Timers.Timer RefreshTimer;
        private static DateTime LastRefreshTime;
        private static byte[] PendingData = new byte[0];
        private static bool ExitHandlerAdded = false;
        private static string FirstText = String.Empty;
        private static string SecondText = String.Empty;
        private static string ThirdText = String.Empty;
        private static string CachedMachineId = String.Empty;
        private static bool LicenseLoaded = false;
        private static bool ExpiryCheckerStarted = false;
        private static object StateLock = new object();

        private static bool FirstCheckDone = false;
        internal static bool IsValid = false;
        internal static int RestartDelay = -1;
        internal static LicenseOptions ActiveLicense = null;

        private static string EntryLocation = null;
        internal static string LicenseName = "";
        internal static string MachineKey = "";

        private static string CachedSerialNumber = "";
        private static bool SerialNumberLoaded = false;
        private static string CachedHardwareId = "";
        private static bool HardwareIdLoaded = false;
        private static string CachedDiskSerial = "";
        private static bool DiskSerialLoaded = false;
        private static string CachedMacAddress = "";
        private static bool MacAddressLoaded = false;
        private static Hashtable MacAddressTable = new Hashtable();
        private static string CachedBoardId = "";
        private static bool BoardIdLoaded = false;
        private static string CachedUuid = "";
        private static bool UuidLoaded = false;
        private static string CachedProductId = "";
        private static bool ProductIdLoaded = false;
        private static Hashtable BlockedKeys = new Hashtable();
        private static string CachedDiskSerial2 = "";
        private static bool DiskSerial2Loaded = false;
        private static string CachedSmbiosIdentifier = "";
        private static bool SmbiosIdentifierLoaded = false;

        private static int GetLicenseCheckValue()
        {
            return LicenseCheckValue;
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread. The order of the argument array must match the
        /// array built in GetLicense: context, type, instance, allowExceptions.
        /// </summary>
        private void OnDoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            object[] args = (object[])e.Argument;
            LicenseContext context = args[0] as LicenseContext;
            Type type = args[1] as Type;
            object instance = args[2];
            bool allowExceptions = (bool)args[3];

            bool lockTaken = false;

            try
            {
                // Holding SyncLock keeps this check from running at the same time as
                // EnsureInitialized or the completion handler. The lockTaken form ensures Exit is
                // only called if Enter actually took the lock.
                Monitor.Enter(SyncLock, ref lockTaken);

                e.Result =
                    GetLicense2(
                            context,
                            type,
                            instance,
                            allowExceptions,
                            false,
                            false,
                            false, String.Empty, String.Empty, null, false, false, false
                    );
            }
            finally
            {
               if (lockTaken)
               {
                   Monitor.Exit(SyncLock);
               }
            }
        }

        /// <summary>
        /// Runs once the background check has finished, under the same lock, so RaiseCheckCompleted
        /// never overlaps a running check.
        /// </summary>
        private void OnWorkCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(SyncLock, ref lockTaken);

                Runtime2.LicenseHost.RaiseCheckCompleted();
            }
            finally
            {
               if (lockTaken)
               {
                   Monitor.Exit(SyncLock);
               }
            }
        }

        /// <summary>
        /// LicenseRequested guards against re-entry: while a request is in progress, further calls
        /// get an empty LicenseInstance straight away and do not start a second check.
        /// </summary>
        public override System.ComponentModel.License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            Runtime2.LicenseHost.Requested = true;

            if (LicenseRequested)
            {
                return new LicenseInstance(this, String.Empty);
            }
            LicenseRequested = true;

            bool runInBackground = true;

            // At design time the check always runs synchronously. A null context counts as
            // runtime.
            if (context != null)
            {
                if (context.UsageMode == LicenseUsageMode.Designtime)
                {
                    runInBackground = false;
                }
            }

            if (GetLicenseCheckValue() != LicenseCheckValue)
            {
                if (runInBackground)
                {
                    BackgroundWorker worker = new BackgroundWorker();

                    worker.DoWork += new DoWorkEventHandler(OnDoWork);
                    worker.RunWorkerCompleted +=
                        new RunWorkerCompletedEventHandler(OnWorkCompleted);
                    // The background path returns a placeholder licence at once; the real result
                    // is handled when the worker completes.
                    worker.RunWorkerAsync(new object[] { context, type, instance, allowExceptions });

                    return new LicenseInstance(this, String.Empty);
                }
            }

            System.ComponentModel.License license;
            try
            {
                license =
                    GetLicense2(
                    context,
                    type,
                    instance,
                    allowExceptions,
                    false,
                    false,
                    false, String.Empty, String.Empty, null, false, false, false
            );
            }
            finally
            {
                // The flag is cleared after a synchronous check, also when it throws, so a later
                // call can run the check again.
                LicenseRequested = false;
            }
            Runtime2.LicenseHost.RaiseCheckCompleted();

            return license;
        }

        /// <summary>
        /// Initialized is set before the lock is taken, so only the first caller runs the check.
        /// Later callers return at once, even if that first check is still in progress.
        /// </summary>
        internal static void EnsureInitialized()
        {
            if (!Initialized)
            {
                Initialized = true;
                bool locked = false;

                try
                {
                    Monitor.Enter(SyncLock, ref locked);

                    new HardwareLicenseProvider().GetLicense2(
                        null,
                        typeof(HardwareLicenseProvider),
                        true,
                        true,
                        false,
                        false,
                        false, String.Empty, String.Empty, null, false, false, false
                    );

                    Runtime2.LicenseHost.RaiseCheckCompleted();
                }
                finally
                {
                   if (locked)
                   {
                       Monitor.Exit(SyncLock);
                   }
                }
            }
        }

        /// <summary>
        /// These path builders all name the file after the assembly plus a fixed part and the
        /// suffix. They differ only in the format string or the base directory.
        /// </summary>
        internal static string GetLicenseFilePath(string suffix)
        {
            string directory = GetLicenseDirectory(LicenseManager.CurrentContext);
            return String.Format(ResourceDecryptor.DecryptString(592), directory,
                typeof(HardwareLicenseProvider).Assembly.GetName().Name + ResourceDecryptor.DecryptString(596) + suffix);
        }

        internal static string GetLicenseBackupPath(string suffix)
        {
            string directory = GetLicenseDirectory(LicenseManager.CurrentContext);
            return String.Format(ResourceDecryptor.DecryptString(600), directory,
                typeof(HardwareLicenseProvider).Assembly.GetName().Name + ResourceDecryptor.DecryptString(596) + suffix);
        }

        /// <summary>
        /// Uses the user's temporary directory instead of the assembly's directory.
        /// </summary>
        internal static string GetTempLicensePath(string suffix)
        {
            return String.Format(ResourceDecryptor.DecryptString(592),
                Path.GetTempPath(), typeof(HardwareLicenseProvider).Assembly.GetName().Name + ResourceDecryptor.DecryptString(596) + suffix);
        }

        /// <summary>
        /// Returns an empty string for null or empty input. Otherwise it returns the 32-character
        /// hex form of the MD5 hash, with the separators that BitConverter.ToString puts between
        /// bytes removed.
        /// </summary>
        internal static string ComputeHexHash(string text) {
            if (text == null || text.Length == 0) {
                return String.Empty;
            }

            var md5 = new MD5CryptoServiceProvider();
            // Encoding.Default is the system ANSI code page, so text outside ASCII can hash
            // differently on machines with different code pages.
            byte[] bytes = Encoding.Default.GetBytes(text);

            var separator = ResourceDecryptor.DecryptString(368);

            byte[] hash = md5.ComputeHash(bytes);
            return BitConverter.ToString(hash).Replace(separator, "");
        }

        /// <summary>
        /// At design time, the designer's type resolution service is asked where the assembly
        /// lives, because the running location can differ from it.
        /// </summary>
        internal static string GetLicenseDirectory(LicenseContext context) {
            string path = null;

            if (context != null) {
                ITypeResolutionService resolver = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
                if (resolver != null) {
                    path = Path.GetDirectoryName(
                        resolver.GetPathOfAssembly(typeof(HardwareLicenseProvider).Assembly.GetName()));
                }
            }

            if (path != null) {
                return path;
            }

            // Without a context or resolver, the CodeBase is used when it starts with the expected
            // prefix; the prefix is stripped to leave a plain path. Otherwise the module's file
            // path is used.
            path = typeof(HardwareLicenseProvider).Assembly.CodeBase;
            if (path.StartsWith(ResourceDecryptor.DecryptString(604)))
            {
                path =
                    path.Replace(ResourceDecryptor.DecryptString(604), String.Empty);
            }
            else
            {
                path = typeof(HardwareLicenseProvider).Module.FullyQualifiedName;
            }

            return Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Only the first state word comes from the seed; the other three are fixed constants. The
        /// same seed therefore always gives the same sequence, and a seed of 0 still leaves the
        /// state non-zero.
        /// </summary>
        internal void SeedRandom(int seed) {
            RngStateA = (uint)seed;
            RngStateB = RandomSeedA;
            RngStateC = RandomSeedB;
            RngStateD = RandomSeedC;
        }

        internal int NextRandomInt() {
            // One xorshift step: the state shifts down one word and a new word is mixed into
            // RngStateD from the oldest word and the newest. Every other generator method repeats
            // this same step inline, so a change here has to be made in all of them or the
            // sequences will differ.
            uint t = RngStateA ^ (RngStateA << 11);
            RngStateA = RngStateB;
            RngStateB = RngStateC;
            RngStateC = RngStateD;

            RngStateD = RngStateD ^
                (RngStateD >> 19) ^ (t ^ (t >> 8));
            // The top bit is masked off so the value fits a non-negative int.
            uint result = RngStateD & 0x7FFFFFFF;

            // Int32.MaxValue is rejected and drawn again, so results lie in [0, Int32.MaxValue).
            if (result == Int32.MaxValue) {
                return NextRandomInt();
            }

            return (int)(result);
        }

        /// <summary>
        /// Returns a value in [0, maxValue). A maxValue of 0 always gives 0, and a negative
        /// maxValue throws.
        /// </summary>
        internal int NextRandomScaled(int maxValue) {

            if (maxValue < 0)
                throw new Exception("Maximum value " + maxValue.ToString() +
                                    " is not positive!");

            uint t = RngStateA ^ (RngStateA << 11);
            RngStateA = RngStateB;
            RngStateB = RngStateC;
            RngStateC = RngStateD;

            // Example: with a masked value of 2^30 and maxValue 10, 0.5 * 10 gives 5.
            return (int)(InvIntScale * (int.MaxValue &
                (int)(RngStateD = RngStateD ^ (RngStateD >> 19) ^ (t ^ (t >> 8)))) * maxValue);
        }

        internal int NextRandomRange(int minValue, int maxValue) {

            int value = NextBoundedInt(minValue, maxValue);

            // A result outside the bounds, which the helper does not give, would be clamped to
            // maxValue.
            if (value < minValue ||
                value > maxValue) {
                    return maxValue;  //we didn't get what we wanted - because of overflow
            }

            return value;
        }

        /// <summary>
        /// The raw helper behind NextRandomRange. Results start at minValue and fall below
        /// maxValue; in the full-range branch the sum is taken in long, so it cannot wrap.
        /// </summary>
        private int NextBoundedInt(int minValue, int maxValue) {


            if (minValue > maxValue) {
                throw new Exception("Minimum value is bigger then Maximum!");
            }

            int range;

            uint t = RngStateA ^ (RngStateA << 11);
            RngStateA = RngStateB;
            RngStateB = RngStateC;
            RngStateC = RngStateD;

            range = maxValue - minValue;

            // maxValue - minValue overflows past int.MaxValue when the bounds span more than half
            // the int range. For example, min = -2e9 and max = 2e9 wraps to a negative number. In
            // that case the span is recomputed in long, and the full 32-bit word is scaled by
            // 1/2^32.
            if (range < 0) { //for the full range of int

                return (int)(minValue +
                    (long)(InvUIntScale *
                        (RngStateD = RngStateD ^ (RngStateD >> 19) ^ (t ^ (t >> 8)))
                        * ((long)maxValue - (long)minValue)));
            }

            return minValue + (int)(InvIntScale * (int.MaxValue &
                (int)(RngStateD = RngStateD ^ (RngStateD >> 19) ^ (t ^ (t >> 8)))) * range);
        }

        /// <summary>
        /// Returns a double in [0, 1); 1.0 is never returned.
        /// </summary>
        internal double NextRandomDouble() {
            uint t = RngStateA ^ (RngStateA << 11);
            RngStateA = RngStateB;
            RngStateB = RngStateC;
            RngStateC = RngStateD;

            return InvIntScale * (int.MaxValue &
                (int)(RngStateD = RngStateD ^ (RngStateD >> 19) ^ (t ^ (t >> 8))));
        }

        /// <summary>
        /// Works on local copies of the state and writes them back at the end. A call therefore
        /// advances the generator by ceil(Length / 4) steps.
        /// </summary>
        internal void FillRandomBytes(byte[] buffer) {

            uint y1 = RngStateA;
            uint y2 = RngStateB;
            uint y3 = RngStateC;
            uint y4 = RngStateD;

            // The bound is Length - 3 so that each pass of the loop has room for four whole bytes.
            // With an empty or short buffer the loop is skipped.
            int i = 0, loopbound = buffer.Length - 3;
            uint t;

            for (; i < loopbound;) {
                t = y1 ^ (y1 << 11);
                y1 = y2;
                y2 = y3;
                y3 = y4;
                // Each step's 32-bit word is written lowest byte first.
                buffer[i++] = (byte) (y4 = y4 ^ (y4 >> 19) ^ (t ^ (t >> 8)));
                buffer[i++] = (byte) (y4 >> 8);
                buffer[i++] = (byte) (y4 >> 16);
                buffer[i++] = (byte) (y4 >> 24);

            }


            // Fills the last 1 to 3 bytes with one more step. Example: for a length of 6 the loop
            // fills bytes 0 to 3, and this block fills bytes 4 and 5, using two steps in all.
            if (i < buffer.Length) {
                t = y1 ^ (y1 << 11);
                y1 = y2;
                y2 = y3;
                y3 = y4;

                buffer[i++] = (byte) (y4 = y4 ^ (y4 >> 19) ^ (t ^ (t >> 8)));
                if (i < buffer.Length) {
                    buffer[i++] = (byte) (y4 >> 8);
                    if (i < buffer.Length) {
                        buffer[i++] = (byte) (y4 >> 16);
                        if (i < buffer.Length) {
                            buffer[i] = (byte) (y4 >> 24);
                        }
                    }
                }
            }
            RngStateA = y1;
            RngStateB = y2;
            RngStateC = y3;
            RngStateD = y4;
        }

        /// <summary>
        /// Returns the full 32-bit state word, including 0 and uint.MaxValue.
        /// </summary>
        internal uint NextRandomUInt() {
            uint t = RngStateA ^ (RngStateA << 11);
            RngStateA = RngStateB;
            RngStateB = RngStateC;
            RngStateC = RngStateD;

            return (RngStateD =
                RngStateD ^ (RngStateD >> 19) ^ (t ^ (t >> 8)));
        }
    }
}
