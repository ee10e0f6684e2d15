/*
 * Gives one object for managing a named service on a local or remote machine. Status and state
 * changes go through WindowsService, while the logon account, startup type and binary path go
 * through WindowsServiceApi; both are built with the same machine name and service name. SetLogOn
 * can first grant the new account the service logon right through LsaWrapper before the account is
 * changed.
 */
using System;
using System.ServiceProcess;

namespace ServiceController
{
    public class ServiceController
    {
        private readonly WindowsService service;
        private readonly WindowsServiceApi serviceApi;
        /// <summary>
        /// Stays "." when the machine name passed in is null or empty; SetLogOn maps "." back to
        /// null so LsaWrapper opens the local LSA.
        /// </summary>
        private readonly string machineName = ".";

        /// <summary>
        /// Targets the local machine and passes null credentials to WindowsServiceApi.
        /// </summary>
        public ServiceController(string serviceName)
            : this(serviceName, null, null, null, null)
        {
        }

        public ServiceController(string serviceName, string machineName, string domain, string username, string password)
        {
            if (machineName != null && machineName.Length > 0)
            {
                this.machineName = machineName;
            }
            // WindowsService always receives a machine name here, never null, so it uses the
            // ServiceController overload that takes one.
            service = new WindowsService(serviceName, this.machineName);
            serviceApi = new WindowsServiceApi(this.machineName, serviceName, domain, username, password);
        }

        public System.ServiceProcess.ServiceControllerStatus Status { get { return service.Status; } }

        /// <summary>
        /// Asked of serviceApi on each read; nothing is cached here.
        /// </summary>
        public string LogOnUserName { get { return serviceApi.GetLogOnUserName(); } }

        public bool Exists(bool deviceDriverService = false)
        {
            return service.Exists(deviceDriverService);
        }

        public void Start()
        {
            service.Start();
        }

        public void Stop()
        {
            service.Stop();
        }

        public void Pause()
        {
            service.Pause();
        }

        public void Continue()
        {
            service.Continue();
        }

        public void Refresh()
        {
            service.Refresh();
        }

        public void Restart()
        {
            service.Restart();
        }

        public void SetLogOn(string userName, string userPassword, bool addLogOnAsAServiceRight = false)
        {
            if (addLogOnAsAServiceRight)
            {
                // The right is granted through the LSA of machineName, where "." stands for the
                // local one. It is added before the logon account is changed.
                using (var lsaWrapper = new LsaWrapper(machineName == "." ? null : machineName))
                {
                    lsaWrapper.AddPrivilege(userName, NativeMethods.Rights.SeServiceLogonRight);
                }
            }
            serviceApi.SetLogOn(userName, userPassword);
        }

        public WindowsServiceStartupTypes GetStartupType()
        {
            return serviceApi.GetStartupType();
        }

        public WindowsServiceStartupChangeTypes GetStartupTypeAsChangeType()
        {
            WindowsServiceStartupTypes currentType = GetStartupType();
            // A missing startup type is reported as Automatic. Any other value is converted by
            // member name, so each startup type must have a change type with the same name or
            // Enum.Parse throws ArgumentException.
            if (currentType == WindowsServiceStartupTypes._notFound)
            {
                return WindowsServiceStartupChangeTypes.Automatic;
            }
            return (WindowsServiceStartupChangeTypes)Enum.Parse(typeof(WindowsServiceStartupChangeTypes), currentType.ToString());
        }

        public void SetStartupType(WindowsServiceStartupChangeTypes startupType)
        {
            serviceApi.SetStartupType(startupType);
        }

        public string GetBinaryFilePath()
        {
            return serviceApi.GetBinaryPathName();
        }
    }
}
