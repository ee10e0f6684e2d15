/*
 * Tests that a token privilege can be enabled then disabled, and that requesting a logon right
 * throws a Win32Exception.
 */
using System.ComponentModel;
using Xunit;

namespace ServiceController.Tests
{
    public class TokenManipulatorTests
    {
        [Fact]
        public void APrivilegeIsEnabledAndDisabled()
        {
            TokenManipulator.AddPrivilege(NativeMethods.Rights.SeBackupPrivilege);
            TokenManipulator.RemovePrivilege(NativeMethods.Rights.SeBackupPrivilege);
        }

        [Fact]
        public void ALogonRightIsNoPrivilegeOfTheToken()
        {
            var error = Assert.Throws<Win32Exception>(() => TokenManipulator.AddPrivilege(NativeMethods.Rights.SeServiceLogonRight));
            // Checking the code, not just the type, makes any other Win32 failure fail the test.
            Assert.Equal(1300, error.NativeErrorCode); // ERROR_NOT_ALL_ASSIGNED
        }
    }
}
