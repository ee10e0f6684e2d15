using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ServiceController
{
    /// <summary>
    /// Reads and changes the configuration of one service on one machine. Every call opens the
    /// service control manager and the service, and closes both again. When a user name is given,
    /// the call runs under those credentials.
    /// </summary>
    internal sealed class WindowsServiceApi
    {
        private readonly string machineName;
        private readonly string serviceName;
        private readonly string domain;
        private readonly string username;
        private readonly string password;

        public WindowsServiceApi(string machineName, string serviceName, string domain, string username, string password)
        {
            this.machineName = machineName;
            this.serviceName = serviceName;
            this.domain = domain;
            this.username = username;
            this.password = password;
        }

        public string GetLogOnUserName()
        {
            return WithService(service => QueryConfig(service).lpServiceStartName);
        }

        public void SetLogOn(string userName, string password)
        {
            ChangeConfig(NativeMethods.SERVICE_NO_CHANGE, userName, password);
        }

        public WindowsServiceStartupTypes GetStartupType()
        {
            return WithService(service => service == IntPtr.Zero
                ? WindowsServiceStartupTypes._notFound
                : (WindowsServiceStartupTypes)QueryConfig(service).dwStartType);
        }

        public void SetStartupType(WindowsServiceStartupChangeTypes startupType)
        {
            ChangeConfig((uint)startupType, null, null);
        }

        public string GetBinaryPathName()
        {
            return WithService(service => QueryConfig(service).lpBinaryPathName);
        }

        private void ChangeConfig(uint startType, string startName, string startPassword)
        {
            WithService(service =>
            {
                // Only the start type or the account is changed; SERVICE_NO_CHANGE and null keep
                // the rest.
                if (service == IntPtr.Zero || !NativeMethods.ChangeServiceConfig(service, NativeMethods.SERVICE_NO_CHANGE,
                    startType, NativeMethods.SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, startName, startPassword, null))
                {
                    throw new Win32Exception();
                }
                return true;
            });
        }

        /// <summary>
        /// Runs work on the opened service, or on IntPtr.Zero when the service cannot be opened, so
        /// that work reads OpenService's error itself.
        /// </summary>
        private T WithService<T>(Func<IntPtr, T> work)
        {
            using (var user = string.IsNullOrEmpty(username) ? null : new ImpersonateUser(domain, username, password))
            {
                user?.Impersonate();
                IntPtr scman = NativeMethods.OpenSCManager(machineName, null, (uint)NativeMethods.SCM_ACCESS.SC_MANAGER_CONNECT);
                if (scman == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                try
                {
                    IntPtr service = NativeMethods.OpenService(scman, serviceName,
                        NativeMethods.SERVICE_QUERY_CONFIG | NativeMethods.SERVICE_CHANGE_CONFIG);
                    try
                    {
                        return work(service);
                    }
                    finally
                    {
                        if (service != IntPtr.Zero)
                        {
                            NativeMethods.CloseServiceHandle(service);
                        }
                    }
                }
                finally
                {
                    NativeMethods.CloseServiceHandle(scman);
                }
            }
        }

        private static NativeMethods.QUERY_SERVICE_CONFIG QueryConfig(IntPtr service)
        {
            if (service == IntPtr.Zero)
            {
                throw new Win32Exception();
            }

            // The first call only learns the size the configuration and its strings need.
            NativeMethods.QueryServiceConfig(service, IntPtr.Zero, 0, out uint bytesNeeded);
            IntPtr buffer = Marshal.AllocHGlobal((int)bytesNeeded);
            try
            {
                if (!NativeMethods.QueryServiceConfig(service, buffer, bytesNeeded, out bytesNeeded))
                {
                    throw new Win32Exception();
                }
                return Marshal.PtrToStructure<NativeMethods.QUERY_SERVICE_CONFIG>(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
