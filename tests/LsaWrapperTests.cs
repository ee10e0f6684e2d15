/*
 * Runs LsaWrapper against the local policy with one account given as a SID string and others given
 * by name. Rights are added, listed from both sides (the rights an account holds, and the accounts
 * that hold a right), and then removed. An account name that cannot be resolved must throw
 * IdentityNotMappedException.
 */
using System.Linq;
using System.Security.Principal;
using Xunit;

namespace ServiceController.Tests
{
    public class LsaWrapperTests
    {
        [Fact]
        public void RightsAreAddedListedAndRemoved()
        {
            // An unmapped SID is listed in its string form, a well-known one by its name.
            const string unmapped = "S-1-5-21-1000-2000-3000-1001";
            using (var lsa = new LsaWrapper())
            {
                // An account that holds no rights lists as null, not as an empty array.
                Assert.Null(lsa.EnumerateAccountPrivileges(unmapped));

                lsa.AddPrivilege(unmapped, NativeMethods.Rights.SeBatchLogonRight);
                lsa.AddPrivilege(unmapped, NativeMethods.Rights.SeBackupPrivilege);
                // Everyone gets the same right, so the listing by right finds two accounts, and
                // removing the right from one account leaves it with the other.
                lsa.AddPrivilege("Everyone", NativeMethods.Rights.SeBatchLogonRight);

                // OrderBy sorts by enum number, so SeBackupPrivilege (2) comes before
                // SeBatchLogonRight (36), whatever order LSA returns them in.
                Assert.Equal(new[] { NativeMethods.Rights.SeBackupPrivilege, NativeMethods.Rights.SeBatchLogonRight },
                    lsa.EnumerateAccountPrivileges(unmapped).OrderBy(right => right).ToArray());
                Assert.Equal(new[] { "Everyone", unmapped },
                    lsa.EnumerateAccountsWithUserRight(NativeMethods.Rights.SeBatchLogonRight).OrderBy(account => account).ToArray());

                lsa.RemovePrivilege(unmapped, NativeMethods.Rights.SeBatchLogonRight);

                Assert.Equal(new[] { NativeMethods.Rights.SeBackupPrivilege }, lsa.EnumerateAccountPrivileges(unmapped));
                Assert.Equal(new[] { "Everyone" }, lsa.EnumerateAccountsWithUserRight(NativeMethods.Rights.SeBatchLogonRight));
                // A right that no account holds also gives null.
                Assert.Null(lsa.EnumerateAccountsWithUserRight(NativeMethods.Rights.SeDenyBatchLogonRight));
            }
        }

        [Fact]
        public void AnUnknownAccountNameIsNotMapped()
        {
            using (var lsa = new LsaWrapper())
            {
                Assert.Throws<IdentityNotMappedException>(() => lsa.AddPrivilege(@"NOWHERE\nobody", NativeMethods.Rights.SeServiceLogonRight));
            }
        }
    }
}
