namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using System.Windows.Interop;

    using Obrotro.Authentication.UserCredentialServices.Tracing;

    using Microsoft.Win32;
    /// <summary>
    ///     This class uses window events to detect when a desktop has locked or unlocked
    /// </summary>
    public class DesktopLockDetection
    {
        #region Delegates

        /// <summary>
        ///     Delegate invoked when the desktop is locked or unlocked
        /// </summary>
        /// <param name="sessionId">The session is of the lock/unlock event</param>
        /// <param name="sessionEvent">Lock/Unlock</param>
        public delegate void SessionChangeDelegate(uint sessionId, SessionEvent sessionEvent);

        #endregion

        #region Enums

        /// <summary>
        ///     Values of Lock and Unlock events
        /// </summary>
        public enum SessionEvent
        {
            Unlock,

            Lock,

            Connect,

            Disconnect
        }

        #endregion
        /// <summary>
        ///     Non zero value indicating the event that occurred.
        /// </summary>
        ///
        /// <remarks>
        /// https://msdn.microsoft.com/en-us/library/aa383828(v=vs.85).aspx
        /// </remarks>
        private static ulong _previousMessageParam;

        /// <summary>
        ///     Registry location to where "yellow"-branded ICA room has laid it's Program Files
        /// </summary>
        private const string InstallHiveLocation = @"Software\Obrotro\Install\HDX";
        /// <summary>
        ///     Registry location to where "yellow"-branded ICA room has laid it's Program Files
        /// </summary>
        private const string InstallHiveLocation32 = @"Software\Wow6432Node\Obrotro\Install\HDX";

        /// <summary>
        ///     Registry value to where "yellow"-branded ICA room has laid it's Program Files
        /// </summary>
        private const string InstallValue = @"BinFolder";

        #region Fields

        /// <summary>
        ///     Delegate invoked when the desktop is locked or unlocked
        /// </summary>
        private SessionChangeDelegate _callback;

        private readonly string[] _wfapiPaths = new[] { "\\Wfapi64.dll", "\\Wfapi.dll" };
        #endregion

        #region Private Methods

        /// <summary>
        ///     Window Event callback
        /// </summary>
        /// <param name="hwnd">Window Handle</param>
        /// <param name="message">Message</param>
        /// <param name="wParam">Event</param>
        /// <param name="lParam">Sessio ID</param>
        /// <param name="handled">Event handled</param>
        /// <returns>Win Proc result</returns>
        private IntPtr WinProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                // WM_WTSSESSION_CHANGE
                if (message != 0x02B1) return IntPtr.Zero;

                // Cast through long so that a 64-bit IntPtr is not rejected by an overflow check;
                // the event codes are small positive numbers.
                var messageParam = (ulong)(long)wParam;

                // Repeats of the same event code are dropped, even when they come for another
                // session, so a lock followed by another lock raises only one callback. The field
                // is static and is shared by every instance.
                if (messageParam == _previousMessageParam) return IntPtr.Zero;

                _previousMessageParam = messageParam;

                Logging.TraceInformation("DesktopLockDetection::WinProc() received WM_WTSSESSION_CHANGE messageParam {0}", messageParam);

                // lParam carries the session id of the event, which may differ from the agent's
                // own session.
                var sessionId = (uint)(long)lParam;

                // Codes other than unlock, lock, remote connect and remote disconnect are still
                // stored as the previous code but raise no callback.
                switch (messageParam)
                {
                case 8: // WTS_SESSION_UNLOCK
                    _callback(sessionId, SessionEvent.Unlock);
                    break;
                case 3: // WTS_REMOTE_CONNECT
                    _callback(sessionId, SessionEvent.Connect);
                    break;
                case 7: // WTS_SESSION_LOCK
                    _callback(sessionId, SessionEvent.Lock);
                    break;
                case 4: // WTS_REMOTE_DISCONNECT
                    _callback(sessionId, SessionEvent.Disconnect);
                    break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught here because one escaping the hook would leave the message
                // loop of this thread.
                Logging.TraceError("DesktopLockDetection::WinProc() exception [{0}{1}]", ex.Message, ex.StackTrace);
            }

            // Left false so that the window's default handling still runs.
            handled = false;

            return IntPtr.Zero;
        }

        /// <summary>
        ///     Event loop for the windows event messages.
        /// </summary>
        /// <remarks>
        ///     This takes place in another thread.
        /// </remarks>
        private void WindowEventLoop()
        {
            try
            {
                Logging.TraceInformation("DesktopLockDetection::WindowEventLoop() registering for session events");

                // WindowStyle 0 gives a hidden window that exists only to receive session change
                // messages.
                var parameters = new HwndSourceParameters("Obrotro.Authentication.VirtualSmartcard.Agent") { HwndSourceHook = WinProc, WindowStyle = 0 };
                using (var invSource = new HwndSource(parameters))
                {
                    // Notifications are delivered to this window's handle, so the registration has
                    // to follow window creation and the window has to outlive the loop.
                    NativeMethods.WTSRegisterSessionNotification(invSource.Handle, NativeMethods.WtsNotifyForThisSession);

                    // Blocks this thread until Application.Exit ends the loop. The registration is
                    // undone before the using block disposes the window.
                    Application.Run();

                    NativeMethods.WTSUnRegisterSessionNotification(invSource.Handle);

                    Logging.TraceInformation("DesktopLockDetection::WindowEventLoop() exiting");
                }
            }
            catch (Exception ex)
            {
                Logging.TraceError("DesktopLockDetection::WindowEventLoop() exception [{0}{1}]", ex.Message, ex.StackTrace);
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///     Starts the object, begins a session change event loop
        /// </summary>
        /// <param name="callback">Callback for session change events</param>
        public void Start(SessionChangeDelegate callback)
        {
            _callback = callback;

            // Background thread, so the loop does not keep the process alive on shutdown.
            var t = new Thread(WindowEventLoop)
            {
                IsBackground = true
            };

            // HwndSource needs an STA thread, and the apartment state must be set before Start.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        ///     Shuts down the session change events
        /// </summary>
        public void Stop()
        {
            // Application.Exit ends every message loop in the process, not only the one started
            // here.
            Application.Exit();
        }

        /// <summary>
        ///     Disconnects the given session through WFDisconnectSession in Wfapi.dll.
        /// </summary>
        /// <param name="sessionId">Logged on user session identifier</param>
        /// <returns>True on success</returns>
        public bool DisconnectSession(uint sessionId)
        {
            var wfapiLib = IntPtr.Zero;
            Logging.TraceInformation("DesktopLockDetection::DisconnectSession called [SessionId: {0}]", sessionId);
            try
            {

                //Try both the 64-bit and 32-bit install locations to find Wfapi.dll
                string programFilesDir64 = null;
                string programFilesDir32 = null;
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(InstallHiveLocation))
                    {
                        if (key != null)
                        {
                            programFilesDir64 = (string) key.GetValue(InstallValue);
                        }
                    }

                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(InstallHiveLocation32))
                    {
                        if (key != null)
                        {
                            programFilesDir32 = (string) key.GetValue(InstallValue);
                        }
                    }
                }
                catch (Exception)
                {
                    // Registry lookup failures are ignored
                }

                // Wfapi64.dll is tried before Wfapi.dll, and for each name the 64-bit install
                // folder comes before the 32-bit one; the first library that loads is used.
                foreach (var path in _wfapiPaths)
                {
                    // Possible to have different path in registry
                    if (programFilesDir64 != null)
                    {
                        wfapiLib = NativeMethods.LoadLibraryEx(programFilesDir64 + path, IntPtr.Zero, 0);
                        if (wfapiLib != IntPtr.Zero)
                        {
                            break;
                        }
                    }

                    if (programFilesDir32 != null)
                    {
                        wfapiLib = NativeMethods.LoadLibraryEx(programFilesDir32 + path, IntPtr.Zero, 0);
                        if (wfapiLib != IntPtr.Zero)
                        {
                            break;
                        }
                    }
                }

                if (wfapiLib == IntPtr.Zero)
                {
                    Logging.TraceError("DesktopLockDetection::DisconnectSession Could not find wfapi.dll");
                    return false;
                }

                var disconnectSessionAddress = NativeMethods.GetProcAddress(wfapiLib, "WFDisconnectSession");
                if (disconnectSessionAddress == IntPtr.Zero)
                {
                    Logging.TraceError("DesktopLockDetection::DisconnectSession Could not find wfapi.dll::WFDisconnectSession");
                    return false;
                }

                var disconnectSession =
                    (NativeMethods.WfDisconnectSessionDelegate)
                    Marshal.GetDelegateForFunctionPointer(disconnectSessionAddress,
                                                          typeof(NativeMethods.WfDisconnectSessionDelegate));
                
                // First argument IntPtr.Zero is passed as the server handle. Only a return of 1
                // counts as success.
                var result = disconnectSession(IntPtr.Zero, sessionId, 0);

                Logging.TraceInformation("DesktopLockDetection::DisconnectSession WFDisconnectSessionCall returned {0}", result);
                return result == 1;
            }
            finally
            {
                // The library is freed after the call, so the delegate must not be kept past this
                // method.
                if (wfapiLib != IntPtr.Zero)
                {
                    NativeMethods.FreeLibrary(wfapiLib);
                }
            }
        }

        #endregion
    }
}
