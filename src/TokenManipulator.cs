/*
 * Enables or disables one named privilege in the current process token. Each method opens the
 * token, looks up the privilege's LUID from the enum member name, applies a single-entry
 * TokPriv1Luid with AdjustTokenPrivileges and closes the token. It then throws a Win32Exception if
 * the last Win32 error is non-zero. The privilege must already be present in the token, since
 * adjusting only changes whether it is enabled.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ServiceController
{
    public sealed class TokenManipulator
    {
        public static void AddPrivilege(NativeMethods.Rights privilege)
        {
            IntPtr hproc = NativeMethods.GetCurrentProcess();
            IntPtr htok = IntPtr.Zero;
            // adjust privileges and query
            NativeMethods.OpenProcessToken(hproc, 0x28, ref htok);
            NativeMethods.TokPriv1Luid tp;
            tp.Count = 1;
            tp.Luid = 0;
            // enabled
            tp.Attr = 2;
            // ToString yields the enum member name, e.g. SeServiceLogonRight, which is looked up
            // on the local system because the system name is null.
            NativeMethods.LookupPrivilegeValue(null, privilege.ToString(), ref tp.Luid);
            NativeMethods.AdjustTokenPrivileges(htok, false, ref tp,
                Marshal.SizeOf<NativeMethods.TokPriv1Luid>(tp),
                IntPtr.Zero, IntPtr.Zero);
            NativeMethods.CloseHandle(htok);
            if (Marshal.GetLastWin32Error() != 0)
            {
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// Same steps as AddPrivilege, but attribute 0 disables the privilege without removing it
        /// from the token, so AddPrivilege can enable it again later.
        /// </summary>
        public static void RemovePrivilege(NativeMethods.Rights privilege)
        {
            IntPtr hproc = NativeMethods.GetCurrentProcess();
            IntPtr htok = IntPtr.Zero;
            // adjust privileges and query
            NativeMethods.OpenProcessToken(hproc, 0x28, ref htok);
            NativeMethods.TokPriv1Luid tp;
            tp.Count = 1;
            tp.Luid = 0;
            // disabled
            tp.Attr = 0;
            NativeMethods.LookupPrivilegeValue(null, privilege.ToString(), ref tp.Luid);
            NativeMethods.AdjustTokenPrivileges(htok, false, ref tp,
                Marshal.SizeOf<NativeMethods.TokPriv1Luid>(tp),
                IntPtr.Zero, IntPtr.Zero);
            NativeMethods.CloseHandle(htok);
            if (Marshal.GetLastWin32Error() != 0)
            {
                throw new Win32Exception();
            }
        }
    }
}
