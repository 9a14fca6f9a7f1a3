using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace Vallaza.Agent.Service.Infrastructure
{
    internal static class UacHelper
    {
        public static bool IsAdministrator
        {
            get
            {
                var id = WindowsIdentity.GetCurrent();
                var p = new WindowsPrincipal(id);
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Starts an elevated copy through UAC but, unlike ServiceGuard, keeps the current process
        /// running. Process.Start throws if the prompt is declined.
        /// </summary>
        public static void RelaunchAsAdministrator(bool keepArgs = true)
        {
            var exe = Application.ExecutablePath; // ของ WinForms
            var args = keepArgs ? string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(ServiceGuard.QuoteIfNeeded)) : "";
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = true, // ต้อง true เพื่อยกระดับ
                Verb = "runas",         // ตัวที่โชว์ UAC
                WorkingDirectory = AppContext.BaseDirectory
            };
            Process.Start(psi);
        }
    }
}
