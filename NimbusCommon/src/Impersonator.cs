/*
 * Wraps a Win32 LogonUser token and a WindowsImpersonationContext so the current thread acts as
 * another account, typically inside a using block. Dispose reverts the thread first and then
 * closes the token.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace NimbusCommon
{
    /// <summary>
    /// Logs on as the given account and runs the calling thread as that account until disposed.
    /// Construction fails (Win32Exception) when the logon is refused.
    /// </summary>
    public class Impersonator : IDisposable
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private IntPtr m_token = IntPtr.Zero;
        private WindowsImpersonationContext m_context;

        public Impersonator(string userName, string domainName, string password)
        {
            // Interactive logon with the default provider; on refusal the code from
            // GetLastWin32Error becomes the exception.
            if (!LogonUser(userName, domainName, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out m_token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                m_context = WindowsIdentity.Impersonate(m_token);
            }
            catch
            {
                // If Impersonate throws, the token already obtained is closed before the exception
                // is rethrown.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // Undo comes before CloseHandle, and both fields are reset, so a second Dispose does
            // nothing.
            if (m_context != null) { m_context.Undo(); m_context = null; }
            if (m_token != IntPtr.Zero) { CloseHandle(m_token); m_token = IntPtr.Zero; }
        }
    }
}
