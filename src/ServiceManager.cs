/*
 * Installs and deletes Windows services on the local machine through the service control manager.
 * Install opens the manager, reuses an existing service of that name or creates one, and closes
 * the handles it opened. Delete asks System.ServiceProcess for the service handle and calls
 * DeleteService on it.
 */
using System;
using System.ServiceProcess;

namespace ServiceController
{
    public class ServiceManager
    {
        public static void Install(string serviceName, string displayName, string fileName, uint startType)
        {
            IntPtr scman = OpenSCManager(NativeMethods.SCM_ACCESS.SC_MANAGER_ALL_ACCESS);

            try
            {
                // An existing service is opened and left unchanged, so Install succeeds without
                // applying the new display name, path or start type.
                IntPtr service = NativeMethods.OpenService(scman, serviceName, 0xF003F);

                // When creating, the executable path is wrapped in double quotes so a path
                // containing spaces is read as one file name.
                if (service == IntPtr.Zero)
                {
                    // type: own process, error control: normal
                    service = NativeMethods.CreateService(scman, serviceName, displayName,
                        0xF003F,
                        0x10,
                        (int)startType,
                        1,
                        '"' + fileName + '"', null, IntPtr.Zero, null, null, null);
                }

                if (service == IntPtr.Zero)
                {
                    throw new ApplicationException("Failed to install service.");
                }

                NativeMethods.CloseServiceHandle(service);
            }
            finally
            {
                // Runs even when creation fails and the exception is thrown, so the manager handle
                // is not leaked.
                NativeMethods.CloseServiceHandle(scman);
            }
        }

        public static void Delete(string serviceName)
        {
            using (var ctrl = new System.ServiceProcess.ServiceController(serviceName))
            using (var handle = ctrl.ServiceHandle)
            {
                if (!NativeMethods.DeleteService(handle))
                {
                    throw new System.ComponentModel.Win32Exception();
                }
            }
        }

        private static IntPtr OpenSCManager(NativeMethods.SCM_ACCESS rights)
        {
            IntPtr scman = NativeMethods.OpenSCManager(null, null, (uint)rights);

            if (scman == IntPtr.Zero)
            {
                throw new ApplicationException("Could not connect to service control manager.");
            }

            return scman;
        }
    }
}
