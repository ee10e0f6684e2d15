/*
 * Runs code under other credentials. Impersonate logs on with the stored domain, user name and
 * password, duplicates the resulting token and impersonates it on the calling thread. Dispose
 * reverts that and releases the handles. Construct, call Impersonate, then Dispose when the
 * impersonated work is done; Dispose also works when Impersonate was never called or threw, since
 * every release is guarded.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ServiceController
{
    internal sealed class ImpersonateUser : IDisposable
    {
        private readonly string domain;
        private readonly string username;
        private readonly string password;
        private WindowsIdentity windowsIdentity;
        private WindowsImpersonationContext impersonationContext;

        /// <summary>
        /// Raw handles from LogonUser and DuplicateToken; IntPtr.Zero means not obtained, which
        /// Dispose checks before closing each.
        /// </summary>
        private IntPtr token = IntPtr.Zero;
        private IntPtr tokenDuplicate = IntPtr.Zero;

        public ImpersonateUser(string domain, string username, string password)
        {
            this.domain = domain;
            this.username = username;
            this.password = password;
        }

        public void Dispose()
        {
            // Undo comes first so the thread returns to its previous identity before the identity
            // and the handles behind it are released.
            impersonationContext?.Undo();
            windowsIdentity?.Dispose();

            if (token != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(token);
            }

            if (tokenDuplicate != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(tokenDuplicate);
            }
        }

        public void Impersonate()
        {
            // logon type: new credentials, provider: WinNT50
            if (!NativeMethods.LogonUser(username, domain, password,
                9,
                3,
                out token))
            {
                int errorCode = Marshal.GetLastWin32Error();
                string errorMessage = new System.ComponentModel.Win32Exception(errorCode).Message;
                throw new Exception("LogonUser() failed with error " + errorCode + " : " + errorMessage);
            }

            // impersonation level: SecurityImpersonation
            if (NativeMethods.DuplicateToken(token, 2, out tokenDuplicate))
            {
                windowsIdentity = new WindowsIdentity(tokenDuplicate);
                impersonationContext = windowsIdentity.Impersonate();
            }
        }
    }
}
