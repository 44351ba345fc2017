/*
 * Impersonates a Windows user on the current thread by logging on with given credentials,
 * duplicating the token at impersonation level and wrapping it in a WindowsIdentity.
 * ImpersonateUser must come before RevertImpersonation, which closes both tokens and undoes the
 * context. Errors are returned as message strings taken from the last Win32 error or a caught
 * exception.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace AgentSetup
{
    class UserImpersonation
    {
        const int LOGON32_LOGON_INTERACTIVE = 2;
        const int LOGON32_LOGON_NETWORK = 3;
        const int LOGON32_LOGON_BATCH = 4;
        const int LOGON32_LOGON_SERVICE = 5;
        const int LOGON32_LOGON_UNLOCK = 7;
        const int LOGON32_LOGON_NEW_CREDENTIALS = 9;

        const int LOGON32_PROVIDER_DEFAULT = 0;
        const int LOGON32_PROVIDER_WINNT35 = 1;
        const int LOGON32_PROVIDER_WINNT40 = 2;
        const int LOGON32_PROVIDER_WINNT50 = 3;
        /// <summary>
        /// Non-null only while an impersonation started by ImpersonateUser is active.
        /// </summary>
        WindowsImpersonationContext impersonationContext;

        /// <summary>
        /// The member order gives Impersonation the value 2, which is passed to DuplicateToken as
        /// the requested level.
        /// </summary>
        enum SecurityImpersonationLevel
        {
            Anonymous,
            Identification,
            Impersonation,
            Delegation
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string lpszUserName, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DuplicateToken(IntPtr hUserToken, int ImpersonationLevel, ref IntPtr hImpersonationToken);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Token handles from LogonUser and DuplicateToken; zero means not held, which
        /// RevertImpersonation relies on.
        /// </summary>
        private IntPtr tokenHandle = IntPtr.Zero;
        private IntPtr dupeTokenHandle = IntPtr.Zero;

        public UserImpersonation()
        {
           
        }

        internal string ImpersonateUser(string loginDomain, string loginUser, string loginPwd)
        {
            string err = string.Empty;
            try
            {
                // Uses an interactive logon with the default provider; a false return or a zero
                // handle produces the Win32 error message instead of throwing.
                if (LogonUser(loginUser, loginDomain, loginPwd, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out tokenHandle) && tokenHandle != IntPtr.Zero)
                {
                    if (DuplicateToken(tokenHandle, (int)SecurityImpersonationLevel.Impersonation, ref dupeTokenHandle) && dupeTokenHandle != IntPtr.Zero)
                    {
                        // From here the calling thread acts as the logged-on user until
                        // RevertImpersonation calls Undo.
                        impersonationContext = new WindowsIdentity(dupeTokenHandle).Impersonate();
                    }
                    else
                    { err = new Win32Exception(Marshal.GetLastWin32Error()).Message; }
                }
                else
                { err = new Win32Exception(Marshal.GetLastWin32Error()).Message; }

            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
            return err;
        }

        internal String RevertImpersonation() // Stop Impersonate
        {
            string err = string.Empty;
            try
            {
                // Both handles are closed before the context is undone. The handle fields are
                // reset, so a second call does not close the same values again.
                if (tokenHandle != IntPtr.Zero)
                {
                    CloseHandle(tokenHandle);
                    tokenHandle = IntPtr.Zero;
                }

                if (dupeTokenHandle != IntPtr.Zero)
                {
                    CloseHandle(dupeTokenHandle);
                    dupeTokenHandle = IntPtr.Zero;
                }

                if (impersonationContext != null)
                {
                    impersonationContext.Undo();
                    impersonationContext = null;
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
            return err;
        }

        /// <summary>
        /// Only suppresses finalization for this object; tokens and the impersonation context are
        /// released by RevertImpersonation.
        /// </summary>
        internal void ReleaseResources()
        {
            try
            {
                GC.SuppressFinalize(this);
            }
            catch  { }
        }
    }
}
