/*
 * Builds a PowerShell script that writes the systeminfo output to sysinfo.txt on the running
 * account's desktop, then appends a short summary of computer name, user, Windows edition, CPU,
 * memory and GPUs.
 */
using System.Text;
using System.Collections.ObjectModel;

namespace Vallaza.Agent.Service.Commands;

public sealed class SysinfoReportCommand : ICommand {
    public string Name => "sysinfo_report";
    private static readonly IReadOnlyDictionary<string, string> _allowedArgs =
        new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>()
        );

    public IReadOnlyDictionary<string, string> AllowedArgs => _allowedArgs;

    public bool SanitizeArgs(Dictionary<string, string> args, out string? error) {
        error = null;
        return true;
    }

    public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers) {
        string Phase(string n) => withPhaseMarkers ? $"Write-Output \"__PHASE: {n}\"\n" : string.Empty;
        var sb = new StringBuilder();
        sb.Append(Phase("시스템 정보 수집"));
        sb.AppendLine("$ErrorActionPreference='Stop'");
        sb.AppendLine("$desk = [Environment]::GetFolderPath('Desktop')");
        sb.AppendLine("$out  = Join-Path $desk 'sysinfo.txt'");
        sb.AppendLine("$lines = @()");
        sb.AppendLine("$lines += \"PC:   $env:COMPUTERNAME\"");
        sb.AppendLine("$lines += \"User: $env:USERNAME\"");
        sb.AppendLine("$lines += \"OS:   \" + (Get-ItemProperty 'HKLM:\\\\SOFTWARE\\\\Microsoft\\\\Windows NT\\\\CurrentVersion').ProductName");
        sb.AppendLine("$lines += \"CPU:  \" + (Get-CimInstance Win32_Processor | Select-Object -First 1 -ExpandProperty Name)");
        // Total bytes are divided by 1GB and rounded to one decimal: 8,455,000,000 bytes gives 7.9
        // GB.
        sb.AppendLine("$lines += \"RAM:  \" + [Math]::Round((Get-CimInstance Win32_ComputerSystem).TotalPhysicalMemory/1GB,1) + ' GB'");
        // Several video adapters are joined with commas on one line.
        sb.AppendLine("$lines += \"GPU:  \" + ((Get-CimInstance Win32_VideoController | Select-Object -ExpandProperty Name) -join ', ')");
        sb.AppendLine("$lines += \"\"");
        sb.AppendLine("'' | Out-Null");
        // Set-Content replaces any earlier file with the systeminfo text, so the summary lines
        // land after it, at the end of the file.
        sb.AppendLine("systeminfo | Out-String | Set-Content -Path $out -Encoding UTF8");
        sb.AppendLine("$lines -join [Environment]::NewLine | Add-Content -Path $out -Encoding UTF8");
        // Only the saved path is printed; the report itself stays in the file.
        sb.AppendLine("Write-Output (\"saved: \" + $out)");
        return sb.ToString();
    }
}
