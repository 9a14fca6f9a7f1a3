/*
 * Emits a script that stops the DoSvc service, empties its cache folder under ProgramData and
 * starts the service again. It takes no arguments, and SanitizeArgs always succeeds.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace Vallaza.Agent.Service.Commands
{
    public sealed class CleanupDeliveryCommand : ICommand
    {
        public string Name => "cleanup_delivery";

        private static readonly IReadOnlyDictionary<string, string> _allowedArgs
            = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());

        public IReadOnlyDictionary<string, string> AllowedArgs => _allowedArgs;

        public bool SanitizeArgs(Dictionary<string, string> args, out string error) { error = null; return true; }

        public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers)
        {
            // The marker carries its own newline because plain AppendLine lines follow it.
            string Phase(string n) => withPhaseMarkers ? $"Write-Output \"__PHASE: {n}\"\n" : string.Empty;

            var sb = new StringBuilder();
            sb.AppendLine("$ErrorActionPreference='Stop'");
            sb.Append(Phase("Delivery Optimization 중지"));
            sb.AppendLine("Stop-Service -Name DoSvc -Force -ErrorAction SilentlyContinue");
            sb.Append(Phase("캐시 삭제"));
            sb.AppendLine("$p = \"$env:ProgramData\\\\Microsoft\\\\Windows\\\\DeliveryOptimization\\\\Cache\"");
            // Only the folder's contents are removed, so Cache itself stays. SilentlyContinue on
            // the delete and on both service calls stops a missing service or locked file from
            // ending the script under Stop.
            sb.AppendLine("if(Test-Path $p){ Remove-Item \"$p\\\\*\" -Recurse -Force -ErrorAction SilentlyContinue }");
            sb.Append(Phase("서비스 시작"));
            sb.AppendLine("Start-Service -Name DoSvc -ErrorAction SilentlyContinue");
            return sb.ToString();
        }
    }
}
