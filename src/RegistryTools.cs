/*
 * Turns a text path like "HKLM\Software\..." into an open registry key: the first segment picks
 * the hive, and the rest is opened, or created when asked, beneath it; any failure gives null.
 */
using Microsoft.Win32;

namespace Vallaza.Agent.Service;

/// <summary>Открывает ключ реестра по строке вида "HKLM\Software\...".</summary>
internal static class RegistryTools
{
    public static RegistryKey? Open(string path, bool writable = false, bool create = false)
    {
        try
        {
            var parts = path.Split('\\', 2);
            var hive = parts[0];
            // A path with no backslash makes this slice start past the end and throw, so the
            // caller gets null.
            var sub = path[(hive.Length + 1)..];

            RegistryKey root = hive.ToUpperInvariant() switch
            {
                "HKLM" or "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
                "HKCU" or "HKEY_CURRENT_USER"  => Registry.CurrentUser,
                _                              => throw new ArgumentException("unknown hive: " + hive),
            };

            var key = root.OpenSubKey(sub, writable);
            if (key == null && create)
                key = root.CreateSubKey(sub, writable);
            return key;
        }
        catch
        {
            // Unknown hives end here too, as null rather than an exception.
            return null;
        }
    }
}
