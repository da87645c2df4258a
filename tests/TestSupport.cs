using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Obrotro.Authentication.CredentialServerStandIn;
using Obrotro.Authentication.UserCredentialServices;
using Obrotro.Authentication.VirtualSmartcard.Agent;
using Xunit;

// The consent cache, the contexts, the certificate store and the registry are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.Authentication.VirtualSmartcard.Agent.Tests
{
    /// <summary>
    /// Sets HKLM policy values for one test and puts the earlier values back after it.
    /// </summary>
    public abstract class PolicyTest : IDisposable
    {
        private readonly List<Action> _restore = new List<Action>();

        public static string TestFile(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

        /// <summary>
        /// Sets a value of the virtual smart card policy; null deletes it.
        /// </summary>
        protected void SetPolicy(string name, object value, string hive = Configuration.VirtualSmartcardHive)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(hive))
            {
                var earlier = key.GetValue(name);
                var kind = earlier == null ? RegistryValueKind.Unknown : key.GetValueKind(name);
                _restore.Add(() => Write(hive, name, earlier, kind));
            }

            Write(hive, name, value, value is string[] ? RegistryValueKind.MultiString : value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
        }

        public virtual void Dispose()
        {
            _restore.Reverse();
            _restore.ForEach(restore => restore());
        }

        private static void Write(string hive, string name, object value, RegistryValueKind kind)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(hive))
            {
                if (value == null)
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, value, kind);
                }
            }
        }
    }

    /// <summary>
    /// The server stand-ins on a free loopback port, with the user's certificate.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        public StandInFixture()
        {
            // SecurityPrompt's first picture path is relative; where it names no file, Mono's first
            // download ends at once instead of overlapping the second (see MonoImageLoad).
            Directory.SetCurrentDirectory(Path.GetTempPath());

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Address = "localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Server = new StandInServer(Address, PolicyTest.TestFile("user.pfx"));
            Server.Start();
        }

        public string Address { get; }

        public StandInServer Server { get; }

        public X509Certificate2 PublicCertificate => new X509Certificate2(Server.Certificate.RawData);

        public string Thumbprint => Server.Certificate.Thumbprint;

        public void Dispose() => Server.Dispose();
    }

    [CollectionDefinition(Name)]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
        public const string Name = "Server stand-ins";
    }

    /// <summary>
    /// A test against the stand-ins: the user's certificate in the store, its server listed, and
    /// every policy value the run reads set.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public abstract class StandInTest : PolicyTest
    {
        private static int _nextProcessId = 1000;

        protected StandInTest(StandInFixture fixture)
        {
            Fixture = fixture;
            SetPolicy(FederatedAuthenticationServer.Addresses, new[] { fixture.Address }, FederatedAuthenticationServer.UserCredentialServiceHive);
            SetPolicy(Configuration.VirtualSmartcardConsentScope, "NoConsentRequired");
            SetPolicy(Configuration.VirtualSmartcardConsentTimeout, "-1");
            SetPolicy(Configuration.VirtualSmartcardRemoteKsp, 0);
            UpdateStore(store => store.Add(fixture.PublicCertificate));
        }

        protected StandInFixture Fixture { get; }

        /// <summary>
        /// A process id that no earlier test used, so no consent is cached for it.
        /// </summary>
        protected static int NewProcessId() => Interlocked.Increment(ref _nextProcessId);

        protected void RemoveCertificateFromStore() => UpdateStore(store => store.Remove(Fixture.PublicCertificate));

        public override void Dispose()
        {
            RemoveCertificateFromStore();
            base.Dispose();
        }

        private static void UpdateStore(Action<X509Store> update)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            update(store);
            store.Close();
        }
    }

    public static class MonoImageLoad
    {
        /// <summary>
        /// SecurityPrompt sets its picture's ImageLocation twice. Windows loads the picture when it
        /// paints; Mono starts a download at each set and, about once in a hundred, refuses the
        /// second while the first still runs. Runs the action again then.
        /// </summary>
        public static T Retry<T>(Func<T> action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return action();
                }
                catch (NotSupportedException e) when (attempt < 5 && e.StackTrace.Contains("PictureBox.LoadAsync"))
                {
                }
            }
        }
    }

    /// <summary>
    /// Clicks a button on each consent dialog that the code under test shows, and counts them.
    /// </summary>
    public sealed class ConsentClicker : IDisposable
    {
        private readonly HashSet<Form> _clicked = new HashSet<Form>();
        private readonly Thread _thread;
        private volatile bool _stopped;

        public ConsentClicker(string buttonName)
        {
            _thread = new Thread(() => Run(buttonName)) { IsBackground = true };
            _thread.Start();
        }

        public int Prompts => _clicked.Count;

        public void Dispose()
        {
            _stopped = true;
            _thread.Join();
        }

        private void Run(string buttonName)
        {
            while (!_stopped)
            {
                try
                {
                    var prompts = Application.OpenForms.OfType<SecurityPrompt>().ToList();
                    // A dialog stays counted once but is clicked until it closes, since a click that
                    // comes before the dialog can take focus is dropped.
                    foreach (var prompt in prompts.Where(form => form.Visible))
                    {
                        _clicked.Add(prompt);
                        prompt.Invoke((Action)(() => ((Button)prompt.Controls[buttonName]).PerformClick()));
                    }
                }
                catch (InvalidOperationException)
                {
                    // The form list changed while it was read, or the dialog closed; look again.
                }

                Thread.Sleep(50);
            }
        }
    }
}
