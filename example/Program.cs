/*
 * Runs one pass over a service's life from the command line. It installs the service, reads and
 * changes it through the library's ServiceController, lists an account's rights through
 * LsaWrapper, and then deletes the service. Each call goes through Step, which prints either the
 * result or the exception, so one failing call never ends the run and every later call is still
 * tried.
 */
using System;

namespace ServiceController.Example
{
    /// <summary>
    /// Does a caller's part: installs a service, works with it through ServiceController and
    /// LsaWrapper, and deletes it, printing what each step returns or throws.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // With no arguments the name is ExampleService; a single argument sets only the name
            // and keeps the default binary path.
            string name = args.Length > 0 ? args[0] : "ExampleService";
            string path = args.Length > 1 ? args[1] : "/usr/local/bin/example-service";
            const string account = @"NT AUTHORITY\NETWORK SERVICE";

            // The start type goes in as its Windows number, 3 for Manual.
            Step("Install", () => ServiceManager.Install(name, name, path, (uint)WindowsServiceStartupChangeTypes.Manual));
            var service = new ServiceController(name);
            Step("Exists", () => service.Exists());
            Step("Status", () => service.Status);
            Step("GetStartupType", () => service.GetStartupType());
            Step("GetBinaryFilePath", () => service.GetBinaryFilePath());
            Step("Start", service.Start);
            // Refresh comes first so that Status is read again after Start rather than taken from
            // the earlier read.
            Step("Status", () => { service.Refresh(); return service.Status; });
            Step("Stop", service.Stop);
            Step("Status", () => { service.Refresh(); return service.Status; });
            Step("SetStartupType(Automatic)", () => service.SetStartupType(WindowsServiceStartupChangeTypes.Automatic));
            Step("GetStartupType", () => service.GetStartupType());
            // The empty string is passed as the password; the account's rights are listed in the
            // next steps.
            Step("SetLogOn(" + account + ")", () => service.SetLogOn(account, "", true));
            Step("LogOnUserName", () => service.LogOnUserName);
            Step("Rights of " + account, () =>
            {
                using (var lsa = new LsaWrapper())
                {
                    return string.Join(", ", lsa.EnumerateAccountPrivileges(account));
                }
            });
            Step("Delete", () => ServiceManager.Delete(name));
            // The object made before Delete is reused here, so this shows what Exists reports once
            // the service is gone.
            Step("Exists", () => service.Exists());
        }

        private static void Step(string what, Func<object> step)
        {
            try
            {
                Console.WriteLine($"{what}: {step()}");
            }
            catch (Exception e)
            {
                // Only the exception's type name and message are printed, and nothing is rethrown,
                // so Main goes on to the next step.
                Console.WriteLine($"{what} threw {e.GetType().Name}: {e.Message}");
            }
        }

        private static void Step(string what, Action step)
        {
            // Void calls are wrapped to return "done", so they print like the others and go
            // through the same exception handling.
            Step(what, () =>
            {
                step();
                return "done";
            });
        }
    }
}
