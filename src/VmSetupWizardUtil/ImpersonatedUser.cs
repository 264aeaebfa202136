/*
 * Logs a Windows user on with a password and switches the calling thread to that user's identity.
 * The thread stays that user until the caller undoes the returned context. A failed logon throws,
 * and the thread's identity is left unchanged.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace VmSetupWizardUtil
{
    /// <summary>
    /// Runs the calling thread as another Windows user.
    /// </summary>
    public static class ImpersonatedUser
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string strUserName, string strDomain, string strPassword, int nLogonType,
                                             int nLogonProvider, out IntPtr hToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hHandle);

        /// <summary>
        /// Logs the user (DOMAIN\user or user) on and impersonates it until the returned context is undone.
        /// Throws when the logon fails.
        /// </summary>
        public static WindowsImpersonationContext ImpersonateUser(string strUserName, string strPassword)
        {
            // "." means the local machine's accounts; a name like CORP\svc is split at its first
            // backslash into domain CORP and user svc.
            string strDomain = ".";
            int nSlash = strUserName.IndexOf('\\');
            if (nSlash >= 0)
            {
                strDomain = strUserName.Substring(0, nSlash);
                strUserName = strUserName.Substring(nSlash + 1);
            }

            IntPtr hToken;
            if (!LogonUser(strUserName, strDomain, strPassword, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out hToken))
            {
                // SetLastError on the import keeps the logon's error code readable here.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                return WindowsIdentity.Impersonate(hToken);
            }
            finally
            {
                // Runs whether or not Impersonate throws, so the logon token's handle is closed
                // either way.
                CloseHandle(hToken);
            }
        }
    }
}
