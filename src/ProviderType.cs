namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    /// <summary>
    /// CryptoAPI provider types.
    /// </summary>
    public enum ProviderType
    {
        /// <summary>
        /// PROV_RSA_FULL
        /// </summary>
        RsaFull = 1
    }
}
