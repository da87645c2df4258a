namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    using Obrotro.Authentication.UserCredentialServices.Tracing;

    /// <summary>
    ///     Static log writer (mustn't be !)
    /// </summary>
    public class Logging : SecurityLoggingBase<CdfModule>
    {
        /// <summary>
        /// Protected constructor, so the class is only used through its inherited static members.
        /// </summary>
        protected Logging()
        {
        }
    }
}
