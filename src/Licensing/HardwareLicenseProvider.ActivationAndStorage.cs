/*
 * Activates a license with a remote server and loads and saves a LicenseRecord across several
 * stores. Both activation paths send a random 8-byte nonce with a machine key string. A leading 1
 * in the reply means access denied. Otherwise the reply is verified, the echoed nonce is checked,
 * and a timer is started at the server's ping interval, on either the ExpiryWatcher or a
 * registered ServiceLicenseSession. LoadLicense reads records from the current-user registry, the
 * assembly folder, hidden lettered folders and CommonApplicationData, keeping the one with the
 * largest LongValue, and rebuilds and saves one through SaveLicense when none is reused.
 * ValidateKeySegments compares the configured product code with up to three built machine keys,
 * group by group.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ComponentModel;
using System.Net;
using Decryption;

namespace Licensing
{
    partial class HardwareLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// One xorshift128 step over state words A to D: the oldest word is mixed into t, the words
        /// move down one slot, and the new D is built from the old D and t. Masking with
        /// int.MaxValue keeps the result in 0..int.MaxValue. It advances the same state as
        /// NextRandomBit, so calls to either change what the other yields.
        /// </summary>
        internal int NextRandomInt2()
        {
            uint t = (RngStateA ^ (RngStateA << 11));
            RngStateA = RngStateB;
            RngStateB = RngStateC;
            RngStateC = RngStateD;
            return (int)((int.MaxValue) & (RngStateD = RngStateD ^ (RngStateD >> 19) ^ (t ^ (t >> 8))));
        }

        /// <summary>
        /// Hands out the bits of RngStateE one at a time, from the top bit down, and returns true
        /// when the current bit is 0. nextBitMask is the mask of the next bit. When it reaches 1,
        /// the last bit has been used, so a fresh word is drawn and the mask resets to 0x80000000.
        /// One generator step therefore yields 32 answers. nextBitMask must always hold exactly one
        /// set bit.
        /// </summary>
        internal bool NextRandomBit()
        {
            // The refill runs the same generator step as NextRandomInt2 but keeps the full 32-bit
            // word in RngStateE. Example: the refill call tests bit 31, the next 31 calls test
            // bits 30 down to 0, and the 33rd call refills again.
            if (nextBitMask == 1)
            {
                uint t = (RngStateA ^ (RngStateA << 11));
                RngStateA = RngStateB;
                RngStateB = RngStateC;
                RngStateC = RngStateD;

                RngStateE = RngStateD = RngStateD ^ (RngStateD >> 19) ^ (t ^ (t >> 8));
                nextBitMask = 0x80000000;
                return (RngStateE & nextBitMask) == 0;
            }
            else
                return (RngStateE & (nextBitMask >>= 1)) == 0;
        }

        /// <summary>
        /// Timer handler comparing now with LastRefreshTime as UTC file times in 100 ns ticks. If
        /// fewer than 10,000,000 ticks (one second) separate them in either direction, the process
        /// ends with exit code 1. Otherwise now is stored for the next tick. Example: ticks 30 s
        /// apart pass, but a tick 0.4 s after the previous one ends the process.
        /// </summary>
        static void CheckClockRollback(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (Math.Abs(DateTime.Now.ToFileTimeUtc() - LastRefreshTime.ToFileTimeUtc()) < 10000000)
                TerminateProcess(GetCurrentProcess(), 1);
            LastRefreshTime = DateTime.Now;
        }

        /// <summary>
        /// Returns false instead of throwing when either range runs past its array's end, and count
        /// 0 within bounds gives true. The activation methods call it as BytesMatchAt(rnd, body, 0,
        /// 1, 8) to check that body[1..8] repeats the 8-byte nonce.
        /// </summary>
        private static bool BytesMatchAt(byte[] a, byte[] b, int s1, int s2, int count)
        {
            if ((s1 + count) > a.Length || (s2 + count) > b.Length)
                return false;
            for (int i = 0; i < count; i++)
            {
                if (a[s1 + i] != b[s2 + i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// OptionPy controls whether the message is shown. OptionPn controls whether the host is
        /// disabled and then ended with exit code 1. When both are set, the restart timer is armed
        /// (only when IsValid, starting after RestartDelay ms and repeating every 30 s) and the
        /// main window is disabled before the message appears. Used for server errors.
        /// </summary>
        private static void ShowLicenseNoticeAndExit(LicenseOptions p)
        {
            // With OptionPy alone, the message is shown and the method returns. With OptionPn
            // alone, no message is shown and the process goes straight to TerminateProcess.
            if (p.OptionPy)
            {
                string m = p.buttonText;

                if (p.OptionPn)
                {
                    if (IsValid)
                        ReminderTimer.restartTimer = new Timer(new TimerCallback(new ReminderTimer().OnRestartTick), null, RestartDelay, 30000);

                    try
                    {
                        // Any exception from disabling the window is ignored, so the message is
                        // still shown.
                        EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false);
                    }
                    catch
                    {

                    }
                }

                ShowMessage(m);
            }

            if (p.OptionPn)
            {
                try
                {
                    // Runs only after ShowMessage has returned, so with both options set the
                    // message comes first and the exit after it.
                    TerminateProcess(GetCurrentProcess(), 1);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Same flow as ShowLicenseNoticeAndExit, but gated on OptionQa and showing successMessage.
        /// The activation methods call it for access-denied outcomes. OptionPn still controls the
        /// restart timer, the disabled window and the exit.
        /// </summary>
        private static void ShowLicenseWarningAndExit(LicenseOptions p)
        {
            if (p.OptionQa)
            {
                string m = p.successMessage;

                if (p.OptionPn)
                {
                    if (IsValid)
                        ReminderTimer.restartTimer = new Timer(new TimerCallback(new ReminderTimer().OnRestartTick), null, RestartDelay, 30000);

                    try
                    {
                        EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false);
                    }
                    catch
                    {

                    }
                }

                ShowMessage(m);
            }

            if (p.OptionPn)
            {
                try
                {
                    TerminateProcess(GetCurrentProcess(), 1);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Starts a session with ActivationClient at options.OptionNw and, on success, replaces the
        /// process-wide ExpiryWatcher. key and iv decrypt the reply, and payload is sent unchanged.
        /// Each failure sets status to AccessDenied or ServerError and returns false, calling a
        /// message helper only when silent is false. Any exception thrown inside the try, including
        /// from a helper, maps to ServerError.
        /// </summary>
        internal static bool TryActivateLocal(byte[] key, byte[] iv, byte[] payload, LicenseOptions options, LicenseOptions messageOptions, ref Status.LicenseStatus status, bool silent)
        {

            try
            {
                // The 8 random bytes are both the nonce the server must echo and, read as the
                // ulong v, a value handed to the new ExpiryWatcher.
                RandomNumberGenerator r = RandomNumberGenerator.Create();
                byte[] rnd = new byte[8];
                r.GetBytes(rnd);
                ulong v = BitConverter.ToUInt64(rnd, 0);

                // The machine key string is the default identity. A non-empty version tag that
                // differs from resource string 620 replaces it. idn is UTF-16, so a 29-character
                // key gives 58 bytes.
                byte[] idn = Encoding.Unicode.GetBytes(BuildLicenseKeyCachedC(true, true, true, true, true, true, true));
                string mid = GetKeyVersionTag();
                
                if (mid != null && mid.Length > 0 && mid != ResourceDecryptor.DecryptString(620))
                    idn = Encoding.Unicode.GetBytes(mid);

                // Request layout: [0] function code, [1..8] nonce, [9] idn byte length, [10..13]
                // payload length, then idn, then payload. Example: a 58-byte idn and a 100-byte
                // payload give 1+8+1+4+58+100 = 172 bytes, with the payload starting at 14+58 =
                // 72.
                byte[] sl = BitConverter.GetBytes(payload.Length);

                byte[] inp = new byte[1 + 8 + 1 + 4 + idn.Length + payload.Length];
                inp[0] = 0; //Function 0 - Start Session;
                Array.Copy(rnd, 0, inp, 1, 8);
                // Convert.ToByte throws OverflowException above 255, so an identity over 127
                // characters ends in the catch as ServerError.
                inp[9] = Convert.ToByte(idn.Length);
                Array.Copy(sl, 0, inp, 10, 4);
                Array.Copy(idn, 0, inp, 10 + 4, idn.Length);
                Array.Copy(payload, 0, inp, 14 + idn.Length, payload.Length);

                ActivationClient req = new ActivationClient(options.OptionNw);
                byte[] res = req.Activate(inp); //Get Answer

                // A first byte of 1 is read as a plain denial before any decryption. A null or
                // empty reply is a server error. Anything else must be the encrypted answer.
                if (res != null && res.Length > 0 && res[0] == 1)
                {
                    //Access denied - local license not found or not enough license
                    status = Status.LicenseStatus.AccessDenied;

                    if (!silent)
                        ShowLicenseWarningAndExit(messageOptions);
                    return false;
                }
                else
                    if (res == null || res.Length == 0)
                {
                    //Server error - Can not get license
                    status = Status.LicenseStatus.ServerError;

                    if (!silent)
                        ShowLicenseNoticeAndExit(messageOptions);
                    return false;
                }

                byte[] dec = new byte[0];
                // The whole reply is decrypted with Rijndael in CBC mode using the caller's key
                // and iv. FlushFinalBlock handles the last block and padding and throws
                // CryptographicException on a bad length or padding, which the outer catch turns
                // into ServerError.
                SymmetricAlgorithm rijndael = new RijndaelManaged();
                rijndael.Mode = CipherMode.CBC;
                ICryptoTransform decryptor = rijndael.CreateDecryptor(key, iv);
                MemoryStream msDecrypt = new MemoryStream();
                CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Write);
                csDecrypt.Write(res, 0, res.Length);
                csDecrypt.FlushFinalBlock();
                dec = msDecrypt.ToArray();
                msDecrypt.Close();
                csDecrypt.Close();

                // The decrypted bytes hold an Int32 length, that many bytes read into chs, and
                // then the body. VerifySignature must accept the whole array before the body is
                // parsed.
                if (messageOptions.VerifySignature(dec))
                {
                    MemoryStream mss = new MemoryStream(dec);
                    BinaryReader br = new BinaryReader(mss);
                    mss.Position = 0;
                    byte[] chs = br.ReadBytes(br.ReadInt32());
                    // body is everything after the 4-byte length and chs. Example: a 200-byte dec
                    // with a length of 64 leaves 200 - 4 - 64 = 132 body bytes.
                    byte[] body = br.ReadBytes((int)(mss.Length - 4 - chs.Length));
                    br.Close();

                    // A body whose first byte is 0 is a grant. An empty body or any other first
                    // byte is AccessDenied.
                    if (body.Length > 0 && body[0] == 0)
                    {
                        // The server must echo the request nonce at body[1..8]. A mismatch means
                        // the reply does not answer this request, so it is treated as ServerError.
                        if (BytesMatchAt(rnd, body, 0, 1, 8))
                        {
                            //data issued by server
                            //user id
                            byte[] u = new byte[16];
                            // Body layout after the nonce: [9..24] user Guid, [25..28] tu,
                            // [29..32] ping interval in seconds. A body shorter than 33 bytes
                            // makes BitConverter throw, which lands in the catch.
                            Array.Copy(body, 1 + 8, u, 0, 16);
                            Guid user = new Guid(u);
                            int tu = BitConverter.ToInt32(body, 1 + 8 + 16);
                            int pingtime = BitConverter.ToInt32(body, 1 + 8 + 16 + 4);

                            // Only one ExpiryWatcher is kept. The old one's timer is stopped
                            // before the static reference is replaced.
                            if (ExpiryWatcher.Instance != null)
                                ExpiryWatcher.Instance.StopTimer();

                            ExpiryWatcher.Instance = new ExpiryWatcher(v, idn, user, tu, options.OptionNw, pingtime, messageOptions);
                            // Both the due time and the period are pingtime*1000 ms, so 60 gives a
                            // first check after 60,000 ms and then one every 60,000 ms. A pingtime
                            // of 0 fires once at once and never repeats.
                            ExpiryWatcher.Instance.timer = new Timer(new TimerCallback(ExpiryWatcher.Instance.VerifyHeartbeat), null, pingtime * 1000, pingtime * 1000);

                            return true;
                        }
                        else
                        {
                            // bad data
                            status = Status.LicenseStatus.ServerError;

                            if (!silent)
                                ShowLicenseNoticeAndExit(messageOptions);

                            return false;
                        }
                    }
                    else
                    {
                        status = Status.LicenseStatus.AccessDenied;

                        if (!silent)
                            ShowLicenseWarningAndExit(messageOptions);
                        return false;
                    }
                }
                else
                {
                    //Server error - Can not get license
                    status = Status.LicenseStatus.ServerError;

                    if (!silent)
                        ShowLicenseNoticeAndExit(messageOptions);

                    return false;
                }
            }
            catch (Exception)
            {
                status = Status.LicenseStatus.ServerError;

                if (!silent)
                    ShowLicenseNoticeAndExit(messageOptions);
                return false;
            }
        }

        /// <summary>
        /// Subscribed to ProcessExit at most once, by TryActivateOverService. It calls
        /// HeartbeatAll(true) for the service sessions and swallows any error so shutdown
        /// continues.
        /// </summary>
        static void OnProcessExit(object sender, System.EventArgs e)
        {
            try
            {
                ServiceLicenseSession.HeartbeatAll(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same handshake as TryActivateLocal, but over a WCF NetTcpBinding to options.OptionNx
        /// with the given security mode and optional Windows credential. On success a
        /// ServiceLicenseSession is created and registered, and its id is returned in sessionId. On
        /// any failure sessionId stays empty.
        /// </summary>
        internal static bool TryActivateOverService(byte[] key, byte[] iv, LicenseOptions options, LicenseOptions messageOptions, ref Status.LicenseStatus status, bool silent, bool closeExisting, out string sessionId, SecurityMode securityMode, NetworkCredential credential)
        {
            sessionId = "";

            try
            {
                // ExitHandlerAdded makes sure the exit handler is subscribed only once per process,
                // however many activations run.
                if (!ExitHandlerAdded)
                {
                    ExitHandlerAdded = true;
                    AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);
                }

                RandomNumberGenerator r = RandomNumberGenerator.Create();
                byte[] rnd = new byte[8];
                r.GetBytes(rnd);
                ulong v = BitConverter.ToUInt64(rnd, 0);

                byte[] idn = Encoding.Unicode.GetBytes(BuildLicenseKeyCachedC(true, true, true, true, true, true, true));
                string mid = GetKeyVersionTag();
                if (mid != null && mid.Length > 0 && mid != ResourceDecryptor.DecryptString(620))
                    idn = Encoding.Unicode.GetBytes(mid);

                // Instead of a caller payload, the machine name in UTF-16 is sent.
                byte[] cn = Encoding.Unicode.GetBytes(Environment.MachineName);

                // Layout: [0] function code, [1..8] nonce, [9] idn length, the idn bytes, one byte
                // for the name length, then the name. Example: a 58-byte idn and a 16-byte name
                // give 1+8+2+58+16 = 85 bytes, with the name length at index 68. Both lengths must
                // fit in a byte, or Convert.ToByte throws.
                byte[] inp = new byte[1 + 8 + 2 + idn.Length + cn.Length];
                inp[0] = 0; //Function 0 - Start Session;
                Array.Copy(rnd, 0, inp, 1, 8);
                inp[9] = Convert.ToByte(idn.Length);
                Array.Copy(idn, 0, inp, 10, idn.Length);
                inp[10 + idn.Length] = Convert.ToByte(cn.Length);
                Array.Copy(cn, 0, inp, 11 + idn.Length, cn.Length);

                EndpointAddress endpoint = new EndpointAddress(new Uri(options.OptionNx), new AddressHeader[] { });
                NetTcpBinding binding = new NetTcpBinding(securityMode);
                // The session later gets a second binding built the same way (same security mode,
                // 4500 connections), so both places must stay in step.
                binding.MaxConnections = 4500;

                ChannelFactory<IDataExchangeService> factory =
                     new ChannelFactory<IDataExchangeService>(binding, endpoint);

                // Without a credential, the factory keeps its default Windows client credential.
                if (credential != null)
                    factory.Credentials.Windows.ClientCredential = credential;

                IDataExchangeService client = factory.CreateChannel();

                // Exchange is synchronous, so a timeout or fault throws into the catch as
                // ServerError.
                byte[] res = client.Exchange(inp);

                if (res != null && res.Length > 0 && res[0] == 1)
                {
                    //Access denied - local license not found or not enough license
                    status = Status.LicenseStatus.AccessDenied;

                    if (!silent)
                        ShowLicenseWarningAndExit(messageOptions);
                    return false;
                }
                else
                    if (res == null || res.Length == 0)
                {
                    //Server error - Can not get license
                    status = Status.LicenseStatus.ServerError;

                    if (!silent)
                        ShowLicenseNoticeAndExit(messageOptions);
                    return false;
                }

                byte[] dec = res;

                // No key or iv is used on this path. The raw reply must pass VerifyServiceResponse
                // and then has the same length-prefixed layout as in TryActivateLocal.
                if (LicenseOptions.VerifyServiceResponse(dec))
                {
                    MemoryStream mss = new MemoryStream(dec);
                    BinaryReader br = new BinaryReader(mss);
                    mss.Position = 0;
                    byte[] chs = br.ReadBytes(br.ReadInt32());
                    byte[] inp1 = br.ReadBytes((int)(mss.Length - 4 - chs.Length));
                    br.Close();

                    if (inp1.Length > 0 && inp1[0] == 0)
                    {
                        if (BytesMatchAt(rnd, inp1, 0, 1, 8))
                        {
                            //data issued by server
                            //user id
                            byte[] u = new byte[16];
                            Array.Copy(inp1, 1 + 8, u, 0, 16);
                            Guid user = new Guid(u);
                            int tu = BitConverter.ToInt32(inp1, 1 + 8 + 16);
                            int pingtime = BitConverter.ToInt32(inp1, 1 + 8 + 16 + 4);

                            // With closeExisting, earlier sessions are closed before the new one
                            // is created and registered.
                            if (closeExisting)
                                ServiceLicenseSession.CloseAllSessions();

                            // The client and factory are handed to the session, which keeps them
                            // after this call returns.
                            ServiceLicenseSession ses = new ServiceLicenseSession(v, idn, user, tu, options.OptionNx, pingtime, messageOptions, client, factory);

                            ses.serviceAddress = options.OptionNx;
                            ses.binding = new NetTcpBinding(securityMode);
                            ses.binding.MaxConnections = 4500;
                            ses.credential = credential;
                            // Registration comes before the timer starts, so the session can be
                            // found by its id when its first Heartbeat runs.
                            ServiceLicenseSession.RegisterSession(ses.sessionId, ses);
                            ses.timer = new Timer(new TimerCallback(ses.Heartbeat), null, pingtime * 1000, pingtime * 1000);

                            //worked - ok
                            sessionId = ses.sessionId;
                            return true;
                        }
                        else
                        {
                            // bad data
                            status = Status.LicenseStatus.ServerError;

                            if (!silent)
                                ShowLicenseNoticeAndExit(messageOptions);
                            return false;
                        }
                    }
                    else
                    {
                        status = Status.LicenseStatus.AccessDenied;

                        if (!silent)
                            ShowLicenseWarningAndExit(messageOptions);
                        return false;
                    }
                }
                else
                {
                    //Server error - Can not get license
                    status = Status.LicenseStatus.ServerError;

                    if (!silent)
                        ShowLicenseNoticeAndExit(messageOptions);

                    return false;
                }
            }
            catch (Exception)
            {
                status = Status.LicenseStatus.ServerError;

                if (!silent)
                    ShowLicenseNoticeAndExit(messageOptions);
                return false;
            }
        }

        /// <summary>
        /// Background worker entry. It forces a reload, so LoadLicense rebuilds and saves the
        /// record and does not start the expiry checker.
        /// </summary>
        static void OnBackgroundWork(object sender, DoWorkEventArgs e)
        {
            LoadLicense(true);
        }

        /// <summary>
        /// Sets FirstText, SecondText, ThirdText and CachedMachineId from a stored or rebuilt
        /// record. Without fg it runs once per process, guarded by LicenseLoaded. With fg it always
        /// runs and always rebuilds, because only the non-forced path may reuse a stored record. A
        /// stored record is reused only if its SecondText yields three parts and its ThirdText
        /// decodes.
        /// </summary>
        internal static void LoadLicense(bool fg)
        {
            if (!LicenseLoaded || fg)
            {
                LicenseLoaded = true;

                string sr = "";
                bool tkFound = false;
                LicenseRecord tk = null;

                try
                {
                    
                    // The three loaders are chained through tk: registry first, then files beside
                    // the assembly and in hidden folders, then CommonApplicationData. The record
                    // with the largest LongValue wins, and on ties the earlier one stays.
                    sr = FormatLicenseKey(false);
                    LoadFromCurrentUserRegistry(ref tk, null, sr);
                    LoadFromInstallAndDrives(ref tk, typeof(HardwareLicenseProvider), sr);
                    LoadFromCommonAppData(ref tk, null, sr);

                    if (!fg && tk != null && tk.SecondText != null && tk.SecondText.Length > 0)
                    {
                        // RemoveEmptyEntries drops blank parts. Fewer than three parts makes bd[1]
                        // or bd[2] throw, and the catch leaves tkFound false so the record is
                        // rebuilt. Parts beyond the third are ignored.
                        string[] bd = tk.SecondText.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                        FirstText = bd[0].Trim();
                        SecondText = bd[1].Trim();
                        ThirdText = bd[2].Trim();
                        // ThirdText holds the machine id as Base64 of UTF-16 bytes, the reverse of
                        // how it is written below.
                        CachedMachineId = Encoding.Unicode.GetString(Convert.FromBase64String(tk.ThirdText));
                        tkFound = true;
                    }
                }
                catch
                {
                }

                // When GetLicenseCheckValue returns exactly this value, any stored record is
                // ignored and rebuilt.
                if (GetLicenseCheckValue() == 1718264361)
                    tkFound = false;

                if (!tkFound)
                {
                    FirstText = BuildLicenseKeyFull(true, true, true, true, true, true, false);
                    SecondText = BuildLicenseKeyCachedB(true, true, true, true, true, true, false);
                    ThirdText = BuildLicenseKeyCachedC(true, true, true, true, true, true, false);

                    // Fallback order for the machine id: CachedHardwareId, then CachedProductId,
                    // then CachedSerialNumber. If all are empty, CachedMachineId keeps its earlier
                    // value.
                    if (CachedHardwareId != null && CachedHardwareId.Length > 0)
                        CachedMachineId = CachedHardwareId;
                    else
                        if (CachedProductId != null && CachedProductId.Length > 0)
                        CachedMachineId = CachedProductId;
                    else
                        if (CachedSerialNumber != null && CachedSerialNumber.Length > 0)
                        CachedMachineId = CachedSerialNumber;


                    if (tk == null)
                        tk = new LicenseRecord();

                    // The three parts are joined with resource string 72. The load path splits on
                    // a backslash, so the two must agree for this record to be reused next time. A
                    // loaded tk is updated in place, so its other fields keep their stored values.
                    tk.SecondText = FirstText + ResourceDecryptor.DecryptString(72) + SecondText + ResourceDecryptor.DecryptString(72) + ThirdText;
                    tk.ThirdText = Convert.ToBase64String(Encoding.Unicode.GetBytes(CachedMachineId));
                    // bReg is false, so the MachineKey registry copy is not written from here.
                    SaveLicense(ref tk, typeof(HardwareLicenseProvider), false, sr);
                }

                bool u = false;
                try
                {
                    // Monitor.Enter with a ref flag makes the matching Exit run only if the lock
                    // was really taken. ExpiryCheckerStarted under StateLock makes the 500 ms
                    // checker start at most once.
                    System.Threading.Monitor.Enter(StateLock, ref u);

                    // The expiry checker starts only after a non-forced load that reused a stored
                    // record. A rebuilt or forced load leaves it off.
                    if (!fg)
                    {
                        if (tkFound)
                        {
                            if (!ExpiryCheckerStarted)
                            {
                                ExpiryCheckerStarted = true;

                                //start token checking
                                ExpiryChecker.checkTimer = new Timer(ExpiryChecker.OnTimerTick, null, 500, 500);

                                // UnsubscribeRefreshEvent is hooked to CheckCompleted once,
                                // together with the checker.
                                Runtime2.LicenseHost.CheckCompleted += UnsubscribeRefreshEvent;
                            }
                        }
                    }
                }
                finally
                {
                    if (u)
                        System.Threading.Monitor.Exit(StateLock);
                }
            }
        }

        /// <summary>
        /// Removes itself from CheckCompleted on the first tick. FirstCheckDone keeps this to a
        /// single attempt.
        /// </summary>
        static void UnsubscribeRefreshEvent()
        {
            if (!FirstCheckDone)
            {
                FirstCheckDone = true;
                
                try
                {
                    Runtime2.LicenseHost.CheckCompleted -= UnsubscribeRefreshEvent;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Counts mismatched 4-character groups between the product code and a built key. Both are
        /// read as six groups at offsets 0, 5, 10, 15, 20 and 25 of a 29-character string. The ref
        /// flags are reset, then set from the first key only, whatever the Option flags.
        /// defaultProductCode needs at least 29 characters, or Substring throws, and nothing here
        /// catches it.
        /// </summary>
        internal static bool ValidateKeySegments(int tolerance, LicenseOptions options, ref bool segment2Match, ref bool segment3Match, ref bool segment4Match, ref bool segment5Match, ref bool segment1Match, ref bool segment6Match)
        {
            segment2Match = false;
            segment3Match = false;
            segment4Match = false;
            segment5Match = false;
            segment1Match = false;
            segment6Match = false;

            // Only a 29-character key is compared. Any other length returns false with every flag
            // false.
            string s = BuildLicenseKeyCachedC(options.OptionOb, options.OptionOc, options.OptionOj, options.OptionOa, options.OptionOd, options.OptionOe, true);
            if (s.Length == 29)
            {
                int cc = 0;
                // Group map: OptionOd is group 1, OptionOb group 2, OptionOc group 3, OptionOj
                // group 4, OptionOa group 5 and OptionOe group 6. A disabled group never adds a
                // mismatch but still sets its flag.
                if (options.OptionOd && options.defaultProductCode.Substring(0, 4) != s.Substring(0, 4)) cc++;
                if (options.defaultProductCode.Substring(0, 4) == s.Substring(0, 4)) segment1Match = true;
                if (options.OptionOb && options.defaultProductCode.Substring(5, 4) != s.Substring(5, 4)) cc++;
                if (options.defaultProductCode.Substring(5, 4) == s.Substring(5, 4)) segment2Match = true;
                // A mismatch in group 3 is excused when HasMacAddress accepts the expected value,
                // and one in group 5 when IsBlocked does. These exemptions apply on this first
                // pass only.
                if (options.OptionOc && options.defaultProductCode.Substring(10, 4) != s.Substring(10, 4) && !HasMacAddress(options.defaultProductCode.Substring(10, 4))) cc++;
                if (options.defaultProductCode.Substring(10, 4) == s.Substring(10, 4)) segment3Match = true;
                else if (HasMacAddress(options.defaultProductCode.Substring(10, 4))) segment3Match = true;
                if (options.OptionOj && options.defaultProductCode.Substring(15, 4) != s.Substring(15, 4)) cc++;
                if (options.defaultProductCode.Substring(15, 4) == s.Substring(15, 4)) segment4Match = true;
                if (options.OptionOa && options.defaultProductCode.Substring(20, 4) != s.Substring(20, 4) && !IsBlocked(options.defaultProductCode.Substring(20, 4))) cc++;
                if (options.defaultProductCode.Substring(20, 4) == s.Substring(20, 4)) segment5Match = true;
                else if (IsBlocked(options.defaultProductCode.Substring(20, 4))) segment5Match = true;
                if (options.OptionOe && options.defaultProductCode.Substring(25, 4) != s.Substring(25, 4)) cc++;
                if (options.defaultProductCode.Substring(25, 4) == s.Substring(25, 4)) segment6Match = true;

                // OptionOu decides whether to try the next key source. Each fallback recounts from
                // zero only if its key has 29 characters, otherwise the previous count stands.
                // Example: with OptionOu 1, two mismatches here give 1-2 < 0, so CachedB is tried;
                // one mismatch there gives 0, so Full is skipped.
                if (options.OptionOu - cc < 0)
                {
                    s = BuildLicenseKeyCachedB(options.OptionOb, options.OptionOc, options.OptionOj, options.OptionOa, options.OptionOd, options.OptionOe, true);
                    if (s.Length == 29)
                    {
                        cc = 0;
                        if (options.OptionOd && options.defaultProductCode.Substring(0, 4) != s.Substring(0, 4)) cc++;
                        if (options.OptionOb && options.defaultProductCode.Substring(5, 4) != s.Substring(5, 4)) cc++;
                        if (options.OptionOc && options.defaultProductCode.Substring(10, 4) != s.Substring(10, 4)) cc++;
                        if (options.OptionOj && options.defaultProductCode.Substring(15, 4) != s.Substring(15, 4)) cc++;
                        if (options.OptionOa && options.defaultProductCode.Substring(20, 4) != s.Substring(20, 4)) cc++;
                        if (options.OptionOe && options.defaultProductCode.Substring(25, 4) != s.Substring(25, 4)) cc++;
                    }

                    if (options.OptionOu - cc < 0)
                    {
                        s = BuildLicenseKeyFull(options.OptionOb, options.OptionOc, options.OptionOj, options.OptionOa, options.OptionOd, options.OptionOe, true);
                        if (s.Length == 29)
                        {
                            cc = 0;
                            if (options.OptionOd && options.defaultProductCode.Substring(0, 4) != s.Substring(0, 4)) cc++;
                            if (options.OptionOb && options.defaultProductCode.Substring(5, 4) != s.Substring(5, 4)) cc++;
                            if (options.OptionOc && options.defaultProductCode.Substring(10, 4) != s.Substring(10, 4)) cc++;
                            if (options.OptionOj && options.defaultProductCode.Substring(15, 4) != s.Substring(15, 4)) cc++;
                            if (options.OptionOa && options.defaultProductCode.Substring(20, 4) != s.Substring(20, 4)) cc++;
                            if (options.OptionOe && options.defaultProductCode.Substring(25, 4) != s.Substring(25, 4)) cc++;
                        }

                        if (options.OptionOu - cc < 0)
                        {
                            // Last resort: a version tag equal to the whole product code, and not
                            // equal to resource string 620, clears the count.
                            s = GetKeyVersionTag();
                            if (options.defaultProductCode == s && s != ResourceDecryptor.DecryptString(620))
                                cc = 0;
                        }
                    }
                }

                // tolerance, not OptionOu, decides the result. Continuing the example, tolerance 1
                // with cc 1 gives 0, so true; tolerance 0 would give false.
                if (tolerance - cc >= 0)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// With bReg, the MachineKey value is read before the LicenseName one. The later read
        /// replaces the earlier only with a strictly larger LongValue.
        /// </summary>
        internal static void LoadFromRegistryAll(ref LicenseRecord t, string product, bool bReg)
        {
            if (bReg)
                LoadFromCurrentUserRegistry(ref t, product, MachineKey);

            LoadFromCurrentUserRegistry(ref t, product, LicenseName);
        }

        /// <summary>
        /// Without product, the key under RegistryBase is tried first, then SecondRegistryBase.
        /// Keys are opened read-only. Any failure leaves t unchanged.
        /// </summary>
        internal static void LoadFromCurrentUserRegistry(ref LicenseRecord t, string product, string serial)
        {
            try
            {
                string tname = FieldKeys.RegistryBase;
                string sname = FieldKeys.SecondRegistryBase;

                string PathReg = serial + ResourceDecryptor.DecryptString(72);

                RegistryKey reg;
                reg = Registry.CurrentUser;

                RegistryKey rk = null;

                if (product == null)
                {
                    rk = reg.OpenSubKey(tname + PathReg, false);
                    if (rk == null)
                        rk = reg.OpenSubKey(sname + PathReg, false);
                }
                else
                    rk = reg.OpenSubKey(product + PathReg, false);

                if (rk != null)
                {
                    LicenseRecord _t = new LicenseRecord();
                    // The value named by resource string 624 is deserialized with LicenseKey and
                    // SecondaryKeyBytes. Any exception from reading or deserializing falls into
                    // the empty catch.
                    _t.Deserialize((string)rk.GetValue(ResourceDecryptor.DecryptString(624)), LicenseKey, SecondaryKeyBytes);

                    // The first record found is taken as it is. After that, only a strictly larger
                    // LongValue replaces it, so ties keep the earlier source. The other loaders
                    // follow the same rule.
                    if (t == null)
                        t = _t;

                    if (_t.LongValue > t.LongValue)
                        t = _t;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads a record file from the folder of tt's assembly, then from hidden lettered folders
        /// in the user's Documents folder and on ready drives whose format and type match resource
        /// strings 628 and 632. A non-empty product replaces LicenseName as the file name. Each
        /// source is wrapped, so one failure does not stop the next.
        /// </summary>
        internal static void LoadFromInstallAndDrives(ref LicenseRecord t, Type tt, string product)
        {
            string s_ductname = LicenseName;
            if (product != null && product.Length > 0)
                s_ductname = product;

            try
            {
                // Only a non-empty location that exists as a file is used, and its directory is
                // where the record file is read.
                if (ResourceDecryptor.GetAssemblyLocation(tt.Assembly).ToString().Length > 0 && File.Exists(ResourceDecryptor.GetAssemblyLocation(tt.Assembly).ToString()))
                {
                    LicenseRecord _t = new LicenseRecord();

                    string s = SafeReadFile(Path.GetDirectoryName(ResourceDecryptor.GetAssemblyLocation(tt.Assembly).ToString()), s_ductname);
                    if (s != null && s.Length > 0)
                    {
                        _t.Deserialize(s, LicenseKey, SecondaryKeyBytes);

                        if (t == null)
                            t = _t;

                        if (_t.LongValue > t.LongValue)
                            t = _t;
                    }
                }
            }
            catch
            {
            }


            try
            {
                // som is a start letter from the name's first UTF-8 byte: values above 26 keep
                // only their low 4 bits, then 64 is added. Example: 'L' is 0x4C, and 0x4C & 0xF =
                // 12 gives som = 76; 'A' gives 1 + 64 = 65. An empty name makes [0] throw, which
                // skips every hidden-folder read.
                int som = Encoding.UTF8.GetBytes(s_ductname)[0];
                som &= 0xFF;

                if (som > 26)
                    som &= 0xF;

                som = som + 64;

                LoadFromHiddenFolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal), s_ductname, som, ref t);

                // Each drive is tried on its own, so a drive that throws is skipped and the loop
                // goes on.
                DriveInfo[] di = DriveInfo.GetDrives();
                foreach (DriveInfo d1 in di)
                {
                    try
                    {
                        if (d1.IsReady && d1.DriveFormat == ResourceDecryptor.DecryptString(628) && d1.DriveType.ToString().ToUpper() == ResourceDecryptor.DecryptString(632))
                            LoadFromHiddenFolder(d1.Name, s_ductname, som, ref t);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks up to 26 letters starting one past som, wrapping from Z (0x5A) to A (0x41). For
        /// each letter it looks for a directory named by that letter plus the pattern in resource
        /// string 636. The first letter with a match is the only one used: the loop stops there
        /// even if reading or deserializing fails. Example: som 76 tries M through Z, then A
        /// through L.
        /// </summary>
        private static void LoadFromHiddenFolder(string path, string s_ductname, int som, ref LicenseRecord t)
        {
            try
            {
                byte som2 = (byte)som;
                for (int k = 0; k < 26; k++)
                {
                    som2++;
                    if (som2 > 0x5a)
                        som2 = 0x41;

                    // GetDirectories matches only directly inside path, and when several match,
                    // s1[0] is used.
                    string[] s1 = Directory.GetDirectories(path, Encoding.ASCII.GetString(new byte[] { som2 }) + ResourceDecryptor.DecryptString(636));

                    if (s1 != null && s1.Length > 0)
                    {
                        try
                        {
                            LicenseRecord _t = new LicenseRecord();
                            string _s = SafeReadFile(s1[0], s_ductname);

                            if (_s != null && _s.Length > 0)
                            {
                                _t.Deserialize(_s, LicenseKey, SecondaryKeyBytes);
                                if (t == null)
                                    t = _t;

                                if (_t.LongValue > t.LongValue)
                                    t = _t;
                            }

                            break;
                        }
                        catch
                        {
                            break;
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// LicenseName is read before MachineKey here, which is the reverse of the order in
        /// LoadFromRegistryAll.
        /// </summary>
        internal static void LoadFromFileStorageAll(ref LicenseRecord t, string product, bool bReg)
        {
            LoadFromCommonAppData(ref t, product, LicenseName);
            if (bReg)
                LoadFromCommonAppData(ref t, product, MachineKey);
        }

        /// <summary>
        /// The path is the CommonApplicationData folder, then product or RecordFilePrefix, then
        /// serial, joined with no separator added. The file is read as UTF-16 text and
        /// deserialized, and any failure leaves t unchanged.
        /// </summary>
        internal static void LoadFromCommonAppData(ref LicenseRecord t, string product, string serial)
        {
            try
            {
                string s = FieldKeys.RecordFilePrefix;
                if (product != null)
                    s = product;

                if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + s + serial))
                {

                    LicenseRecord _t = new LicenseRecord();
                    _t.Deserialize(Encoding.Unicode.GetString(ReadAllBytes(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + s + serial)), LicenseKey, SecondaryKeyBytes);

                    if (t == null)
                        t = _t;

                    if (_t.LongValue > t.LongValue)
                        t = _t;
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes one record to each store the loaders read: the MachineKey registry key when bReg
        /// is set, the product or LicenseName key, a file beside tt's assembly, hidden lettered
        /// folders, and a CommonApplicationData file. Each store has its own try, so a failed write
        /// does not stop the rest. Registry copies go under RegistryBase only, never
        /// SecondRegistryBase.
        /// </summary>
        internal static void SaveLicense(ref LicenseRecord t, Type tt, bool bReg, string product)
        {
            string s_ductname = LicenseName;
            if (product != null && product.Length > 0)
                s_ductname = product;

            if (bReg)
            {
                try
                {
                    string tname = FieldKeys.RegistryBase;

                    string PathReg = MachineKey + ResourceDecryptor.DecryptString(72);

                    RegistryKey reg;
                    reg = Registry.CurrentUser;

                    RegistryKey rk = null;


                    // The key is opened read-only to test for it, created when missing, then
                    // reopened writable. SetValue on a read-only handle would throw
                    // UnauthorizedAccessException.
                    rk = reg.OpenSubKey(tname + PathReg, false);

                    if (rk == null)
                    {
                        reg = Registry.CurrentUser;
                        rk = reg.CreateSubKey(tname + PathReg);
                    }

                    reg = Registry.CurrentUser;
                    rk = reg.OpenSubKey(tname + PathReg, true);

                    if (rk != null)
                    {
                        // The same LicenseKey and SecondaryKeyBytes the loaders deserialize with
                        // are used here, under the value named by resource string 624.
                        string l2 = t.Serialize(LicenseKey, SecondaryKeyBytes);


                        rk.SetValue(ResourceDecryptor.DecryptString(624), l2);
                        rk.Close();
                    }
                }
                catch
                {
                }
            }

            // This registry copy is written whatever bReg is, under product or LicenseName.
            try
            {
                string tname = FieldKeys.RegistryBase;

                string PathReg = s_ductname + ResourceDecryptor.DecryptString(72);

                RegistryKey reg;
                reg = Registry.CurrentUser;

                RegistryKey rk = null;

                rk = reg.OpenSubKey(tname + PathReg, false);

                if (rk == null)
                {
                    reg = Registry.CurrentUser;
                    rk = reg.CreateSubKey(tname + PathReg);
                }

                reg = Registry.CurrentUser;
                rk = reg.OpenSubKey(tname + PathReg, true);

                if (rk != null)
                {
                    string l2 = t.Serialize(LicenseKey, SecondaryKeyBytes);


                    rk.SetValue(ResourceDecryptor.DecryptString(624), l2);
                    rk.Close();
                }
            }
            catch
            {
            }

            try
            {
                // The file beside the assembly is written only when the location is a non-empty
                // path to an existing file.
                if (ResourceDecryptor.GetAssemblyLocation(tt.Assembly).ToString().Length > 0 && File.Exists(ResourceDecryptor.GetAssemblyLocation(tt.Assembly).ToString()))
                    SafeWriteFile(Path.GetDirectoryName(ResourceDecryptor.GetAssemblyLocation(tt.Assembly).ToString()), s_ductname, t.Serialize(LicenseKey, SecondaryKeyBytes));
            }
            catch
            {
            }


            try
            {
                // Same start-letter calculation as LoadFromInstallAndDrives, so saves and loads
                // walk the letters in the same order.
                int som = Encoding.UTF8.GetBytes(s_ductname)[0];
                som &= 0xFF;

                if (som > 26)
                    som &= 0xF;

                som = som + 64;

                // Serialized once, and the same string goes to every hidden folder.
                string s = t.Serialize(LicenseKey, SecondaryKeyBytes);
                SaveToHiddenFolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal), s_ductname, s, som);

                DriveInfo[] di = DriveInfo.GetDrives();
                foreach (DriveInfo d1 in di)
                {
                    try
                    {
                        if (d1.IsReady && d1.DriveFormat == ResourceDecryptor.DecryptString(628) && d1.DriveType.ToString().ToUpper() == ResourceDecryptor.DecryptString(632))
                            SaveToHiddenFolder(d1.Name, s_ductname, s, som);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            try
            {
                // FileMode.Create truncates any older file. The prefix is always RecordFilePrefix,
                // whatever product name a loader may have used.
                FileStream str = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + FieldKeys.RecordFilePrefix + s_ductname, FileMode.Create, FileAccess.ReadWrite);
                // Written as UTF-16, the encoding LoadFromCommonAppData decodes with.
                byte[] b = Encoding.Unicode.GetBytes(t.Serialize(LicenseKey, SecondaryKeyBytes));
                str.Write(b, 0, b.Length);
                str.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same letter walk as LoadFromHiddenFolder but never creates a folder: it writes
        /// only into an existing match. Unlike the loader, a failed write moves on to the next
        /// letter, and the first successful write ends the loop.
        /// </summary>
        private static void SaveToHiddenFolder(string path, string s_ductname, string s, int som)
        {
            try
            {
                byte som2 = (byte)som;
                for (int k = 0; k < 26; k++)
                {
                    som2++;
                    if (som2 > 0x5a)
                        som2 = 0x41;

                    string[] s1 = Directory.GetDirectories(path, Encoding.ASCII.GetString(new byte[] { som2 }) + ResourceDecryptor.DecryptString(636));

                    if (s1 != null && s1.Length > 0)
                    {
                        try
                        {
                            SafeWriteFile(s1[0], s_ductname, s);
                            break;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {

            }
        }
    }
}
