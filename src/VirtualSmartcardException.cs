namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    using System;
    using System.Globalization;

    /// <summary>
    /// A refused or failed virtual smart card request.
    /// </summary>
    [Serializable]
    public class VirtualSmartcardException : Exception
    {
        public enum ErrorCodes
        {
            AccessDenied
        }

        public VirtualSmartcardException(string message) : base(message)
        {
        }

        public VirtualSmartcardException(ErrorCodes code, string format, params object[] args) : base(string.Format(CultureInfo.InvariantCulture, format, args))
        {
            ErrorCode = code;
        }

        public ErrorCodes ErrorCode { get; private set; }
    }
}
