/*
 * Reads the Terminal Services session id from a Windows token, either the current process's or a
 * given identity's, and throws VirtualSmartcardException when the token cannot be queried.
 */
namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Security.Principal;

    /// <summary>
    /// Provides helper methods
    /// </summary>
    public static class Utils
    {
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Can't dispose CUR")]
        public static int GetSessionId()
        {
            // The identity is disposed once its session id has been read.
            using (var cur = WindowsIdentity.GetCurrent())
            {
                return GetSessionId(cur);
            }
        }

        /// <summary>
        /// Gets the Terminal Services session ID for the specified identity. 
        /// </summary>
        /// <param name="identity">Token identity</param>
        /// <returns>The Terminal Services session identifier of the token</returns>
        /// <exception cref="VirtualSmartcardException"/>
        public static int GetSessionId(WindowsIdentity identity)
        {
            var ptr = IntPtr.Zero;
            int returnLength;
            try
            {
                // Four bytes, the size of the DWORD that TokenSessionId returns.
                ptr = Marshal.AllocCoTaskMem(sizeof(int));

                if (!NativeMethods.GetTokenInformation(identity.Token, NativeMethods.TokenInformationClass.TokenSessionId, ptr, sizeof(int), out returnLength))
                {
                    throw new VirtualSmartcardException("Access Denied: [Session: <error retrieving TokenSessionId>]");
                }

                // returnLength is reused here to hold the session id read from the buffer, not the
                // byte count.
                returnLength = Marshal.ReadInt32(ptr);
            }
            finally
            {
                // Frees the buffer on both the success and the failure paths.
                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
            return returnLength;

        }
    }
}
