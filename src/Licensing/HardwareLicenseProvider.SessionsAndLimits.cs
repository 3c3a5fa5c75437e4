/*
 * Checks a hardware-bound license while the program runs, using timers that fire the tick methods
 * in this file. A SOAP client (ExpiryWatcher) and a WCF session (ServiceLicenseSession) send the
 * server a request built from a license id, a fresh 8-byte nonce, the machine Guid and a license
 * payload. They accept a reply only if it echoes that nonce, and they give up after
 * lifetimeSeconds without such a reply. HostLicense, ServiceLicense and TimerLicense enforce an
 * expiry date, a count of days and a count of starts, saving their LicenseRecord under
 * HardwareLicenseProvider.SyncLock. When a limit is reached, possibly gated by a SessionStats
 * threshold, a checker records a status through Runtime2.LicenseHost, may show a message, and with
 * OptionPn disables the main window, arms ReminderTimer and terminates the process.
 * RsaSignatureVerifier loads an RSA key from XML or RSAParameters and raises raw data to the
 * public exponent.
 */
namespace Licensing
{
    internal partial class HardwareLicenseProvider: global::System.ComponentModel.LicenseProvider
    {
        internal partial class ActivationClient: global::System.Web.Services.Protocols.SoapHttpClientProtocol
        {
            /// <summary>
            /// Subscribers live in activateHandler. Both accessors use a compare-and-swap loop
            /// instead of a lock, so threads that subscribe or unsubscribe at the same time neither
            /// drop nor duplicate a handler.
            /// </summary>
            public event ActivateCompletedHandler ActivateCompleted
            {
                add
                {
                    // Takes a snapshot of the current list. The loop below retries with a fresh
                    // snapshot whenever another thread changed the field first.
                    ActivateCompletedHandler current = this.activateHandler;
                    ActivateCompletedHandler previous;
                    do
                    {
                        previous = current;
                        // Delegate.Combine builds a new delegate and leaves previous untouched, so
                        // previous is still valid for the comparison below.
                        ActivateCompletedHandler combined = (ActivateCompletedHandler)global::System.Delegate.Combine(previous, value);
                        // CompareExchange writes combined only if the field still holds previous,
                        // and it returns whatever it found. A different value means another thread
                        // won the race, so the loop repeats with that value.
                        current = global::System.Threading.Interlocked.CompareExchange(ref this.activateHandler, combined, previous);
                    }
                    while (current != previous);
                }
                remove
                {
                    ActivateCompletedHandler current = this.activateHandler;
                    ActivateCompletedHandler previous;
                    do
                    {
                        previous = current;
                        // Delegate.Remove returns previous unchanged when value is not subscribed.
                        // The exchange then writes the same reference and the loop ends after one
                        // pass.
                        ActivateCompletedHandler reduced = (ActivateCompletedHandler)global::System.Delegate.Remove(previous, value);
                        current = global::System.Threading.Interlocked.CompareExchange(ref this.activateHandler, reduced, previous);
                    }
                    while (current != previous);
                }
            }
            /// <summary>
            /// Synchronous call to the service's Activate operation in wrapped, literal document
            /// style. The license bytes travel as a base64Binary element, and the reply comes back
            /// the same way. Transport or SOAP errors surface as exceptions from Invoke;
            /// VerifyHeartbeat swallows them.
            /// </summary>
            [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/Activate", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
            [return: global::System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
            public byte[] Activate([global::System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] license)
            {
                // Invoke blocks until the reply arrives. The method name comes from
                // DecryptString(1396), the same call used by BeginActivate and ActivateAsync, so
                // all three variants reach one operation.
                object[] results = this.Invoke(Decryption.ResourceDecryptor.DecryptString(1396), new object[] {
                            license});
                // results[0] holds the operation's return value, cast straight to byte[].
                return ((byte[])(results[0]));
            }
            
            /// <remarks/>
            public global::System.IAsyncResult BeginActivate(byte[] license, global::System.AsyncCallback callback, object asyncState)
            {
                // Starts the same request without blocking. The IAsyncResult must be passed to
                // EndActivate to obtain the reply or the error.
                return this.BeginInvoke(Decryption.ResourceDecryptor.DecryptString(1396), new object[] {
                            license}, callback, asyncState);
            }
            
            /// <remarks/>
            public byte[] EndActivate(global::System.IAsyncResult asyncResult)
            {
                // EndInvoke waits if the call is still running and rethrows any exception the
                // request raised.
                object[] results = this.EndInvoke(asyncResult);
                return ((byte[])(results[0]));
            }
            
            /// <remarks/>
            public void ActivateAsync(byte[] license)
            {
                // Uses a null user state. CancelActivateAsync must be given the same state to
                // cancel this call.
                this.ActivateAsync(license, null);
            }
            
            /// <remarks/>
            public void ActivateAsync(byte[] license, object userState)
            {
                // The completion callback is created on first use and then reused. It routes every
                // finished call to OnActivateOperationCompleted.
                if ((this.activateCompletedCallback == null))
                {
                    this.activateCompletedCallback = new global::System.Threading.SendOrPostCallback(this.OnActivateOperationCompleted);
                }
                // InvokeAsync returns at once; the result arrives later through
                // activateCompletedCallback.
                this.InvokeAsync(Decryption.ResourceDecryptor.DecryptString(1396), new object[] {
                            license}, this.activateCompletedCallback, userState);
            }
            
            /// <summary>
            /// Converts the generic completion data into ActivateCompletedEventArgs. With no
            /// subscribers the completion is dropped, including any error it carries.
            /// </summary>
            private void OnActivateOperationCompleted(object arg)
            {
                if ((this.activateHandler != null))
                {
                    global::System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((global::System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                    // Passes results, error, cancel flag and user state along unchanged. A handler
                    // gets the reply through GetResult, which rethrows a stored error.
                    this.activateHandler(this, new ActivateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
                }
            }
            
            /// <remarks/>
            public void CancelActivateAsync(object userState)
            {
                // Cancels the pending call registered under userState. Its completion then reports
                // Cancelled instead of a result.
                this.CancelAsync(userState);
            }
        }
        
        /// <remarks/>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        [global::System.ComponentModel.DesignerCategoryAttribute("code")]
        internal class ActivateCompletedEventArgs : global::System.ComponentModel.AsyncCompletedEventArgs
        {
            
            /// <summary>
            /// Raw results of the SOAP call. Only element 0 is read, and only through GetResult.
            /// </summary>
            private object[] results;
            
            /// <summary>
            /// Error, cancel flag and user state go to AsyncCompletedEventArgs, which provides
            /// Error, Cancelled and RaiseExceptionIfNecessary.
            /// </summary>
            internal ActivateCompletedEventArgs(object[] results, global::System.Exception exception, bool cancelled, object userState) : 
                    base(exception, cancelled, userState)
            {
                this.results = results;
            }
            
            /// <remarks/>
			[global::System.Runtime.CompilerServices.SpecialName]
			public byte[] GetResult()
            {
                // Throws when the call failed or was cancelled, so results are only read after a
                // successful call.
                this.RaiseExceptionIfNecessary();
                // The reply bytes, as returned in the first result slot.
                return ((byte[])(this.results[0]));
            }
        }
        
        /// <summary>
        /// Runs the lock check at most once per process. After FirstCheckDone first reports true,
        /// `expired` stays true and the timer is disposed, so LoadLicense(true) is never repeated
        /// by a later or overlapping tick.
        /// </summary>
        private class ExpiryChecker
        {
            /// <summary>Timer para control de la verificación</summary>
            internal static global::System.Threading.Timer checkTimer;
            /// <summary>Determina si ya se hizo la verificación</summary>
            private static bool expired;
            /// <summary>Bloqueo para evitar acceso simultáneo</summary>
            private static object syncRoot;
            
            /// <summary>Validación de activación</summary>
            internal static void OnTimerTick(object state)
            {
                // Enter with a ref flag records whether the lock was really acquired, so the
                // finally block releases it only in that case, even if Enter itself is
                // interrupted.
                bool lockTaken = false;
                try
                {
                    // Timer callbacks run on pool threads and can overlap; a second tick waits
                    // here until the first has finished.
                    global::System.Threading.Monitor.Enter(syncRoot, ref lockTaken);

                    if (!expired)
                    {
                        // Until FirstCheckDone reports true, the tick does nothing and the timer
                        // keeps firing at its period.
                        if (HardwareLicenseProvider.FirstCheckDone)
                        {
                            // Set before LoadLicense is called, so the flag is already in place
                            // whatever that call does or however long it takes.
                            expired = true;
                            HardwareLicenseProvider.LoadLicense(true);
                            // A tick already queued before disposal may still run, but it finds
                            // expired true and returns.
                            DisposeTimer();
                        }
                    }
                }
                finally
                {
                    if (lockTaken) global::System.Threading.Monitor.Exit(syncRoot);
                }
            }
            
            /// <summary>Terminación de la clase</summary>
            public static void DisposeTimer()
            {
                // The null check plus the reset to null let DisposeTimer be called repeatedly,
                // from here or from outside, without touching a disposed timer twice.
                if (checkTimer != null) checkTimer.Dispose();
                checkTimer = null;
            }
            /// <summary>
            /// Runs before the first tick uses the class. syncRoot must exist before Monitor.Enter,
            /// which rejects a null lock object.
            /// </summary>
            static ExpiryChecker()
            {
                expired = false;
                syncRoot = new object();
            }
        }
        
        /// <summary>Clase para verificar contra el servidor</summary>
        internal class ExpiryWatcher
        {
            /// <summary>Clase global</summary>
            internal static HardwareLicenseProvider.ExpiryWatcher Instance;
            /// <summary>Timer para control del ClientCheck</summary>
            internal global::System.Threading.Timer timer;
            /// <summary>Versión del sistema que llama</summary>
            private ulong licenseId;
            /// <summary>Licencia con el fin para la validación</summary>
            private byte[] payload;
            /// <summary>Máximo tiempo permitido para mantenerse corriendo la aplicación sin comunicarse con servidor</summary>
            private int lifetimeSeconds;
            /// <summary>Dirección del servidor</summary>
            private string serverUrl;
            /// <summary>Última vez que se hizo comunicación exitosa al servidor</summary>
            private global::System.DateTime lastCheck;
            /// <summary>ID único de la máquina, durante el uso de la aplicación</summary>
            private global::System.Guid machineId;
            /// <summary>Periodo para comprobación del servicio</summary>
            private int pingPeriod;
            /// <summary>Propiedad para almacenar datos de mensajes de error</summary>
            private HardwareLicenseProvider.LicenseOptions config;
            
            /// <summary>Mostrar mensajes de error al usuario</summary>
            internal static void HandleExpiration(HardwareLicenseProvider.LicenseOptions _prop)
            {
                // OptionPz decides whether a message is shown and OptionPn whether the process
                // ends. With both, the restart timer is armed, the window disabled, the message
                // shown and the process terminated. With only Pz just the message appears. With
                // only Pn the process ends silently. With neither nothing happens here.
                if (_prop.OptionPz)
                    {
                        // errorMessage is shown as it is; unlike the other checkers, no
                        // placeholders are replaced.
                        string message = _prop.errorMessage;

                        if (_prop.OptionPn)
                        {
                            // The restart timer is armed before the message is shown, so its
                            // countdown to termination runs from before ShowMessage. It first
                            // fires after RestartDelay ms and repeats every 30000 ms until
                            // OnRestartTick disposes it.
                            if (HardwareLicenseProvider.IsValid) HardwareLicenseProvider.ReminderTimer.restartTimer = new global::System.Threading.Timer(new HardwareLicenseProvider.ReminderTimer().OnRestartTick, null, HardwareLicenseProvider.RestartDelay, 30000);
                            // EnableWindow with false blocks input to the main window while the
                            // message is up. Any exception, for example when the process has no
                            // main window, is ignored.
                            try { HardwareLicenseProvider.EnableWindow(global::System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false); }
                            catch { }
                        }

                        // If ShowMessage has not returned by the time RestartDelay elapses and the
                        // restart timer was armed, OnRestartTick ends the process anyway.
                        HardwareLicenseProvider.ShowMessage(message);
                    }

                // Reached after ShowMessage returns, or straight away when no message is
                // configured.
                if (_prop.OptionPn)
                {
                    // Exit code 1; a failure to terminate is ignored and the method simply
                    // returns.
                    try { HardwareLicenseProvider.TerminateProcess(HardwareLicenseProvider.GetCurrentProcess(), 1); }
                    catch { }
                }
            }
            
            /// <summary>Constructor por defecto</summary>
            public ExpiryWatcher(ulong _version, byte[] _lic, global::System.Guid _guid, int _seg, string _IP, int _serPeriod, HardwareLicenseProvider.LicenseOptions _prop)
            {
                // The watcher keeps its own copies of the request fields; the request in
                // VerifyHeartbeat is rebuilt from them on every tick.
                licenseId = _version;
                payload = _lic;
                machineId = _guid;
                lifetimeSeconds = _seg;
                serverUrl = _IP;
                pingPeriod = _serPeriod;
                config = _prop;
                // The grace window starts at construction. Ticks within the first lifetimeSeconds
                // seconds never expire, even if no server reply ever succeeds.
                lastCheck = global::System.DateTime.Now;
            }
            
            /// <summary>Terminación de la clase</summary>
            public void StopTimer()
            {
                // A null timer means it was never started or is already stopped; only the static
                // Instance is cleared then.
                if (timer != null)
                {
                    try
                    {
                        // Change(-1, -1) (infinite due time and period) stops further callbacks
                        // before Dispose. Any exception from a timer already disposed elsewhere is
                        // ignored.
                        timer.Change(-1, -1);
                        timer.Dispose();
                        timer = null;
                    }
                    catch { }
                }
                // Instance is cleared even when there was no timer, so this watcher is no longer
                // reachable through the static field.
                Instance = null;
            }
            
            /// <summary>Evento de ejecución</summary>
            internal void VerifyHeartbeat(object state)
            {
                // The deadline test runs before the server is contacted, so a reply in this tick
                // cannot rescue an expired window. Example: lastCheck 10:00:00 and lifetimeSeconds
                // 600; a tick at 10:10:01 gives 601 > 600 and expires, while one at exactly
                // 10:10:00 gives 600 and goes on to ping.
                if ((global::System.DateTime.Now - lastCheck).TotalSeconds > lifetimeSeconds)
                {
                    // The status goes to CurrentStatus when HeldInMemory is set. Otherwise it is
                    // written through RecordStatusOnHdd or RecordStatusInExternalAssembly according
                    // to GetStorageLocation(). A location that is neither HDD nor ExternalAssembly
                    // writes nothing.
                    if (Runtime2.LicenseHost.Current().HeldInMemory) Runtime2.LicenseHost.Current().CurrentStatus = Status.LicenseStatus.melreRiaClientCheck;
                        else
                        {
                            // The storage location is a single value, so at most one of these two
                            // writes happens.
                            if (Runtime2.LicenseHost.Current().GetStorageLocation() == Storage.StorageLocation.HDD) Runtime2.LicenseHost.Current().RecordStatusOnHdd(Status.LicenseStatus.melreRiaClientCheck);
                            if (Runtime2.LicenseHost.Current().GetStorageLocation() == Storage.StorageLocation.ExternalAssembly) Runtime2.LicenseHost.Current().RecordStatusInExternalAssembly(Status.LicenseStatus.melreRiaClientCheck);
                        }
                    // The timer is stopped first, so no further tick can repeat the expiry path
                    // while the license is dropped and the message shown.
                    StopTimer();
                    Runtime2.LicenseHost.LoseLicense();
                    // May terminate the process, depending on OptionPn in config.
                    HandleExpiration(config);
                    // Skips the ping; nothing else is done on an expired tick.
                    return;
                }

                // Every failure in this block (network, SOAP fault, bad padding in decryption,
                // null payload) is swallowed and only leaves lastCheck unchanged, so repeated
                // failures end in expiry once lifetimeSeconds have passed.
                try
                {
                    // Eight bytes in the platform's byte order.
                    byte[] versionBytes = global::System.BitConverter.GetBytes(licenseId);
                    // A new random nonce on every tick. The reply must echo it, so a reply
                    // captured from an earlier tick does not match.
                    byte[] nonce = new byte[8];
                    using (global::System.Security.Cryptography.RandomNumberGenerator rng = global::System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(nonce);

                    // Layout: byte 0 request type, bytes 1-8 license id, 9-16 nonce, 17-32 machine
                    // Guid, then the payload from byte 33. Example: a 100-byte payload gives a
                    // 133-byte request.
                    byte[] request = new byte[33 + payload.Length];
                    // This client always sends type 1; ServiceLicenseSession sends 2 when its
                    // state argument is true.
                    request[0] = 1;
                    global::System.Array.Copy(versionBytes, 0, request, 1, 8);
                    global::System.Array.Copy(nonce, 0, request, 9, 8);
                    global::System.Array.Copy(machineId.ToByteArray(), 0, request, 17, 16);
                    global::System.Array.Copy(payload, 0, request, 33, payload.Length);

                    // A new client is built from serverUrl on every tick, so nothing carries over
                    // between pings.
                    HardwareLicenseProvider.ActivationClient client = new ActivationClient(serverUrl);
                    // Blocks the timer thread until the reply arrives or the call fails.
                    byte[] response = client.Activate(request);

                    // A null reply or one shorter than 8 bytes is ignored, leaving lastCheck
                    // unchanged.
                    if (response != null && response.Length >= 8)
                    {
                        byte[] decrypted = new byte[0];
                        // Rijndael in CBC mode with LicenseKey as key and SecondaryKeyBytes as IV,
                        // using the library's default PKCS7 padding.
                        global::System.Security.Cryptography.SymmetricAlgorithm _CryptoA = new global::System.Security.Cryptography.RijndaelManaged();
                        _CryptoA.Mode = global::System.Security.Cryptography.CipherMode.CBC;
                        global::System.Security.Cryptography.ICryptoTransform _Cryptor = _CryptoA.CreateDecryptor(HardwareLicenseProvider.LicenseKey, HardwareLicenseProvider.SecondaryKeyBytes);
                        global::System.IO.MemoryStream _cryptMS = new global::System.IO.MemoryStream();
                        global::System.Security.Cryptography.CryptoStream _cryptStream = new global::System.Security.Cryptography.CryptoStream(_cryptMS, _Cryptor, global::System.Security.Cryptography.CryptoStreamMode.Write);
                        _cryptStream.Write(response, 0, response.Length);
                        // FlushFinalBlock processes the last block and strips the padding. A reply
                        // with invalid padding throws here and the tick counts as failed.
                        _cryptStream.FlushFinalBlock();
                        // ToArray copies the whole plaintext.
                        decrypted = _cryptMS.ToArray();
                        _cryptMS.Close();
                        // The plaintext then counts only if it is exactly 8 bytes and BytesMatchAt
                        // finds it equal to the nonce over 8 bytes from offset 0. Only then does
                        // lastCheck move to now.
                        _cryptStream.Close();

                        //Validar datos
                        if (decrypted != null && decrypted.Length == 8 && HardwareLicenseProvider.BytesMatchAt(decrypted, nonce, 0, 0, 8)) lastCheck = global::System.DateTime.Now;
                    }
                }
                catch { }
            }
            static ExpiryWatcher()
            {
            }
        }
        
        /// <summary>Clase para verificar contra el servidor con Net Tcp</summary>
        internal class ServiceLicenseSession
        {
            /// <summary>Listado de Timers según identificador de la dll donde se instancio previamente </summary>
            private static global::System.Collections.Generic.Dictionary<string, HardwareLicenseProvider.ServiceLicenseSession> sessions;
            /// <summary>Timer para control del ClientCheck</summary>
            internal global::System.Threading.Timer timer;
            /// <summary>Versión del sistema que llama</summary>
            private ulong licenseId;
            /// <summary>Licencia con el fin para la validación</summary>
            private byte[] payload;
            /// <summary>Máximo tiempo permitido para mantenerse corriendo la aplicación sin comunicarse con servidor</summary>
            private int lifetimeSeconds;
            /// <summary>Titulo/Nombre del servidor/Codificación</summary>
            private string endpoint;
            /// <summary>Última vez que se hizo comunicación exitosa al servidor</summary>
            private global::System.DateTime lastCheck;
            /// <summary>ID único de la máquina, durante el uso de la aplicación</summary>
            private global::System.Guid machineId;
            /// <summary>Periodo para comprobación del servicio</summary>
            private int pingPeriod;
            /// <summary>Interfaz para comunicación WCF</summary>	
            private IDataExchangeService channel;
            /// <summary>Propiedad para almacenar datos de mensajes de error</summary>
            private HardwareLicenseProvider.LicenseOptions config;
            /// <summary>Canal para comunicación WCF</summary>	
            private global::System.ServiceModel.ChannelFactory<IDataExchangeService> channelFactory;
            /// <summary>NetTcpBinding asignado previamente para WCF</summary>
            internal global::System.ServiceModel.NetTcpBinding binding;
            /// <summary>Credencial en caso de error de autentificación Windows con Wcf</summary>
            internal global::System.Net.NetworkCredential credential;
            /// <summary>Dirección del servicio</summary>
            internal string serviceAddress;
            /// <summary>Determina si esta creando un canal WCF</summary>
            private bool isConnecting;
            /// <summary>Mostrar mensajes de error al usuario. Wrapper</summary>
            private static void NotifyExpired(HardwareLicenseProvider.LicenseOptions _prop) => HardwareLicenseProvider.ExpiryWatcher.HandleExpiration(_prop);
            /// <summary>Terminación de la clase</summary>
            internal static void CloseAllSessions()
            {
                // Stops every session's timer but leaves channels open and entries in the
                // dictionary, unlike CloseAllAndClear.
                lock(sessions) { foreach (global::System.Collections.Generic.KeyValuePair<string, HardwareLicenseProvider.ServiceLicenseSession> kv in sessions) kv.Value.StopTimer(); }
            }
            /// <summary>Terminación de la clase según licencia</summary>
            internal static void CloseSession(string _CodeR)
            {
                // An unknown key is ignored; the entry and its channel stay in place.
                lock (sessions) { if (sessions.ContainsKey(_CodeR)) sessions[_CodeR].StopTimer(); }
            }
            /// <summary>Cantidad total de Timers instanciados</summary>
            internal static int GetSessionCount() => sessions.Count;
            /// <summary>Terminacion de Timers para este equipo</summary>
            internal static void CloseAllAndClear()
            {
                // Closes every channel and empties the dictionary. Timers are not stopped here; a
                // session's timer stays with the session object.
                lock (sessions)
                {
                    // CloseChannel swallows its own errors, so one bad channel does not stop the
                    // loop from closing the rest.
                    foreach (global::System.Collections.Generic.KeyValuePair<string, HardwareLicenseProvider.ServiceLicenseSession> kv in sessions) kv.Value.CloseChannel();
                    sessions.Clear();
                }
            }
            /// <summary>Terminacion de Timers para este equipo y licencia</summary>
            internal static void RemoveSession(string _CodeR)
            {
                // Removes one entry after closing its channel; an unknown key does nothing.
                lock (sessions)
                {
                    if (sessions.ContainsKey(_CodeR))
                    {
                        sessions[_CodeR].CloseChannel(); 
                        sessions.Remove(_CodeR);
                    }
                }
            }
            /// <summary>Terminacion de los Timers</summary>
            internal static void ClearSessions()
            {
                // Drops every entry without closing channels or stopping timers.
                lock (sessions) { sessions.Clear(); }
            }
            /// <summary>Adicionar codigo para comunicación</summary>
            internal static void RegisterSession(string _CodeR, HardwareLicenseProvider.ServiceLicenseSession _session) { sessions.Add(_CodeR, _session); }

            /// <summary>Identificador único de la instancia</summary>
            internal string sessionId = global::System.Guid.NewGuid().ToString();

            /// <summary>Constructor por defecto</summary>
            public ServiceLicenseSession(ulong _version, byte[] _lic, global::System.Guid _guid, int _seg, string _IP, int _serPeriod, HardwareLicenseProvider.LicenseOptions _prop, IDataExchangeService _service, global::System.ServiceModel.ChannelFactory<IDataExchangeService> _Brd)
            {
                // The session keeps its own copies of the request fields; Heartbeat rebuilds the
                // request from them on every call.
                licenseId = _version;
                payload = _lic;
                machineId = _guid;
                lifetimeSeconds = _seg;
                endpoint = _IP;
                pingPeriod = _serPeriod;
                config = _prop;
                // The channel may be null; Heartbeat then builds one from channelFactory before
                // its first exchange.
                channel = _service;
                // As in ExpiryWatcher, the first lifetimeSeconds seconds are covered from
                // construction onward.
                lastCheck = global::System.DateTime.Now;
                channelFactory = _Brd;
            }
            
            /// <summary>Terminación de la clase</summary>
            public void StopTimer()
            {
                // Unlike ExpiryWatcher.StopTimer, this leaves the static dictionary untouched; the
                // entry stays registered.
                if (timer != null)
                {
                    try
                    {
                        timer.Change(-1, -1);
                        timer.Dispose();
                        timer = null;
                    }
                    catch { }
                }
            }
            
            /// <summary>Cerrar un canal WCF</summary>
            internal void CloseChannel()
            {
                // Kept outside the inner try so the catch can still abort a channel whose Close
                // failed.
                global::System.ServiceModel.Channels.IChannel commChannel = null;
                try
                {
                    try
                    {
                        
                        if (channel != null)
                        {
                            // WCF proxies from CreateChannel implement IChannel, which gives
                            // access to State, Close and Abort.
                            commChannel = (global::System.ServiceModel.Channels.IChannel)channel;

                            // Close throws on a Faulted channel, so that state is aborted. If
                            // Close itself fails, for example on a timeout, the catch aborts it
                            // instead. Either way channel ends up null in the finally block, so
                            // the next Heartbeat reconnects.
                            if (commChannel.State != global::System.ServiceModel.CommunicationState.Faulted) commChannel.Close();
                                else commChannel.Abort();
                        }
                    }
                    catch { if (commChannel != null) commChannel.Abort(); }
                }
                catch { }
                finally { channel = null; }
            }
            
            /// <summary>Crear un canal WCF</summary>
            internal void ReconnectChannel()
            {
                // While this flag is set, Heartbeat returns without doing anything, so a tick does
                // not use a channel that is still being built.
                isConnecting = true;
                // Tries the existing factory first.
                try { channel = channelFactory.CreateChannel(); }
                catch
                {
                    //Si falla, crear un canal nuevo
                    try
                    {
                        // Builds a new factory from binding and serviceAddress with no address
                        // headers. A null or malformed serviceAddress throws inside this try,
                        // which leaves channel as it was.
                        global::System.ServiceModel.ChannelFactory<IDataExchangeService> _newBrd = new global::System.ServiceModel.ChannelFactory<IDataExchangeService>(binding, new global::System.ServiceModel.EndpointAddress(new global::System.Uri(serviceAddress), new global::System.ServiceModel.Channels.AddressHeader[0]));
                        // Windows credentials are applied only when credential has been set.
                        if (credential != null) _newBrd.Credentials.Windows.ClientCredential = credential;
                        // The new factory replaces the old one, so later reconnects reuse it.
                        channelFactory = _newBrd;
                        channel = channelFactory.CreateChannel();
                    }
                    catch { }
                }
                // Both failure paths are caught above, so the flag is always reset here.
                isConnecting = false;
            }
            
            /// <summary>Evento de ejecución</summary>
            internal static void HeartbeatAll(object state)
            {
                // Heartbeats run under the sessions lock, so registration, removal and clearing
                // wait until every session has finished its tick. They go over a copy, since a
                // session that expires on its tick removes itself.
                lock (sessions)
                {
                    // Every session gets the same state, so a true state makes every request in
                    // this pass type 2.
                    foreach (global::System.Collections.Generic.KeyValuePair<string, HardwareLicenseProvider.ServiceLicenseSession> kv in new global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, HardwareLicenseProvider.ServiceLicenseSession>>(sessions))
                        kv.Value.Heartbeat(state); 
                }
            }
            
            /// <summary>Evento de ejecución según licencia</summary>
            internal static void HeartbeatSession(object state, string _CodeR)
            {
                // Runs one session's heartbeat under the same lock; an unknown key does nothing.
                lock (sessions) { if (sessions.ContainsKey(_CodeR)) sessions[_CodeR].Heartbeat(state); }
            }
            
            /// <summary>Ejecutar una comunicación según licencia</summary>
            internal void Heartbeat(object state)
            {
                //Se está creando un canal, no se hace ninguna comunicación
                if (isConnecting) return; 

                // A null channel, after CloseChannel or a failed earlier connect, is rebuilt
                // before the exchange.
                if (channel == null) ReconnectChannel();

                // If reconnecting failed, the exchange is skipped but the deadline test below
                // still runs, so time without a server keeps counting.
                if (channel != null)
                {
                    try
                    {
                        // Same 33-byte header plus payload as in ExpiryWatcher; only byte 0
                        // depends on state.
                        byte[] versionBytes = global::System.BitConverter.GetBytes(licenseId);
                        byte[] nonce = new byte[8];
                        using (global::System.Security.Cryptography.RandomNumberGenerator rng = global::System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(nonce);

                        // Byte 0 becomes 2 only for a boxed true. False, null or any other object
                        // gives 1.
                        byte[] request = new byte[33 + payload.Length];

                        //Verificar el tipo de licencia
                        if (state is bool && (bool)state) request[0] = 2; else request[0] = 1;

                        global::System.Array.Copy(versionBytes, 0, request, 1, 8);
                        global::System.Array.Copy(nonce, 0, request, 9, 8);
                        global::System.Array.Copy(machineId.ToByteArray(), 0, request, 17, 16);
                        global::System.Array.Copy(payload, 0, request, 33, payload.Length);

                        // Synchronous call on the channel; it blocks this timer thread until the
                        // service answers or the call fails.
                        byte[] response = channel.Exchange(request);

                        // A null reply or one shorter than 8 bytes is ignored; only the deadline
                        // test below applies.
                        if (response != null && response.Length >= 8)
                        {
                            byte[] reply = response;

                            // The reply is parsed only when LicenseOptions.VerifyServiceResponse accepts it.
                            if (HardwareLicenseProvider.LicenseOptions.VerifyServiceResponse(reply))
                            {
                                // The reply format is a 4-byte little-endian Int32 length L, then
                                // L header bytes, then the body. Example: a 40-byte reply with L =
                                // 12 yields a 12-byte header and a 40 - 4 - 12 = 24-byte body. A
                                // negative L makes ReadBytes throw, which the catch handles.
                                global::System.IO.MemoryStream memoryStream = new global::System.IO.MemoryStream(reply);
                                global::System.IO.BinaryReader reader = new global::System.IO.BinaryReader(memoryStream);
                                memoryStream.Position = 0;

                                byte[] header = reader.ReadBytes(reader.ReadInt32());          //Header
                                byte[] body = reader.ReadBytes((int)(memoryStream.Length - 4 - header.Length));
                                // The body is then checked with BytesMatchAt against the nonce
                                // (offsets 0 and 0, 8 bytes) and the machine Guid bytes (offsets 0
                                // and 8, 16 bytes). Only when both match does lastCheck move
                                // forward.
                                reader.Close();

                                //Validar datos
                                if (HardwareLicenseProvider.BytesMatchAt(nonce, body, 0, 0, 8) && HardwareLicenseProvider.BytesMatchAt(machineId.ToByteArray(), body, 0, 8, 16)) lastCheck = global::System.DateTime.Now;
                            }
                        }
                    }
                    catch 
                    {
                        // Any exchange or parsing failure discards the channel and builds a new
                        // one, so the next tick starts from a fresh channel.
                        try { CloseChannel(); }
                        catch { }

                        try { ReconnectChannel(); }
                        catch { }
                    }
                }

                // Unlike ExpiryWatcher, the deadline is tested after the exchange, so a good reply
                // in this tick resets lastCheck first and prevents expiry.
                if ((global::System.DateTime.Now - lastCheck).TotalSeconds > lifetimeSeconds)
                {
                    if (Runtime2.LicenseHost.Current().HeldInMemory) Runtime2.LicenseHost.Current().CurrentStatus = Status.LicenseStatus.melreRiaClientCheck;
                    else
                    {
                        if (Runtime2.LicenseHost.Current().GetStorageLocation() == Storage.StorageLocation.HDD) Runtime2.LicenseHost.Current().RecordStatusOnHdd(Status.LicenseStatus.melreRiaClientCheck);
                        if (Runtime2.LicenseHost.Current().GetStorageLocation() == Storage.StorageLocation.ExternalAssembly) Runtime2.LicenseHost.Current().RecordStatusInExternalAssembly(Status.LicenseStatus.melreRiaClientCheck);
                    }
                    // Order: stop this session's timer, pass sessionId to RemoveSession, call
                    // LoseLicense, then show the message and possibly terminate. The recorded
                    // status is written before the process can end.
                    StopTimer();
                    // Passes sessionId, the Guid string created with this object, not the key this
                    // session is stored under in the local dictionary.
                    Runtime2.LicenseHost.RemoveSession(sessionId);
                    Runtime2.LicenseHost.LoseLicense();
                    // May show a message and terminate, depending on config.
                    NotifyExpired(config);
                }
            }
            
            /// <summary>
            /// Creates the dictionary before any static member locks on it, since lock rejects a
            /// null object.
            /// </summary>
            static ServiceLicenseSession()
            {
                sessions = new global::System.Collections.Generic.Dictionary<string, HardwareLicenseProvider.ServiceLicenseSession>();
            }
        }
        
        
        /// <summary>
        /// Counter that can be shared between checkers. attemptCount grows by at most one per
        /// checker object, and with OptionPk the action waits until it reaches threshold.
        /// </summary>
        private class SessionStats
        {
            internal int threshold;
            internal int attemptCount;
        }
        
        /// <summary>
        /// One-shot check: OnTick disposes its timer on entry, so each timer runs it at most once.
        /// Whether it acts depends only on SessionStats and config.
        /// </summary>
        private class LicenseSession
        {
            /// <summary>Tiempo que solo unas comprobaciones de los usuarios deben ocurrir para terminar la aplicación</summary>
            internal static HardwareLicenseProvider.LicenseSession Instance;
            /// <summary>Timer para control</summary>
            internal global::System.Threading.Timer timer;
            /// <summary>Controla el balance general de comprobaciones - a tener en cuenta casos especiales como con la propiedad pk. No se marca la inicial</summary>
            internal HardwareLicenseProvider.SessionStats counter;
            /// <summary>Determina si ya se incrementó el balance de comprobaciones</summary>
            private bool counted;
            /// <summary>Propiedades locales</summary>
            private HardwareLicenseProvider.LicenseOptions config;
            /// <summary>Assembly inicial de validación</summary>
            private global::System.Reflection.Assembly assembly;
            
            /// <summary>Constructor por defecto</summary>
            public LicenseSession(HardwareLicenseProvider.LicenseOptions _prop, global::System.Reflection.Assembly _Ast)
            {
                // Stores the assembly and options; OnTick reads only config, counter and timer.
                assembly = _Ast;
                config = _prop;
            }
            
            /// <summary>Terminación de la clase</summary>
            public void StopWatcher()
            {
                // Threading.Timer tolerates repeated Dispose, so calling this after OnTick has
                // already disposed the timer is harmless.
                if (timer != null) timer.Dispose();
                Instance = null;
            }
            
            /// <summary>Evento de ejecución</summary>
            internal void OnTick(object state)
            {
                // Disposing first makes the check one-shot. A null timer throws here and the catch
                // moves on.
                try
                {
                    timer.Dispose();
                }
                catch { }
                
                #region Manejo de estadisticas de comprobaciones

                //incremento la sumatoria poniendo en 1 la variable booleana
                if (!counted)
                {
                    // The counted flag keeps this object from adding more than once, however often
                    // OnTick runs.
                    counter.attemptCount += 1; 
                    counted = true;
                }
                
                #endregion
                       
                try
                {
                    // With OptionPk the action waits until attemptCount reaches threshold.
                    // Example: threshold 3 means the third checker to count triggers it and the
                    // first two do nothing. Without OptionPk any positive count triggers it, so
                    // here it always fires.
                    if ((config.OptionPk && counter.threshold <= counter.attemptCount) || (!config.OptionPk && counter.attemptCount > 0))
                    {
                        // The status is chosen by OptionOg, then saved through RecordStatusOnHdd or
                        // RecordStatusInExternalAssembly according to GetStorageLocation(), before
                        // any message or termination.
                        if (config != null && config.OptionOg) Runtime2.LicenseHost.Current().SetStatus(Status.LicenseStatus.melreRiaMachCheck); else Runtime2.LicenseHost.Current().SetStatus(Status.LicenseStatus.melreRiaFileCheck);
                        // The status just set is read back and persisted to whichever storage
                        // location is in use.
                        if (Runtime2.LicenseHost.Current().GetStorageLocation() == Storage.StorageLocation.HDD) Runtime2.LicenseHost.Current().RecordStatusOnHdd(Runtime2.LicenseHost.Current().GetStatus());
                        if (Runtime2.LicenseHost.Current().GetStorageLocation() == Storage.StorageLocation.ExternalAssembly) Runtime2.LicenseHost.Current().RecordStatusInExternalAssembly(Runtime2.LicenseHost.Current().GetStatus());

                        // OptionPs gates the message; OptionPn below decides termination
                        // independently.
                        if (config.OptionPs)
                        {
                            if (config.OptionPn)
                            {
                                // The restart timer is armed only when IsValid is true. It fires
                                // after RestartDelay ms and ends the process if the message is
                                // still up by then.
                                if (HardwareLicenseProvider.IsValid) HardwareLicenseProvider.ReminderTimer.restartTimer = new global::System.Threading.Timer(new HardwareLicenseProvider.ReminderTimer().OnRestartTick, null, HardwareLicenseProvider.RestartDelay, 30000);

                                try { HardwareLicenseProvider.EnableWindow(global::System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false); }
                                catch { }
                            }

                            // messageTitle is shown as it is, without placeholder substitution.
                            string message = config.messageTitle;
                            HardwareLicenseProvider.ShowMessage(message);
                        }

                        // Runs whether or not a message was shown, so OptionPn alone ends the
                        // process silently.
                        if (config.OptionPn)
                        {
                            try { HardwareLicenseProvider.TerminateProcess(HardwareLicenseProvider.GetCurrentProcess(), 1); }
                            catch { }
                        }
                    }
                }
                catch { }
            }
        }
        
        
        /// <summary>
        /// restartTimer is static, so arming it again replaces the earlier reference. The earlier
        /// timer is not disposed by that and keeps its own schedule.
        /// </summary>
        private class ReminderTimer
        {
            /// <summary>Timer para control del tiempo transcurrido en espera de confirmación</summary>
            internal static global::System.Threading.Timer restartTimer;
            /// <summary>Ejecución del bucle de control en espera de confirmación</summary>
            internal void OnRestartTick(object state)
            {
                // Disposing first cancels the 30000 ms repeat, so a termination attempt that fails
                // is not retried by this timer.
                restartTimer.Dispose();
                // Exit code 1; an exception from the call is ignored.
                try { HardwareLicenseProvider.TerminateProcess(HardwareLicenseProvider.GetCurrentProcess(), 1); }
                catch { }
            }
        }
        
        private class HostLicense
        {
            /// <summary>Tiempo que solo unas comprobaciones de los usuarios deben ocurrir para terminar la aplicación</summary>
            internal static HardwareLicenseProvider.HostLicense Instance;
            /// <summary>Timer para control</summary>
            internal global::System.Threading.Timer timer;
            /// <summary>Controla el balance general de comprobaciones - a tener en cuenta casos especiales como con la propiedad pk. No se marca la inicial</summary>
            internal HardwareLicenseProvider.SessionStats counter;
            /// <summary>Determina si ya se incrementó el balance de comprobaciones</summary>
            private bool counted;
            /// <summary>Propiedades locales</summary>
            private HardwareLicenseProvider.LicenseOptions config;
            /// <summary>Tiempo local limite</summary>
            private HardwareLicenseProvider.LicenseRecord state;
            /// <summary>Tipo asociado al componente</summary>
            private global::System.Type type;
            /// <summary>Componente con el proceso a verificar</summary>
            private byte[] secretKey = new byte[0];
            /// <summary>Patch del componente</summary>
            private byte[] secretIv = new byte[0];
            
            /// <summary>Constructor por defecto</summary>
            public HostLicense(HardwareLicenseProvider.LicenseOptions _prop, HardwareLicenseProvider.LicenseRecord _DT, global::System.Type _Type, byte[] _Npats, byte[] _pats)
            {
                // Stores the options, the saved record, the type and the two byte arrays;
                // OnDateTick uses config, state and type.
                config = _prop;
                state = _DT;
                type = _Type;
                secretKey = _Npats;
                secretIv = _pats;
            }
            
            /// <summary>Terminación de la clase</summary>
            public void Stop()
            {
                // Stops the date checks and clears the static Instance. A disposed timer may be
                // disposed again without error.
                if (timer != null) timer.Dispose();
                Instance = null;
            }
            
            /// <summary>Evento de ejecución</summary>
            internal void OnDateTick(object tickState)
            {
                // Assigned only on the OptionPq path below.
                string message;

                // SyncLock serializes this read-modify-save of state with the other checkers that
                // save their records under it.
                lock (HardwareLicenseProvider.SyncLock)
                {
                    //Verificar si ya es tiempo de una nueva comprobación contra el año actual
                    if (global::System.DateTime.Compare(global::System.DateTime.Now, state.IssueDate) >= 0)
                    {
                        // IssueDate moves to now only when the clock is at or past the stored
                        // value, so the stored date never decreases. Example: stored 10 May and
                        // clock reset to 8 May leaves 10 May in place.
                        state.IssueDate = global::System.DateTime.Now;
                        // The record is saved each time the stored date advances.
                        HardwareLicenseProvider.SaveLicense(ref state, type, true, null);
                    }
                    
                    // The stored date, not the raw clock, is compared with ExpiryDate, so turning
                    // the clock back does not undo reaching it.
                    if (state.IssueDate >= config.ExpiryDate)
                    {
                        #region Manejo de estadisticas de comprobaciones

                        //incremento la sumatoria poniendo en 1 la variable booleana
                        if (!counted)
                        {
                            // This object adds at most one to the shared count, however many ticks
                            // pass the date.
                            counter.attemptCount += 1;
                            counted = true;
                        }
                        
                        #endregion

                        // Same threshold rule as in LicenseSession: with OptionPk the count must
                        // reach threshold, otherwise any positive count acts.
                        if ((config.OptionPk && counter.threshold <= counter.attemptCount) || (!config.OptionPk && counter.attemptCount > 0))
                        {
                            try
                            {
                                // OptionOg selects melreRiaMachCheck, otherwise melreRiaFileCheck,
                                // and the chosen status is then persisted.
                                if(config != null && config.OptionOg) Runtime2.LicenseHost.Current().SetStatus(Status.LicenseStatus.melreRiaMachCheck); else Runtime2.LicenseHost.Current().SetStatus(Status.LicenseStatus.melreRiaFileCheck);
                                if (Runtime2.LicenseHost.Current().GetStorageLocation() == Storage.StorageLocation.HDD) Runtime2.LicenseHost.Current().RecordStatusOnHdd(Runtime2.LicenseHost.Current().GetStatus());
                                if (Runtime2.LicenseHost.Current().GetStorageLocation() == Storage.StorageLocation.ExternalAssembly) Runtime2.LicenseHost.Current().RecordStatusInExternalAssembly(Runtime2.LicenseHost.Current().GetStatus());
                                // No more date ticks after this; an exception in this block is
                                // swallowed by the catch below.
                                timer.Dispose();
                                
                                // OptionPq gates the message; its text comes from supportEmail
                                // with the placeholders filled in.
                                if (config.OptionPq)
                                {
                                    message = config.supportEmail;
                                    // FieldKeys.ExpiryDate is replaced with the expiry date and
                                    // FieldKeys.CurrentTime with the current time, both in
                                    // the current culture's format.
                                    message = message.Replace(HardwareLicenseProvider.FieldKeys.ExpiryDate, config.ExpiryDate.ToString());
                                    // Both dates use DateTime.ToString(), the current culture's
                                    // general format.
                                    message = message.Replace(HardwareLicenseProvider.FieldKeys.CurrentTime, global::System.DateTime.Now.ToString());

                                    if (config.OptionPn)
                                    {
                                        // As elsewhere, the restart timer is armed only when
                                        // IsValid is true, before the window is disabled and the
                                        // message shown.
                                        if (HardwareLicenseProvider.IsValid) HardwareLicenseProvider.ReminderTimer.restartTimer = new global::System.Threading.Timer(new HardwareLicenseProvider.ReminderTimer().OnRestartTick, null, HardwareLicenseProvider.RestartDelay, 30000);

                                        try { HardwareLicenseProvider.EnableWindow(global::System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false); }
                                        catch { }
                                    }

                                    // With OptionPn set, the window stays disabled while this is
                                    // shown.
                                    HardwareLicenseProvider.ShowMessage(message);
                                }

                                // Runs whether or not a message was shown.
                                if (config.OptionPn)
                                {
                                    try { HardwareLicenseProvider.TerminateProcess(HardwareLicenseProvider.GetCurrentProcess(), 1); }
                                    catch { }
                                    // Leaves the method if termination did not end the process;
                                    // the lock is released on the way out.
                                    return;
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
        }
        
        
        private class ServiceLicense
        {
            /// <summary>Tiempo que solo unas comprobaciones de los usuarios deben ocurrir para terminar la aplicación</summary>
            internal static HardwareLicenseProvider.ServiceLicense Instance;
            /// <summary>Timer para control</summary>
            internal global::System.Threading.Timer timer;
            /// <summary>Propiedades locales</summary>
            private HardwareLicenseProvider.LicenseOptions config;
            /// <summary>Tiempo local limite</summary>
            private HardwareLicenseProvider.LicenseRecord state;
            /// <summary>Controla el balance general de comprobaciones - a tener en cuenta casos especiales como con la propiedad pk. No se marca la inicial</summary>
            internal HardwareLicenseProvider.SessionStats counter;
            /// <summary>Determina si ya se incrementó el balance de comprobaciones</summary>
            private bool counted;
            /// <summary>Tipo asociado al componente</summary>
            private global::System.Type type;
            /// <summary>Componente con el proceso a verificar</summary>
            private byte[] secretKey = new byte[0];
            /// <summary>Patch del componente</summary>
            private byte[] secretIv = new byte[0];
            
            /// <summary>Constructor por defecto</summary>
            public ServiceLicense(HardwareLicenseProvider.LicenseOptions _prop, HardwareLicenseProvider.LicenseRecord _DT, global::System.Type _Type, byte[] _Npats, byte[] _pats)
            {
                // Stores the options, the saved record, the type and the two byte arrays;
                // OnDayTick uses config, state and type.
                config = _prop;
                state = _DT;
                type = _Type;
                secretKey = _Npats;
                secretIv = _pats;
            }
            
            /// <summary>Terminación de la clase</summary>
            public void Stop()
            {
                // Stops the day checks and clears the static Instance.
                if (timer != null) timer.Dispose();
                Instance = null;
            }
            
            /// <summary>Evento de ejecución</summary>
            internal void OnDayTick(object tickState)
            {
                int prev;
                global::System.DateTime c;
                int rev;
                string message;

                // Shares SyncLock with the other checkers, so record updates and saves do not
                // interleave.
                lock (HardwareLicenseProvider.SyncLock)
                {
                    //Verificar si ya no es la misma acumulación de días que lleva el control
                    prev = state.IntegerValueThree;
                    // prev equals IntegerValueThree, so this is true whenever Now and the stored
                    // date are at least one whole day apart in either direction. TimeSpan.Days
                    // truncates toward zero, so 23 hours apart counts as 0.
                    if (prev != state.IntegerValueThree + global::System.Math.Abs(global::System.DateTime.Now.Subtract(state.ExpiryDate).Days))
                    {
                        // Days are added only when the clock is past the stored date. A clock set
                        // back adds nothing but still moves the stored date to today. Example:
                        // count 4, stored 1 March 00:00, tick on 4 March 10:00 gives 3 days, so
                        // the count becomes 7.
                        if (global::System.DateTime.Now.CompareTo(state.ExpiryDate) > 0) state.IntegerValueThree += global::System.Math.Abs(global::System.DateTime.Now.Subtract(state.ExpiryDate).Days);
                        // Today at midnight, so the next day is added once another full day has
                        // passed since midnight.
                        c = new global::System.DateTime(global::System.DateTime.Now.Year, global::System.DateTime.Now.Month, global::System.DateTime.Now.Day);
                        state.ExpiryDate = c;

                        // The new count is also handed to the license host.
                        Runtime2.LicenseHost.Current().SetDaysCounted(state.IntegerValueThree);

                        // The record is saved only when the day count or stored date changed.
                        HardwareLicenseProvider.SaveLicense(ref state, type, true, null);
                    }
                    
                    //Si es la primera comprobación o según la acumulación de días
                    if (state.IntegerValueThree > config.GraceDays)
                    {
                        #region Manejo de estadisticas de comprobaciones

                        //incremento la sumatoria poniendo en 1 la variable booleana
                        if (!counted)
                        {
                            // Reached only when the count exceeds GraceDays. Example: with
                            // GraceDays 30, the 31st counted day triggers. The flag keeps this
                            // object from adding to the shared count more than once.
                            counter.attemptCount += 1;
                            counted = true;
                        }

                        #endregion

                        // Same threshold rule as the other checkers.
                        if ((config.OptionPk && counter.threshold <= counter.attemptCount) || (!config.OptionPk && counter.attemptCount > 0))
                        {
                            try
                            {
                                // OptionOg selects melreRiaMachCheck, otherwise melreRiaFileCheck,
                                // and the chosen status is then persisted.
                                if(config != null && config.OptionOg) Runtime2.LicenseHost.Current().SetStatus(Status.LicenseStatus.melreRiaMachCheck); else Runtime2.LicenseHost.Current().SetStatus(Status.LicenseStatus.melreRiaFileCheck);
                                if (Runtime2.LicenseHost.Current().GetStorageLocation() == Storage.StorageLocation.HDD) Runtime2.LicenseHost.Current().RecordStatusOnHdd(Runtime2.LicenseHost.Current().GetStatus());
                                if (Runtime2.LicenseHost.Current().GetStorageLocation() == Storage.StorageLocation.ExternalAssembly) Runtime2.LicenseHost.Current().RecordStatusInExternalAssembly(Runtime2.LicenseHost.Current().GetStatus());
                                // Stops further day ticks; errors in this block are swallowed by
                                // the catch below.
                                timer.Dispose();
                                
                                // OptionPp gates the message; its text comes from vendorName with
                                // the day placeholders filled in.
                                if (config.OptionPp)
                                {
                                    rev = config.GraceDays - state.IntegerValueThree;
                                    // The count exceeds GraceDays on this path, so rev is negative
                                    // before clamping and DaysLeft is always shown as 0.
                                    if (rev < 0) rev = 0;
                                    message = config.vendorName;
                                    message = message.Replace(HardwareLicenseProvider.FieldKeys.DaysUsed, state.IntegerValueThree.ToString());
                                    message = message.Replace(HardwareLicenseProvider.FieldKeys.DaysAllowed, config.GraceDays.ToString());
                                    message = message.Replace(HardwareLicenseProvider.FieldKeys.DaysLeft, rev.ToString());

                                    // The restart timer is armed only when IsValid is true, and
                                    // the window is disabled before the message is shown.
                                    if (config.OptionPn)
                                    {
                                        if (HardwareLicenseProvider.IsValid) HardwareLicenseProvider.ReminderTimer.restartTimer = new global::System.Threading.Timer(new HardwareLicenseProvider.ReminderTimer().OnRestartTick, null, HardwareLicenseProvider.RestartDelay, 30000);

                                        try { HardwareLicenseProvider.EnableWindow(global::System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false); }
                                        catch { }
                                    }

                                    HardwareLicenseProvider.ShowMessage(message);
                                }

                                // Runs whether or not a message was shown.
                                if (config.OptionPn)
                                {
                                    try { HardwareLicenseProvider.TerminateProcess(HardwareLicenseProvider.GetCurrentProcess(), 1); }
                                    catch { }
                                    // Leaves the method if termination did not end the process.
                                    return;
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
        }
        
        
        private class TimerLicense
        {
            /// <summary>Tiempo que solo unas comprobaciones de los usuarios deben ocurrir para terminar la aplicación</summary>
            internal static HardwareLicenseProvider.TimerLicense Instance;
            /// <summary>Timer para control</summary>
            internal global::System.Threading.Timer timer;
            /// <summary>Propiedades locales</summary>
            private HardwareLicenseProvider.LicenseOptions config;
            /// <summary>Tiempo local limite</summary>
            private HardwareLicenseProvider.LicenseRecord state;
            /// <summary>Controla el balance general de comprobaciones - a tener en cuenta casos especiales como con la propiedad pk. No se marca la inicial</summary>
            internal HardwareLicenseProvider.SessionStats counter;
            /// <summary>Determina si ya se incrementó el balance de comprobaciones</summary>
            private bool counted;
            /// <summary>Tipo asociado al componente</summary>
            private global::System.Type type;
            
            /// <summary>Terminación de la clase</summary>
            public void Stop()
            {
                // Stops the start counting and clears the static Instance.
                if (timer != null) timer.Dispose();
                Instance = null;
            }
            
            /// <summary>Componente con el proceso a verificar</summary>
            private byte[] secretKey = new byte[0];
            /// <summary>Patch del componente</summary>
            private byte[] secretIv = new byte[0];
            
            /// <summary>Constructor por defecto</summary>
            public TimerLicense(HardwareLicenseProvider.LicenseOptions _prop, HardwareLicenseProvider.LicenseRecord _DT, global::System.Type _Type, byte[] _Npats, byte[] _pats)
            {
                // Stores the options, the saved record, the type and the two byte arrays;
                // OnInvocationTick uses config, state and type.
                config = _prop;
                state = _DT;
                type = _Type;
                secretKey = _Npats;
                secretIv = _pats;
            }
            
            /// <summary>Evento de ejecución</summary>
            internal void OnInvocationTick(object tickState)
            {
                // Each tick adds one to IntegerValueTwo, passes it to SetStartsCounted and saves it
                // before the limit test, so the count survives a termination.
                int sev;
                string message;

                // Shares SyncLock with the other checkers, so the increment and the save are not
                // interleaved with theirs.
                lock (HardwareLicenseProvider.SyncLock)
                {
                    state.IntegerValueTwo += 1;

                    Runtime2.LicenseHost.Current().SetStartsCounted(state.IntegerValueTwo);

                    HardwareLicenseProvider.SaveLicense(ref state, type, true, null);
                    // The limit is config.TimeoutSeconds compared as a count of ticks. Example:
                    // with a value of 5, the fifth tick triggers.
                    if (state.IntegerValueTwo >= config.TimeoutSeconds)
                    {
                        #region Manejo de estadisticas de comprobaciones

                        //incremento la sumatoria poniendo en 1 la variable booleana
                        if (!counted)
                        {
                            // The flag keeps this object from adding to the shared count more than
                            // once.
                            counter.attemptCount += 1;
                            counted = true;
                        }
                        
                        #endregion

                        // Same threshold rule as the other checkers. This block has no catch, so
                        // an exception here leaves the method through the timer callback.
                        if ((config.OptionPk && counter.threshold <= counter.attemptCount) || (!config.OptionPk && counter.attemptCount > 0))
                        {
                            // OptionOg selects melreRiaMachCheck, otherwise melreRiaFileCheck, and
                            // the chosen status is then persisted.
                            if(config != null && config.OptionOg) Runtime2.LicenseHost.Current().SetStatus(Status.LicenseStatus.melreRiaMachCheck); else Runtime2.LicenseHost.Current().SetStatus(Status.LicenseStatus.melreRiaFileCheck);
                            if (Runtime2.LicenseHost.Current().GetStorageLocation() == Storage.StorageLocation.HDD) Runtime2.LicenseHost.Current().RecordStatusOnHdd(Runtime2.LicenseHost.Current().GetStatus());
                            if (Runtime2.LicenseHost.Current().GetStorageLocation() == Storage.StorageLocation.ExternalAssembly) Runtime2.LicenseHost.Current().RecordStatusInExternalAssembly(Runtime2.LicenseHost.Current().GetStatus());
                            // No further counting ticks after this.
                            timer.Dispose();
                            
                            // OptionPw gates the message; its text comes from renewalUrl with the
                            // start placeholders filled in.
                            if (config.OptionPw)
                            {
                                sev = config.TimeoutSeconds - state.IntegerValueTwo;
                                // The count has reached the limit on this path, so sev is at most
                                // 0 before clamping and StartsLeft is always shown as 0.
                                if (sev < 0) sev = 0;
                                message = config.renewalUrl;
                                message = message.Replace(HardwareLicenseProvider.FieldKeys.StartsUsed, state.IntegerValueTwo.ToString());
                                message = message.Replace(HardwareLicenseProvider.FieldKeys.StartsAllowed, config.TimeoutSeconds.ToString());
                                message = message.Replace(HardwareLicenseProvider.FieldKeys.StartsLeft, sev.ToString());

                                if (config.OptionPn)
                                {
                                    // The restart timer is armed only when IsValid is true, before
                                    // the window is disabled.
                                    if (HardwareLicenseProvider.IsValid) HardwareLicenseProvider.ReminderTimer.restartTimer = new global::System.Threading.Timer(new HardwareLicenseProvider.ReminderTimer().OnRestartTick, null, HardwareLicenseProvider.RestartDelay, 30000);

                                    try { HardwareLicenseProvider.EnableWindow(global::System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false); }
                                    catch { }
                                }

                                HardwareLicenseProvider.ShowMessage(message);
                            }
                            // Runs whether or not a message was shown.
                            if (config.OptionPn)
                            {
                                try { HardwareLicenseProvider.TerminateProcess(HardwareLicenseProvider.GetCurrentProcess(), 1); }
                                catch { }
                            }
                        }
                    }
                }
            }
            
            static TimerLicense()
            {
            }
        }
        
        
        /// <summary>
        /// The attribute names HardwareLicenseProvider as the provider that LicenseManager uses for
        /// this class.
        /// </summary>
        [global::System.ComponentModel.LicenseProviderAttribute(typeof(global::Licensing.HardwareLicenseProvider))]
        private class LicenseValidator
        {
            
            private void ValidateLicense()
            {
                // LicenseManager.Validate reads the LicenseProviderAttribute of the type passed,
                // here HardwareLicenseProvider itself, and throws LicenseException if no valid
                // license is granted.
                global::System.ComponentModel.LicenseManager.Validate(typeof(global::Licensing.HardwareLicenseProvider));
            }
        }
        
        /// <summary>
        /// Minimal License that just carries a key string. Dispose does nothing because the object
        /// holds nothing to release.
        /// </summary>
        private class LicenseInstance: global::System.ComponentModel.License
        {
            
            private object provider;
            
            private string licenseKey;
            
            /// <summary>
            /// The first argument is kept as provider; only licenseKey is exposed, through
            /// LicenseKey.
            /// </summary>
            public LicenseInstance(object key, string licenseKey)
            {
                this.provider = key;
                this.licenseKey = licenseKey;
            }
            
            public override string LicenseKey
            {
                get
                {
                    // Returns the string given to the constructor, which may be null.
                    return this.licenseKey;
                }
            }
            
            public override void Dispose()
            {
            }
        }

        internal partial class RsaSignatureVerifier : global::System.Security.Cryptography.RSA
        {
            private const int ModulusFlag = 1;
            private const int ExponentFlag = 2;

            internal static byte[] fallbackKey;
            /// <summary>Número de bytes de la clave</summary>
            internal int keySizeBytes;
            /// <summary>Módulo de la clave pública y privada</summary>
            /// <remarks>N = p*q</remarks>
            internal BigNumber modulus;
            /// <summary>Exponente usado en clave pública</summary>
            internal BigNumber exponent;
            /// <summary>El primer factor de N</summary>
            internal BigNumber primeP;
            /// <summary>El segundo factor de N</summary>
            internal BigNumber primeQ;
            /// <summary>d mod (p-1)</summary>
            internal BigNumber exponentP;
            /// <summary>d mod (q-1)</summary>
            internal BigNumber exponentQ;
            /// <summary>inv(q) mod p</summary>
            internal BigNumber coefficient;
            /// <summary>Exponente usado en la clave privada</summary>
            /// <remarks>d = inv(e) mod((p-1)*(q-1))</remarks>
            internal BigNumber privateExponent;

            /// <summary>Constructor por defecto</summary>
            public RsaSignatureVerifier() => this.keySizeBytes = 256;

            /// <summary>Constructor con parámetros</summary>
            /// <param name="keySize">tamaño de la clave en bits, debe ser múltiplo de 8</param>
            public RsaSignatureVerifier(int keySize) => this.keySizeBytes = keySize / 8;

            /// <summary>Asigna la clave pública y privada en formato xml</summary>
            /// <param name="xmlString">Clave pública y privada</param>
            public override void FromXmlString(string xmlString)
            {
                // XmlTextReader reads the key document directly from the string.
                global::System.IO.StringReader stringReader = new global::System.IO.StringReader(xmlString);
                global::System.Xml.XmlTextReader xmlReader = new global::System.Xml.XmlTextReader(stringReader);
                // DTDs are prohibited, so a document with a DOCTYPE throws instead of being
                // processed.
                xmlReader.DtdProcessing = global::System.Xml.DtdProcessing.Prohibit;
                // Clears every component first, so a document that leaves out an element does not
                // keep a value from an earlier key.
                this.modulus = this.exponent = this.primeP = this.primeQ = this.exponentP = this.exponentQ = this.coefficient = null;
                this.privateExponent = null;
                // MoveToContent skips whitespace, comments and the XML declaration and reports the
                // next content node; the loop ends only at None.
                while (true)
                {
                    switch (xmlReader.MoveToContent())
                    {
                        case global::System.Xml.XmlNodeType.Element:
                            string name = xmlReader.Name;
                            // The names are tried in order, and the first ReadKeyElement
                            // that returns true handles the element.
                            if (this.ReadKeyElement(xmlReader, name, Decryption.ResourceDecryptor.DecryptString(1400), ref this.modulus) || this.ReadKeyElement(xmlReader, name, Decryption.ResourceDecryptor.DecryptString(1404), ref this.exponent) || this.ReadKeyElement(xmlReader, name, Decryption.ResourceDecryptor.DecryptString(1408), ref this.primeP) || this.ReadKeyElement(xmlReader, name, Decryption.ResourceDecryptor.DecryptString(1412), ref this.primeQ) || this.ReadKeyElement(xmlReader, name, Decryption.ResourceDecryptor.DecryptString(1416), ref this.exponentP) || this.ReadKeyElement(xmlReader, name, Decryption.ResourceDecryptor.DecryptString(1420), ref this.exponentQ) || this.ReadKeyElement(xmlReader, name, Decryption.ResourceDecryptor.DecryptString(1424), ref this.coefficient) || this.ReadKeyElement(xmlReader, name, Decryption.ResourceDecryptor.DecryptString(992), ref this.privateExponent)) continue;
                            // An element matching none of the names has its text read and skipped.
                            xmlReader.ReadString();
                            continue;
                        case global::System.Xml.XmlNodeType.EndElement:
                            // Consumes closing tags, including the root's, so parsing continues to
                            // the end of input.
                            xmlReader.ReadEndElement();
                            continue;
                        case global::System.Xml.XmlNodeType.None:
                            // End of input: whatever components were found stay set, and missing
                            // ones stay null.
                            return;
                        default:
                            // Any other node at this level, such as loose text, rejects the whole
                            // document.
                            throw new global::System.ArgumentException();
                    }
                }
            }

            /// <summary>Exporta las variables de la clave RSA</summary>
            /// <param name="includePrivateParameters">Identifica si desea exportar las variables de la clave privada</param>
            public override global::System.Security.Cryptography.RSAParameters ExportParameters(bool includePrivateParameters)
            {
                // Modulus and exponent are always exported, so they must have been loaded by
                // FromXmlString or ImportParameters first, or ToByteArray is called on null.
                global::System.Security.Cryptography.RSAParameters rsaParameters = new global::System.Security.Cryptography.RSAParameters();
                rsaParameters.Modulus = this.modulus.ToByteArray();
                rsaParameters.Exponent = this.exponent.ToByteArray();
                // The private parts are exported only on request, and then all six must be
                // present.
                if (includePrivateParameters)
                {
                    rsaParameters.P = this.primeP.ToByteArray();
                    rsaParameters.Q = this.primeQ.ToByteArray();
                    rsaParameters.DP = this.exponentP.ToByteArray();
                    rsaParameters.DQ = this.exponentQ.ToByteArray();
                    rsaParameters.InverseQ = this.coefficient.ToByteArray();
                    rsaParameters.D = this.privateExponent.ToByteArray();
                }
                return rsaParameters;
            }

            public override void ImportParameters(global::System.Security.Cryptography.RSAParameters parameters)
            {
                // Modulus and Exponent are always read from parameters.
                this.modulus = new BigNumber(parameters.Modulus);
                this.exponent = new BigNumber(parameters.Exponent);
                // Each private part is optional: a null array leaves its field null, so a
                // public-only key can be imported.
                this.primeP = !(object.ReferenceEquals(parameters.P, null)) ? new BigNumber(parameters.P) : null;
                this.primeQ = !(object.ReferenceEquals(parameters.Q, null)) ? new BigNumber(parameters.Q) : null;
                this.exponentP = !(object.ReferenceEquals(parameters.DP, null)) ? new BigNumber(parameters.DP) : null;
                this.exponentQ = !(object.ReferenceEquals(parameters.DQ, null)) ? new BigNumber(parameters.DQ) : null;
                this.coefficient = !(object.ReferenceEquals(parameters.InverseQ, null)) ? new BigNumber(parameters.InverseQ) : null;
                this.privateExponent = !(object.ReferenceEquals(parameters.D, null)) ? new BigNumber(parameters.D) : null;
            }

            /// <summary>
            /// Textbook RSA with no padding: the input must be exactly keySizeBytes long, which is
            /// 256 with the default constructor or keySize / 8 otherwise (2048 bits gives 256).
            /// </summary>
            public byte[] RawEncrypt(byte[] data)
            {
                //Verificar que los parametros esten bien iniciados
                if (data.Length != this.keySizeBytes) throw new global::System.ArgumentException(Decryption.ResourceDecryptor.DecryptString(1428));
                // Fails early when no key was loaded.
                if (object.ReferenceEquals(this.modulus, null)) throw new global::System.ArgumentException(Decryption.ResourceDecryptor.DecryptString(1432));
                BigNumber value = new BigNumber(data);
                // The value must be below the modulus, since ModPow reduces it and a larger value
                // could not be represented uniquely.
                if (value >= this.modulus) throw new global::System.ArgumentException(Decryption.ResourceDecryptor.DecryptString(1436));
                // Computes value to the power exponent, modulo modulus.
                value = value.ModPow(this.exponent, this.modulus);
                byte[] result = value.ToByteArray();
                // PadToSize receives keySizeBytes as its target, the same length the input was
                // required to have.
                return this.PadToSize(result, this.keySizeBytes);
            }
        }
    }
}
