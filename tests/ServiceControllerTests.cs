/*
 * Checks the library's ServiceController, WindowsService and ServiceManager against installed
 * services. Each test installs a service under its own name and never deletes it, and a second
 * Install of a name keeps the first service's settings, so a name reused between tests would carry
 * over state. The status is read after Refresh, so every assertion sees the state that the
 * preceding call left.
 */
using System;
using System.ServiceProcess;
using Xunit;

namespace ServiceController.Tests
{
    public class ServiceControllerTests
    {
        private static ServiceController Install(string name)
        {
            // The display name and the binary path both come from the name, so "start" gets
            // "/opt/start". The test at 747 expects the path stored with quotes around it.
            ServiceManager.Install(name, name + " display", "/opt/" + name, (uint)WindowsServiceStartupChangeTypes.Manual);
            return new ServiceController(name);
        }

        [Fact]
        public void EmptyOrNullServiceNameIsRefused()
        {
            // An empty name is refused with ArgumentNullException too, not ArgumentException.
            Assert.Throws<ArgumentNullException>(() => new WindowsService(""));
            Assert.Throws<ArgumentNullException>(() => new ServiceController(null));
        }

        [Fact]
        public void InstallOpensAnExistingServiceAndKeepsItsBinaryPath()
        {
            ServiceController service = Install("install-twice");
            // The second Install meets an existing name; the asserts show that the first path and
            // the Manual start type remain.
            ServiceManager.Install("install-twice", "other", "/opt/other", (uint)WindowsServiceStartupChangeTypes.Disabled);

            Assert.Equal("\"/opt/install-twice\"", service.GetBinaryFilePath());
            Assert.Equal(WindowsServiceStartupTypes.Manual, service.GetStartupType());
        }

        [Fact]
        public void ExistsAndStatusOfAServiceAndOfAMissingOne()
        {
            ServiceController service = Install("exists");

            Assert.True(service.Exists());
            Assert.False(service.Exists(true));
            Assert.True(new WindowsService("exists").Exists());
            // A freshly installed service starts out Stopped.
            Assert.Equal(ServiceControllerStatus.Stopped, service.Status);
            Assert.False(new ServiceController("missing-exists").Exists());
        }

        [Fact]
        public void StartRunsAServiceContinuesAPausedOneAndLeavesARunningOne()
        {
            ServiceController service = Install("start");

            service.Start();
            // A second Start on a running service must not throw.
            service.Start();
            service.Refresh();
            Assert.Equal(ServiceControllerStatus.Running, service.Status);

            service.Pause();
            // Start on a paused service brings it back to Running, as Continue would.
            service.Start();
            service.Refresh();
            Assert.Equal(ServiceControllerStatus.Running, service.Status);
        }

        [Fact]
        public void StopStopsAServiceAndPassesOverAMissingOne()
        {
            ServiceController service = Install("stop");
            service.Start();

            service.Stop();
            service.Refresh();
            Assert.Equal(ServiceControllerStatus.Stopped, service.Status);

            // Stopping a service that does not exist must pass without an exception.
            new ServiceController("missing-stop").Stop();
        }

        [Fact]
        public void PauseAndContinue()
        {
            ServiceController service = Install("pause");
            service.Start();

            service.Pause();
            service.Refresh();
            Assert.Equal(ServiceControllerStatus.Paused, service.Status);

            service.Continue();
            service.Refresh();
            Assert.Equal(ServiceControllerStatus.Running, service.Status);
        }

        [Fact]
        public void RestartStopsAPausedServiceAndRunsItAgain()
        {
            ServiceController service = Install("restart");
            service.Start();
            service.Pause();
            service.Refresh();

            // The service is paused at this point, and after Restart it must be Running.
            service.Restart();
            service.Refresh();
            Assert.Equal(ServiceControllerStatus.Running, service.Status);
        }

        [Fact]
        public void StartupTypeIsReadAndChangedAndAMissingServiceReadsAsAutomatic()
        {
            ServiceController service = Install("startup");

            service.SetStartupType(WindowsServiceStartupChangeTypes.Disabled);
            Assert.Equal(WindowsServiceStartupTypes.Disabled, service.GetStartupType());
            Assert.Equal(WindowsServiceStartupChangeTypes.Disabled, service.GetStartupTypeAsChangeType());

            var missing = new ServiceController("missing-startup");
            Assert.Equal(WindowsServiceStartupTypes._notFound, missing.GetStartupType());
            // A service that cannot be opened reads as _notFound, which has no counterpart among
            // the change types, so it maps to Automatic.
            Assert.Equal(WindowsServiceStartupChangeTypes.Automatic, missing.GetStartupTypeAsChangeType());
        }

        [Fact]
        public void SetLogOnChangesTheAccountAndGrantsLogOnAsAService()
        {
            const string account = @"NT AUTHORITY\NETWORK SERVICE";
            ServiceController service = Install("logon");
            // Before SetLogOn the service runs as LocalSystem.
            Assert.Equal("LocalSystem", service.LogOnUserName);

            service.SetLogOn(account, "", true);

            Assert.Equal(account, service.LogOnUserName);
            using (var lsa = new LsaWrapper())
            {
                // After SetLogOn with true, the account must also hold SeServiceLogonRight.
                Assert.Contains(NativeMethods.Rights.SeServiceLogonRight, lsa.EnumerateAccountPrivileges(account));
            }
        }

        [Fact]
        public void DeleteRemovesTheService()
        {
            ServiceController service = Install("delete");

            ServiceManager.Delete("delete");

            Assert.False(service.Exists());
        }

        [Fact]
        public void ServiceOnANamedMachineUnderOtherCredentials()
        {
            // The service is installed on server01 only, and everything, the right included, is
            // done there.
            const string account = @"NT AUTHORITY\LOCAL SERVICE";
            // The service is created straight through NativeMethods on server01, bypassing
            // ServiceManager.
            IntPtr scman = NativeMethods.OpenSCManager("server01", null, (uint)NativeMethods.SCM_ACCESS.SC_MANAGER_ALL_ACCESS);
            // 0x10 is a service with its own process, 3 is demand start and 1 is normal error
            // control. The path is quoted here already, and 877 reads it back unchanged.
            NativeMethods.CloseServiceHandle(NativeMethods.CreateService(scman, "remote", "remote", 0xF003F, 0x10, 3, 1,
                "\"/opt/remote\"", null, IntPtr.Zero, null, null, null));
            NativeMethods.CloseServiceHandle(scman);
            // This constructor adds a domain, a user and a password, so every call on this object
            // runs under those credentials.
            var service = new ServiceController("remote", "server01", "DOMAIN", "operator", "secret");

            Assert.True(service.Exists());
            service.Start();
            service.Stop();
            service.Refresh();
            Assert.Equal(ServiceControllerStatus.Stopped, service.Status);
            Assert.Equal("\"/opt/remote\"", service.GetBinaryFilePath());
            service.SetStartupType(WindowsServiceStartupChangeTypes.Automatic);
            Assert.Equal(WindowsServiceStartupTypes.Automatic, service.GetStartupType());
            service.SetLogOn(account, "", true);
            Assert.Equal(account, service.LogOnUserName);
            // The policy is opened on server01, the machine where SetLogOn granted the right.
            using (var lsa = new LsaWrapper("server01"))
            {
                Assert.Contains(NativeMethods.Rights.SeServiceLogonRight, lsa.EnumerateAccountPrivileges(account));
            }
        }
    }
}
