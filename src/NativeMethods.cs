/*
 * Gathers the library's Win32 signatures and the constants they take, grouped by the kind of
 * handle they work on. Service calls take the handle from OpenSCManager and then OpenService, and
 * they report failure by a false or zero result, with the error kept by SetLastError for
 * Win32Exception to read. The LSA calls work on a policy handle from LsaOpenPolicy and return an
 * NTSTATUS code that is zero on success, leaving no last error; a failure code becomes a Win32
 * error through LsaNtStatusToWinError. The token calls serve privilege adjustment and logging on
 * under other credentials.
 */
using System;
using System.Runtime.InteropServices;

namespace ServiceController
{
    /// <summary>
    /// Declarations of the advapi32 and kernel32 functions, types and status codes the library
    /// calls. Strings are UTF-16, so the W entry points are used.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// LSA account rights and privileges. Members are passed to Windows and parsed back by
        /// name, so each one is spelled exactly as Windows spells it.
        /// </summary>
        public enum Rights
        {
            /// <summary>
            /// Each member's number follows declaration order, from 0 here up to 45 for
            /// SeServiceLogonRight. Only the names reach Windows, but sorting a sequence of Rights
            /// uses these numbers.
            /// </summary>
            SeAssignPrimaryTokenPrivilege,
            SeAuditPrivilege,
            SeBackupPrivilege,
            SeChangeNotifyPrivilege,
            SeCreateGlobalPrivilege,
            SeCreatePagefilePrivilege,
            SeCreatePermanentPrivilege,
            SeCreateSymbolicLinkPrivilege,
            SeCreateTokenPrivilege,
            SeDebugPrivilege,
            SeDelegateSessionUserImpersonatePrivilege,
            SeEnableDelegationPrivilege,
            SeImpersonatePrivilege,
            SeIncreaseBasePriorityPrivilege,
            SeIncreaseQuotaPrivilege,
            SeIncreaseWorkingSetPrivilege,
            SeLoadDriverPrivilege,
            SeLockMemoryPrivilege,
            SeMachineAccountPrivilege,
            SeManageVolumePrivilege,
            SeProfileSingleProcessPrivilege,
            SeRelabelPrivilege,
            SeRemoteShutdownPrivilege,
            SeRestorePrivilege,
            SeSecurityPrivilege,
            SeShutdownPrivilege,
            SeSyncAgentPrivilege,
            SeSystemEnvironmentPrivilege,
            SeSystemProfilePrivilege,
            SeSystemtimePrivilege,
            SeTakeOwnershipPrivilege,
            SeTcbPrivilege,
            SeTimeZonePrivilege,
            SeTrustedCredManAccessPrivilege,
            SeUndockPrivilege,
            SeUnsolicitedInputPrivilege,
            /// <summary>
            /// From here on the members are logon rights rather than privileges; LSA keeps both
            /// kinds in one list per account, so the rights calls take and return either.
            /// </summary>
            SeBatchLogonRight,
            SeDenyBatchLogonRight,
            SeDenyInteractiveLogonRight,
            SeDenyNetworkLogonRight,
            SeDenyRemoteInteractiveLogonRight,
            SeDenyServiceLogonRight,
            SeInteractiveLogonRight,
            SeNetworkLogonRight,
            SeRemoteInteractiveLogonRight,
            SeServiceLogonRight
        }

        [Flags]
        public enum SCM_ACCESS : uint
        {
            SC_MANAGER_CONNECT = 0x0001,
            /// <summary>
            /// SC_MANAGER_ALL_ACCESS already includes SC_MANAGER_CONNECT, because bit 0x0001 is set
            /// in 0xF003F.
            /// </summary>
            SC_MANAGER_ALL_ACCESS = 0xF003F
        }

        /// <summary>
        /// Both rights are asked for together when a service is opened, so one handle can both read
        /// and change the configuration.
        /// </summary>
        public const uint SERVICE_QUERY_CONFIG = 0x0001;
        public const uint SERVICE_CHANGE_CONFIG = 0x0002;
        /// <summary>
        /// This is the uint with all 32 bits set; ChangeServiceConfig keeps a numeric setting as it
        /// is when given this value.
        /// </summary>
        public const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

        /// <summary>
        /// These are NTSTATUS values: a leading 8 marks a warning and a leading C an error. They
        /// are uint because the top bit is set. LsaNtStatusToWinError takes an int, so passing one
        /// needs an unchecked cast, which turns 0xC0000022 into -1073741790.
        /// </summary>
        public const uint STATUS_NO_MORE_ENTRIES = 0x8000001A;
        public const uint STATUS_NO_MEMORY = 0xC0000017;
        public const uint STATUS_ACCESS_DENIED = 0xC0000022;
        public const uint STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034;
        public const uint STATUS_INSUFFICIENT_RESOURCES = 0xC000009A;

        /// <summary>
        /// Pack = 1 matches a TOKEN_PRIVILEGES with one entry: Count (4 bytes), Luid (8) and Attr
        /// (4) lie back to back in 16 bytes. Default packing would align the long to 8 and make the
        /// struct 24 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LSA_OBJECT_ATTRIBUTES
        {
            /// <summary>
            /// The pointer fields make this 48 bytes on 64-bit, with padding after each int, and 24
            /// bytes on 32-bit; Marshal.SizeOf gives the right size for either.
            /// </summary>
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public int Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LSA_UNICODE_STRING
        {
            /// <summary>
            /// Both lengths count bytes, not characters, and Length leaves out the terminating
            /// null: for SeServiceLogonRight, 19 characters, Length is 38. As ushort they cap a
            /// string at 32767 characters.
            /// </summary>
            public ushort Length;
            public ushort MaximumLength;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LSA_ENUMERATION_INFORMATION
        {
            /// <summary>
            /// LsaEnumerateAccountsWithUserRight returns an array of these, each one pointer wide,
            /// so entry i starts i * IntPtr.Size bytes into the buffer.
            /// </summary>
            public IntPtr PSid;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct QUERY_SERVICE_CONFIG
        {
            /// <summary>
            /// Marshal.PtrToStructure fills this from the buffer QueryServiceConfig writes. The
            /// string fields point into that same buffer and are turned into managed strings during
            /// the read, so the buffer can be freed afterwards.
            /// </summary>
            public uint dwServiceType;
            /// <summary>
            /// Holds the number that WindowsServiceStartupTypes mirrors, from 0 for Boot to 4 for
            /// Disabled.
            /// </summary>
            public uint dwStartType;
            public uint dwErrorControl;
            public string lpBinaryPathName;
            public string lpLoadOrderGroup;
            public uint dwTagId;
            public string lpDependencies;
            public string lpServiceStartName;
            public string lpDisplayName;
        }

        /// <summary>
        /// A null machine name means the local computer, and a failure returns IntPtr.Zero.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        /// <summary>
        /// Service type, start type and error control are taken as int. The returned handle is
        /// IntPtr.Zero on failure; otherwise it is closed with CloseServiceHandle.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName,
            uint dwDesiredAccess, int dwServiceType, int dwStartType, int dwErrorControl, string lpBinaryPathName,
            string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

        /// <summary>
        /// Unlike its neighbours this takes a SafeHandle, so the marshaler keeps the handle alive
        /// during the call while the caller still owns and disposes it.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteService(SafeHandle hService);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseServiceHandle(IntPtr hSCObject);

        /// <summary>
        /// A buffer too small for the configuration and its strings makes the call fail and sets
        /// pcbBytesNeeded to the size needed.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool QueryServiceConfig(IntPtr hService, IntPtr lpServiceConfig, uint cbBufSize, out uint pcbBytesNeeded);

        /// <summary>
        /// A null string leaves its setting unchanged, just as SERVICE_NO_CHANGE does for a number.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ChangeServiceConfig(IntPtr hService, uint dwServiceType, uint dwStartType, uint dwErrorControl,
            string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies,
            string lpServiceStartName, string lpPassword, string lpDisplayName);

        /// <summary>
        /// A null SystemName opens the local policy, and a one-element array names another machine.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern uint LsaOpenPolicy(LSA_UNICODE_STRING[] SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,
            int AccessMask, out IntPtr PolicyHandle);

        [DllImport("advapi32.dll")]
        public static extern uint LsaAddAccountRights(IntPtr PolicyHandle, IntPtr AccountSid, LSA_UNICODE_STRING[] UserRights, uint CountOfRights);

        /// <summary>
        /// AllRights is a one-byte BOOLEAN, hence U1. When it is true the listed rights are ignored
        /// and the account loses every right.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern uint LsaRemoveAccountRights(IntPtr PolicyHandle, IntPtr AccountSid,
            [MarshalAs(UnmanagedType.U1)] bool AllRights, LSA_UNICODE_STRING[] UserRights, uint CountOfRights);

        /// <summary>
        /// UserRights comes back as an LSA-allocated array of LSA_UNICODE_STRING, which
        /// LsaFreeMemory releases.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern uint LsaEnumerateAccountRights(IntPtr PolicyHandle, IntPtr AccountSid, out IntPtr UserRights, out ulong CountOfRights);

        /// <summary>
        /// When no account holds the right, the call returns STATUS_NO_MORE_ENTRIES instead of
        /// success.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern uint LsaEnumerateAccountsWithUserRight(IntPtr PolicyHandle, LSA_UNICODE_STRING[] UserRights,
            out IntPtr EnumerationBuffer, out ulong CountReturned);

        /// <summary>
        /// Frees only buffers returned by the LSA calls, not memory from Marshal.AllocHGlobal.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern uint LsaFreeMemory(IntPtr Buffer);

        [DllImport("advapi32.dll")]
        public static extern uint LsaClose(IntPtr ObjectHandle);

        [DllImport("advapi32.dll")]
        public static extern uint LsaNtStatusToWinError(int Status);

        /// <summary>
        /// Given GetCurrentProcess's pseudo-handle, this opens the calling process's own token; the
        /// handle it fills is closed with CloseHandle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, ref IntPtr TokenHandle);

        /// <summary>
        /// Looks up the LUID for a privilege name such as SeBackupPrivilege; a null system name
        /// looks it up on the local computer.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, ref long lpLuid);

        /// <summary>
        /// This call can return true without granting the privilege; only the last error,
        /// ERROR_NOT_ALL_ASSIGNED (1300), shows that.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AdjustTokenPrivileges(IntPtr TokenHandle, [MarshalAs(UnmanagedType.Bool)] bool DisableAllPrivileges,
            ref TokPriv1Luid NewState, int BufferLength, IntPtr PreviousState, IntPtr ReturnLength);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        /// <summary>
        /// The int is a SECURITY_IMPERSONATION_LEVEL number, 2 for SecurityImpersonation; the copy
        /// is a separate handle that must be closed too.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DuplicateToken(IntPtr ExistingTokenHandle, int SECURITY_IMPERSONATION_LEVEL, out IntPtr DuplicateTokenHandle);

        /// <summary>
        /// Returns a pseudo-handle, which needs no closing.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        // No SetLastError here: TokenManipulator reads AdjustTokenPrivileges' last error after
        // closing the token, and a successful CloseHandle leaves it as it was.
        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
