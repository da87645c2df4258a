// Stand-in for the federated authentication server client of the maker's library
// Obrotro.Authentication.UserCredentialServices: the server's virtual smart card contracts, the
// policy-checked server lookup and the remote KSP policy check. Only the members the agent calls
// are here.
namespace Obrotro.Authentication.UserCredentialServices
{
    using System;
    using System.Linq;
    using System.ServiceModel;

    using Microsoft.Win32;

    /// <summary>
    /// Private-key operations of the federated authentication server, version 1.
    /// </summary>
    [ServiceContract]
    public interface IVirtualSmartcard
    {
        /// <summary>
        /// Claims the API version that the caller speaks; gives the version the server uses.
        /// </summary>
        [OperationContract]
        int GetVirtualSmartcardVersionNumber(int clientVersion);

        /// <summary>
        /// Signs a hash with PKCS#1 padding; hashAlgorithm is an ALG_ID.
        /// </summary>
        [OperationContract]
        byte[] VirtualSmartcardSignHash(string handle, string thumbprint, int paddingType, int hashAlgorithm, byte[] hash);

        /// <summary>
        /// Decrypts data encrypted to the certificate's key with PKCS#1 padding.
        /// </summary>
        [OperationContract]
        byte[] VirtualSmartcardDecryptData(string handle, string thumbprint, int pinType, int flags, int paddingType, byte[] data);
    }

    /// <summary>
    /// Private-key operations of the federated authentication server, version 2: the scheme is
    /// named in JSON, for example {"Padding":"PSS","Hash":"SHA256"}.
    /// </summary>
    [ServiceContract]
    public interface IVirtualSmartcard2
    {
        [OperationContract]
        int GetVirtualSmartcardVersionNumber(int clientVersion);

        [OperationContract]
        byte[] VirtualSmartcardSignHash2(string handle, string thumbprint, string jsonParams, byte[] hash);

        [OperationContract]
        byte[] VirtualSmartcardDecryptData2(string handle, string thumbprint, string jsonParams, byte[] data);
    }

    public enum IVirtualSmartcardPaddingType
    {
        Default
    }

    public static class PkcsCicCredentialProvider
    {
        public enum PinType
        {
            UserPin
        }
    }

    /// <summary>
    /// A federated authentication server that the credential service policy lists.
    /// </summary>
    public class FederatedAuthenticationServer
    {
        public const string UserCredentialServiceHive = @"Software\Policies\Obrotro\Authentication\UserCredentialService";

        /// <summary>
        /// REG_MULTI_SZ of the server addresses (host:port) the user's credentials may be used
        /// with.
        /// </summary>
        public const string Addresses = "Addresses";

        private FederatedAuthenticationServer(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }

        /// <summary>
        /// Gives the server at the address, or null when the policy does not list it.
        /// </summary>
        public static FederatedAuthenticationServer Get(string address)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(UserCredentialServiceHive))
            {
                var listed = key?.GetValue(Addresses) as string[] ?? new string[0];

                return address != null && listed.Contains(address, StringComparer.OrdinalIgnoreCase) ? new FederatedAuthenticationServer(address) : null;
            }
        }

        public ChannelFactory<IVirtualSmartcard> GetVirtualSmartcard()
        {
            return GetVirtualSmartcard<IVirtualSmartcard>();
        }

        /// <summary>
        /// A factory for the contract at the server's virtual smart card endpoint,
        /// net.tcp://address/VirtualSmartcard.
        /// </summary>
        public ChannelFactory<T> GetVirtualSmartcard<T>()
        {
            return new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + Address + "/VirtualSmartcard"));
        }
    }

    /// <summary>
    /// The credential services' view of the virtual smart card policy.
    /// </summary>
    public static class Configuration
    {
        public const string VirtualSmartcardHive = @"Software\Policies\Obrotro\Authentication\VirtualSmartcard";

        /// <summary>
        /// DWORD: non-zero turns the remote KSP and its JSON-based operations on.
        /// </summary>
        public const string RemoteKsp = "RemoteKsp";

        /// <summary>
        /// Throws unless the remote KSP policy is on.
        /// </summary>
        public static void CheckIfRemoteKspIsEnabled()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(VirtualSmartcardHive))
            {
                if (!(key?.GetValue(RemoteKsp) is int value) || value == 0)
                {
                    throw new InvalidOperationException("The remote KSP is not enabled by policy");
                }
            }
        }
    }
}
