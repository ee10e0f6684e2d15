using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ServiceController
{
    /// <summary>
    /// Instances of the Sid class are holders for SIDs unmanaged memory
    /// blobs.
    /// </summary>
    internal sealed class Sid : IDisposable
    {
        /// <summary>
        /// The corresponding type-safe SID.
        /// </summary>
        private readonly SecurityIdentifier sid;

        /// <summary>
        /// Pointer to the memory we allocated.
        /// </summary>
        public IntPtr PSid { get; set; } = IntPtr.Zero;

        /// <summary>
        /// Initializes a new instance of the Sid class from an account name.
        /// </summary>
        /// <param name="account">The account (use Domain\Account format for domain
        /// accounts).</param>
        public Sid(string account)
        {
            // The account is first tried as a SID string. Any parse failure falls back to a name
            // lookup, which throws IdentityNotMappedException for an unknown account.
            try
            {
                this.sid = new SecurityIdentifier(account);
            }
            catch
            {
                this.sid = (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));
            }

            // LSA calls take a raw SID pointer, so the binary form is copied into unmanaged memory
            // owned by this instance and freed in Dispose.
            byte[] binaryForm = new byte[this.sid.BinaryLength];
            this.sid.GetBinaryForm(binaryForm, 0);
            PSid = Marshal.AllocHGlobal(this.sid.BinaryLength);

            Marshal.Copy(binaryForm, 0, PSid, this.sid.BinaryLength);
        }

        /// <summary>
        /// Class finalizer (aka destructor).
        /// </summary>
        ~Sid()
        {
            // Just call Dispose, other than suppressing finalizer no other
            // logic is necessary, since Dispose knows how to release
            // unmanaged resources.
            Dispose();
        }

        /// <summary>
        /// Disposes unmanaged memory.
        /// </summary>
        public void Dispose()
        {
            // The pointer is zeroed after freeing, so a second Dispose frees nothing.
            if (PSid != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(PSid);
                PSid = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }
    }
}
