using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ServiceController
{
    /// <summary>
    /// Helper class around the LSA (Local Security Authority) API, see
    /// http://msdn.microsoft.com/en-us/library/ms721839.aspx.
    /// </summary>
    /// <remarks>
    /// Note: Intentionally using forward declarations instead of MSDN C# sample
    /// code from http://msdn.microsoft.com/en-us/library/ms721882.aspx to avoid
    /// unnecessary code bloat.
    /// </remarks>
    public sealed class LsaWrapper : IDisposable
    {
        /// <summary>
        /// The constructor always requests POLICY_ALL_ACCESS. A caller without full policy access
        /// therefore gets UnauthorizedAccessException even when it only wants to enumerate.
        /// </summary>
        private enum Access : int
        {
            POLICY_READ = 0x20006,
            POLICY_ALL_ACCESS = 0x00F0FFF,
            POLICY_EXECUTE = 0X20801,
            POLICY_WRITE = 0X207F8
        }

        private IntPtr lsaHandle;

        /// <summary>
        /// Initializes a new instance of the LsaWrapper class and opens up a handle to the local LSA.
        /// </summary>
        public LsaWrapper()
            : this(null) { }

        /// <summary>
        /// Initializes a new instance of the LsaWrapper class and opens up a
        /// handle to LSA on a local or remote system.
        /// </summary>
        /// <param name="systemName">The LSA system to create a connection for, or null to specify the local system.</param>
        /// <exception cref="Win32Exception">
        /// Thrown if requested system does not exist.
        /// </exception>
        /// <exception cref="OutOfMemoryException">
        /// Thrown if out of memory.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If caller is not allowed to open LSA with requested access.
        /// </exception>
        public LsaWrapper(string systemName)
        {
            // This is a local struct with no constructor. Every field must be assigned before C#
            // allows it to be passed by ref below.
            NativeMethods.LSA_OBJECT_ATTRIBUTES objectAttributes;
            objectAttributes.RootDirectory = IntPtr.Zero;
            objectAttributes.ObjectName = IntPtr.Zero;
            objectAttributes.Attributes = 0;
            objectAttributes.SecurityDescriptor = IntPtr.Zero;
            objectAttributes.SecurityQualityOfService = IntPtr.Zero;

            // Must set the Length manually, because the C# definition of LSA_OBJECT_ATTRIBUTES does not contain a proper constructor. The original definition
            // can be found from the MSDN link above.
            objectAttributes.Length = Marshal.SizeOf(typeof(NativeMethods.LSA_OBJECT_ATTRIBUTES));

            lsaHandle = IntPtr.Zero;
            // A null array selects the local system, and a one-element array names a remote one.
            NativeMethods.LSA_UNICODE_STRING[] systemNameWrapper = null;
            if (systemName != null)
            {
                systemNameWrapper = new NativeMethods.LSA_UNICODE_STRING[1];
                systemNameWrapper[0] = InitLsaString(systemName);
            }
            // Zero means success. Any other result is an NTSTATUS: access-denied and
            // out-of-resource codes become managed exceptions, and the rest are converted to Win32
            // error codes.
            uint result = NativeMethods.LsaOpenPolicy(systemNameWrapper, ref objectAttributes, (int)Access.POLICY_ALL_ACCESS, out lsaHandle);
            if (result == 0)
            {
                return;
            }

            if (result == NativeMethods.STATUS_ACCESS_DENIED)
            {
                throw new UnauthorizedAccessException();
            }
            else if (result == NativeMethods.STATUS_INSUFFICIENT_RESOURCES || result == NativeMethods.STATUS_NO_MEMORY)
            {
                throw new OutOfMemoryException();
            }
            else
            {
                throw new Win32Exception((int)NativeMethods.LsaNtStatusToWinError((int)result));
            }
        }

        /// <summary>
        /// Destructor for the class, see http://msdn2.microsoft.com/en-us/library/66x5a2hk.aspx.
        /// </summary>
        ~LsaWrapper()
        {
            // Dispose zeroes the handle after closing it, so it runs at most once whether it is
            // reached from here or called explicitly.
            Dispose();
        }

        /// <summary>
        /// Adds the specified privilege to the account and the system.
        /// </summary>
        /// <param name="account">The account (use Domain\Account format for domain
        /// accounts) to add the privilege to.</param>
        /// <param name="privilege">The privilege to add.</param>
        /// <exception cref="OutOfMemoryException">
        /// Thrown if out of memory.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If caller is not allowed to open LSA with requested access.
        /// </exception>
        public void AddPrivilege(string account, NativeMethods.Rights privilege)
        {
            uint result = 0;
            // The using block keeps the unmanaged SID alive until the native call has returned.
            // The status is only examined after the SID memory has been freed.
            using (Sid sid = new Sid(account))
            {
                NativeMethods.LSA_UNICODE_STRING[] privileges = new NativeMethods.LSA_UNICODE_STRING[1];
                // The right is passed by its enum member name, so each Rights member must be
                // spelled exactly like the LSA right, e.g. SeServiceLogonRight.
                privileges[0] = InitLsaString(privilege.ToString());
                result = NativeMethods.LsaAddAccountRights(lsaHandle, sid.PSid, privileges, 1);
            }
            if (result == 0)
            {
                return;
            }
            if (result == NativeMethods.STATUS_ACCESS_DENIED)
            {
                throw new UnauthorizedAccessException();
            }
            else if (result == NativeMethods.STATUS_INSUFFICIENT_RESOURCES || result == NativeMethods.STATUS_NO_MEMORY)
            {
                throw new OutOfMemoryException();
            }
            else
            {
                throw new Win32Exception((int)NativeMethods.LsaNtStatusToWinError((int)result));
            }
        }

        /// <summary>
        /// Removes the specified privilege from the account and the system.
        /// </summary>
        /// <param name="account">The account (use Domain\Account format for domain
        /// accounts) to remove the privilege from.</param>
        /// <param name="privilege">The privilege to remove.</param>
        /// <exception cref="OutOfMemoryException">
        /// Thrown if out of memory.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If caller is not allowed to open LSA with requested access.
        /// </exception>
        public void RemovePrivilege(string account, NativeMethods.Rights privilege)
        {
            uint result = 0;
            using (Sid sid = new Sid(account))
            {
                NativeMethods.LSA_UNICODE_STRING[] privileges = new NativeMethods.LSA_UNICODE_STRING[1];
                privileges[0] = InitLsaString(privilege.ToString());
                // Passing false keeps the account's other rights and removes only the one listed.
                result = NativeMethods.LsaRemoveAccountRights(lsaHandle, sid.PSid, false, privileges, 1);
            }
            if (result == 0)
            {
                return;
            }
            if (result == NativeMethods.STATUS_ACCESS_DENIED)
            {
                throw new UnauthorizedAccessException();
            }
            else if (result == NativeMethods.STATUS_INSUFFICIENT_RESOURCES || result == NativeMethods.STATUS_NO_MEMORY)
            {
                throw new OutOfMemoryException();
            }
            else
            {
                throw new Win32Exception((int)NativeMethods.LsaNtStatusToWinError((int)result));
            }
        }

        /// <summary>
        /// Enumerates all privileges of a given account.
        /// </summary>
        /// <param name="account">The account (use Domain\Account format for domain
        /// accounts).</param>
        /// <exception cref="OutOfMemoryException">
        /// Thrown if out of memory.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If caller is not allowed to open LSA with requested access.
        /// </exception>
        /// <returns>
        /// A set of privileges for the given account or null if there are no
        /// privileges at all.
        /// </returns>
        public NativeMethods.Rights[] EnumerateAccountPrivileges(string account)
        {
            uint result = 0;
            ulong rightsCount = 0;
            IntPtr rightsPointer = IntPtr.Zero;
            NativeMethods.Rights[] ownedRights = null;
            using (Sid sid = new Sid(account))
            {
                result = NativeMethods.LsaEnumerateAccountRights(lsaHandle, sid.PSid,
                    out rightsPointer, out rightsCount);
            }
            if (result == 0)
            {
                ownedRights = new NativeMethods.Rights[rightsCount];
                try
                {
                    for (int i = 0; i < (int)rightsCount; i++)
                    {
                        // Entries lie one struct size apart in the LSA-owned buffer. For example,
                        // entry 2 starts at rightsPointer + 2 * SizeOf(LSA_UNICODE_STRING).
                        NativeMethods.LSA_UNICODE_STRING right = (NativeMethods.LSA_UNICODE_STRING)Marshal.PtrToStructure(
                            IntPtr.Add(rightsPointer, i * Marshal.SizeOf(typeof(NativeMethods.LSA_UNICODE_STRING))),
                            typeof(NativeMethods.LSA_UNICODE_STRING));
                        // Enum.Parse throws ArgumentException for any right name that has no member
                        // in Rights.
                        ownedRights[i] = (NativeMethods.Rights)Enum.Parse(typeof(NativeMethods.Rights), right.Buffer);
                    }
                }
                finally
                {
                    // The entries point into memory allocated by LSA, so it is released with
                    // LsaFreeMemory once they have been read, or one has failed to parse.
                    NativeMethods.LsaFreeMemory(rightsPointer);
                }
                return ownedRights;
            }
            else if (result == NativeMethods.STATUS_OBJECT_NAME_NOT_FOUND)
            {
                // An account with no rights at all yields null rather than an empty array, so
                // callers must test for null.
                return null; // no privileges set
            }
            else if (result == NativeMethods.STATUS_ACCESS_DENIED)
            {
                throw new UnauthorizedAccessException();
            }
            else if (result == NativeMethods.STATUS_INSUFFICIENT_RESOURCES || result == NativeMethods.STATUS_NO_MEMORY)
            {
                throw new OutOfMemoryException();
            }
            else
            {
                throw new Win32Exception((int)NativeMethods.LsaNtStatusToWinError((int)result));
            }
        }

        /// <summary>
        /// Enumerates all accounts that have a certain privilege.
        /// </summary>
        /// <param name="privilege">The privilege to look for.</param>
        /// <exception cref="OutOfMemoryException">
        /// Thrown if out of memory.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// If caller is not allowed to open LSA with requested access.
        /// </exception>
        /// <returns>
        /// A set of accounts that have the privilege or null if none have it.
        /// </returns>
        public string[] EnumerateAccountsWithUserRight(NativeMethods.Rights privilege)
        {
            uint result = 0;
            ulong count = 0;
            NativeMethods.LSA_UNICODE_STRING[] privileges = new NativeMethods.LSA_UNICODE_STRING[1];
            privileges[0] = InitLsaString(privilege.ToString());
            IntPtr members = IntPtr.Zero;
            string[] accounts = null;
            result = NativeMethods.LsaEnumerateAccountsWithUserRight(lsaHandle, privileges, out members, out count);
            if (result == 0)
            {
                accounts = new string[count];
                for (int i = 0; i < (int)count; i++)
                {
                    NativeMethods.LSA_ENUMERATION_INFORMATION member = (NativeMethods.LSA_ENUMERATION_INFORMATION)Marshal.PtrToStructure(
                        IntPtr.Add(members, i * Marshal.SizeOf(typeof(NativeMethods.LSA_ENUMERATION_INFORMATION))),
                        typeof(NativeMethods.LSA_ENUMERATION_INFORMATION));

                    try
                    {
                        // A SID that cannot be mapped to an account name is returned in its string
                        // form, so the member still appears in the result.
                        accounts[i] = new SecurityIdentifier(member.PSid).Translate(typeof(NTAccount)).ToString();
                    }
                    catch (IdentityNotMappedException)
                    {
                        accounts[i] = new SecurityIdentifier(member.PSid).ToString();
                    }
                }
                NativeMethods.LsaFreeMemory(members);
                return accounts;
            }
            else if (result == NativeMethods.STATUS_NO_MORE_ENTRIES)
            {
                // When no account holds the right the result is null, not an empty array.
                return null;
            }
            else if (result == NativeMethods.STATUS_ACCESS_DENIED)
            {
                throw new UnauthorizedAccessException();
            }
            else if (result == NativeMethods.STATUS_INSUFFICIENT_RESOURCES
                || result == NativeMethods.STATUS_NO_MEMORY)
            {
                throw new OutOfMemoryException();
            }
            else
            {
                throw new Win32Exception((int)NativeMethods.LsaNtStatusToWinError((int)result));
            }
        }

        /// <summary>
        /// Disposes the LSA handle.
        /// </summary>
        public void Dispose()
        {
            // The handle is zeroed after LsaClose, so repeated Dispose calls close it only once.
            if (lsaHandle != IntPtr.Zero)
            {
                NativeMethods.LsaClose(lsaHandle);
                lsaHandle = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Private helper method to initialize a unicode string.
        /// </summary>
        /// <param name="s">The string to wrap.</param>
        /// <returns>
        /// A unicode string wrapper.
        /// </returns>
        private static NativeMethods.LSA_UNICODE_STRING InitLsaString(string s)
        {
            // Unicode strings max. 32K
            if (s.Length > 0x7ffe)
            {
                throw new ArgumentException("String too long");
            }

            NativeMethods.LSA_UNICODE_STRING lus = new NativeMethods.LSA_UNICODE_STRING
            {
                Buffer = s,
                Length = (ushort)(s.Length * sizeof(char))
            };
            // Length excludes the terminating null, and MaximumLength reserves room for one extra
            // char.
            lus.MaximumLength = (ushort)(lus.Length + sizeof(char));
            return lus;
        }
    }
}
