// Stand-in for the framework's System.ServiceProcess.ServiceController, which Mono does not
// implement on Linux. It holds only the members the library calls and works through the
// advapi32 calls of the native stand-in, so every part sees one service table.
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        private const int SC_MANAGER_CONNECT = 0x0001;
        private const int SC_MANAGER_ENUMERATE_SERVICE = 0x0004;
        private const int SERVICE_ALL_ACCESS = 0xF01FF;

        private readonly string machineName;
        private SERVICE_STATUS? status;

        public ServiceController(string name)
            : this(name, ".")
        {
        }

        /// <summary>
        /// Neither name nor machine name is checked here, whereas the framework class refuses an
        /// empty or invalid one with ArgumentException.
        /// </summary>
        public ServiceController(string name, string machineName)
        {
            ServiceName = name;
            this.machineName = machineName;
        }

        public string ServiceName { get; }

        /// <summary>The status is read once and kept until Refresh.</summary>
        public ServiceControllerStatus Status => (ServiceControllerStatus)QueryStatus().dwCurrentState;

        public bool CanStop => (QueryStatus().dwControlsAccepted & 1) != 0;

        public bool CanPauseAndContinue => (QueryStatus().dwControlsAccepted & 2) != 0;

        /// <summary>A new handle on the service, opened with all access; the caller closes it.</summary>
        public SafeHandle ServiceHandle
        {
            get
            {
                IntPtr scman = OpenSCManager(machineName, null, SC_MANAGER_CONNECT);
                if (scman == IntPtr.Zero)
                {
                    throw Failure("open the service control manager");
                }
                try
                {
                    ServiceSafeHandle service = OpenService(scman, ServiceName, SERVICE_ALL_ACCESS);
                    return service.IsInvalid ? throw Failure("open service") : service;
                }
                finally
                {
                    CloseServiceHandle(scman);
                }
            }
        }

        public static ServiceController[] GetServices(string machineName) => Enumerate(machineName, 0x30);

        public static ServiceController[] GetDevices(string machineName) => Enumerate(machineName, 0x0B);

        public void Refresh() => status = null;

        public void Start()
        {
            using (SafeHandle service = ServiceHandle)
            {
                if (!StartService(service, 0, null))
                {
                    throw Failure("start service");
                }
            }
        }

        /// <summary>
        /// Only this service is stopped here, whereas the framework's Stop first stops the running
        /// services that depend on it.
        /// </summary>
        public void Stop() => Control(1, "stop service");

        public void Pause() => Control(2, "pause service");

        public void Continue() => Control(3, "continue service");

        /// <summary>
        /// The framework class closes its cached handles here; this stub holds no handle between
        /// calls, so the body is empty.
        /// </summary>
        public void Dispose()
        {
        }

        private SERVICE_STATUS QueryStatus()
        {
            if (status == null)
            {
                using (SafeHandle service = ServiceHandle)
                {
                    if (!QueryServiceStatus(service, out SERVICE_STATUS current))
                    {
                        throw Failure("query service");
                    }
                    status = current;
                }
            }
            return status.Value;
        }

        private void Control(int control, string what)
        {
            using (SafeHandle service = ServiceHandle)
            {
                if (!ControlService(service, control, out SERVICE_STATUS _))
                {
                    throw Failure(what);
                }
            }
        }

        private InvalidOperationException Failure(string what)
        {
            var inner = new Win32Exception();
            return new InvalidOperationException($"Cannot {what} {ServiceName} on computer '{machineName}'.", inner);
        }

        private static ServiceController[] Enumerate(string machineName, int serviceType)
        {
            IntPtr scman = OpenSCManager(machineName, null, SC_MANAGER_ENUMERATE_SERVICE);
            if (scman == IntPtr.Zero)
            {
                throw new InvalidOperationException("Cannot open the service control manager.", new Win32Exception());
            }
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int resume = 0;
                // The first call learns the size; the second fills the buffer (all states).
                EnumServicesStatus(scman, serviceType, 3, IntPtr.Zero, 0, out int bytesNeeded, out int count, ref resume);
                buffer = Marshal.AllocHGlobal(bytesNeeded);
                if (!EnumServicesStatus(scman, serviceType, 3, buffer, bytesNeeded, out bytesNeeded, out count, ref resume))
                {
                    throw new InvalidOperationException("Cannot enumerate services.", new Win32Exception());
                }
                var services = new ServiceController[count];
                for (int i = 0; i < count; i++)
                {
                    var entry = Marshal.PtrToStructure<ENUM_SERVICE_STATUS>(buffer + i * Marshal.SizeOf<ENUM_SERVICE_STATUS>());
                    services[i] = new ServiceController(entry.lpServiceName, machineName);
                }
                return services;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                CloseServiceHandle(scman);
            }
        }

        private sealed class ServiceSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public ServiceSafeHandle()
                : base(true)
            {
            }

            protected override bool ReleaseHandle() => CloseServiceHandle(handle);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public int dwServiceType;
            public int dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ENUM_SERVICE_STATUS
        {
            public string lpServiceName;
            public string lpDisplayName;
            public SERVICE_STATUS ServiceStatus;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, int access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern ServiceSafeHandle OpenService(IntPtr scman, string serviceName, int access);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartService(SafeHandle service, int argc, string[] argv);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ControlService(SafeHandle service, int control, out SERVICE_STATUS status);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatus(SafeHandle service, out SERVICE_STATUS status);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumServicesStatus(IntPtr scman, int serviceType, int serviceState, IntPtr buffer,
            int bufferSize, out int bytesNeeded, out int servicesReturned, ref int resumeHandle);
    }
}
