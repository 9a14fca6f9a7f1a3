using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.ServiceProcess;

namespace Vallaza.Agent.Service.Infrastructure
{
    internal static class ServiceGuard
    {
        /// <summary>
        /// The process counts as a service if it is non-interactive, runs in session 0, or runs as
        /// SYSTEM. Any failure while checking counts as not a service.
        /// </summary>
        public static bool IsServiceContext()
        {
            try
            {
                if (!Environment.UserInteractive) return true;
                if (Process.GetCurrentProcess().SessionId == 0) return true;
                var id = WindowsIdentity.GetCurrent();
                if (id is not null && id.Name.EndsWith("\\SYSTEM", StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        public static bool IsElevated()
        {
            try
            {
                var p = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// If not elevated, starts an elevated copy through the UAC "runas" verb and then always
        /// exits. This happens even if the launch failed or the prompt was declined.
        /// </summary>
        public static void RelaunchSelfAsAdminIfNeeded(ref string[] args)
        {
            if (IsElevated()) return;

            try
            {
                var exe = Process.GetCurrentProcess().MainModule!.FileName!;
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = string.Join(" ", args.Select(QuoteIfNeeded))
                };
                Process.Start(psi);
            }
            catch { }
            Environment.Exit(0);
        }

        /// <summary>
        /// Quotes any argument that is empty or holds a space, tab or quote, as Windows splits a
        /// command line: inner quotes get a backslash, and backslashes before a quote or at the end
        /// are doubled. For example, a "b" becomes "a \"b\"" and C:\a b\ becomes "C:\a b\\".
        /// </summary>
        internal static string QuoteIfNeeded(string s)
            => s.Length > 0 && s.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? s
               : "\"" + Regex.Replace(Regex.Replace(s, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";

        public static bool ServiceExists(string serviceName)
        {
            try
            {
                using var sc = new ServiceController(serviceName);
                // accessing Status will throw if service does not exist
                var _ = sc.Status;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stops the service unless it is already stopped or stopping, waits until it has stopped,
        /// then starts it. Returns true only if it ends Running. A wait timeout or a missing service
        /// returns false.
        /// </summary>
        public static bool TryRestartService(string serviceName, int stopTimeoutSec = 30, int startTimeoutSec = 30)
        {
            try
            {
                using var sc = new ServiceController(serviceName);

                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    if (sc.Status != ServiceControllerStatus.StopPending) try { sc.Stop(); } catch { }
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(stopTimeoutSec));
                }

                // Start errors are ignored, and the wait below decides the result.
                try { sc.Start(); } catch { }
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(startTimeoutSec));
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                return false;
            }
        }
    }
}
