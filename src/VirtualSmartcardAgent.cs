namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    using System;
    using System.IO.Pipes;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Windows.Forms;

    using Obrotro.Authentication.UserCredentialServices;

    using Microsoft.Win32;

    /// <summary>
    /// The agent's start, and its requests to the local credential service.
    /// </summary>
    public static class VirtualSmartcardAgent
    {
        /// <summary>
        /// The local credential service's pipe.
        /// </summary>
        public const string CredentialServicePipeName = "Obrotro_UserCredentialService";

        private const int CredentialServiceConnectTimeoutMilliseconds = 5000;

        private static readonly Random SyncRandom = new Random();

        /// <summary>
        /// Serves the session's pipe and keeps the user's in-session certificates installed while
        /// the policy enables the virtual smart card; disconnects the session on lock when the
        /// policy asks for it. Runs until the session ends.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            if (!Configuration.IsVirtualSmartcardEnabled())
            {
                Logging.TraceInformation("VirtualSmartcardAgent::Main the virtual smart card is disabled");
                return;
            }

            var pipeService = new CspPipeService();
            pipeService.Start();

            DesktopLockDetection lockDetection = null;
            if (Configuration.IsVirtualSmartcardDisconnectOnLock())
            {
                lockDetection = new DesktopLockDetection();
                lockDetection.Start((sessionId, sessionEvent) =>
                {
                    if (sessionEvent == DesktopLockDetection.SessionEvent.Lock)
                    {
                        lockDetection.DisconnectSession(sessionId);
                    }
                });
            }

            new Thread(SyncCertificatesLoop) { IsBackground = true }.Start();

            SystemEvents.SessionEnded += (sender, e) => Application.Exit();
            Application.Run();

            pipeService.Stop();
            lockDetection?.Stop();
            ManagedCertificates.ShutDown();
        }

        /// <summary>
        /// Asks the local credential service for an in-session handle to the certificate's key,
        /// for the given process.
        /// </summary>
        /// <param name="ucsAddress">Out: the federated authentication server that holds the key.</param>
        /// <param name="handle">Out: the in-session handle.</param>
        /// <returns>The service's error code; None on success.</returns>
        public static RequestSmartcardHandleMessage.ErrorCode RequestInSessionCertificateHandle(string thumbprint, int processId, string processName, out string ucsAddress, out string handle)
        {
            var reply = (RequestSmartcardHandleMessage)SendToCredentialService(new RequestSmartcardHandleMessage
            {
                CertificateThumbprint = thumbprint,
                ProcessId = processId,
                ProcessName = processName
            });

            ucsAddress = reply.ServerAddress;
            handle = reply.Handle;

            Logging.TraceInformation("VirtualSmartcardAgent::RequestInSessionCertificateHandle [Thumbprint: {0}][Error: {1}][Server: {2}]", thumbprint, reply.Error, ucsAddress);

            return reply.Error;
        }

        /// <summary>
        /// Installs the user's in-session certificates that the local credential service holds.
        /// A certificate that fails to install is logged and the rest go on.
        /// </summary>
        public static void SyncCertificates()
        {
            try
            {
                var reply = (RequestInSessionCertificatesMessage)SendToCredentialService(new RequestInSessionCertificatesMessage());

                Logging.TraceInformation("VirtualSmartcardAgent::SyncCertificates [Count: {0}]", reply.Certificates.Count);

                foreach (var rawCertificate in reply.Certificates)
                {
                    try
                    {
                        using (var certificate = new X509Certificate2(rawCertificate))
                        {
                            ManagedCertificates.InstallCertificate(certificate);
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.TraceError("VirtualSmartcardAgent::SyncCertificates install failed [{0}]", e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.TraceError("VirtualSmartcardAgent::SyncCertificates failed [{0}]", e.Message);
            }
        }

        /// <summary>
        /// Syncs at start, then again after a random wait between the policy's minimum and
        /// maximum interval.
        /// </summary>
        private static void SyncCertificatesLoop()
        {
            while (true)
            {
                SyncCertificates();

                Configuration.GetSyncIntervalMinutes(out var min, out var max);
                Thread.Sleep(TimeSpan.FromMinutes(min + (SyncRandom.NextDouble() * (max - min))));
            }
        }

        private static NamedPipeMessage SendToCredentialService(NamedPipeMessage request)
        {
            using (var pipe = new NamedPipeClientStream(".", CredentialServicePipeName, PipeDirection.InOut))
            {
                pipe.Connect(CredentialServiceConnectTimeoutMilliseconds);
                request.Serialize(pipe);
                pipe.Flush();

                return NamedPipeMessage.Deserialize(pipe);
            }
        }
    }
}
