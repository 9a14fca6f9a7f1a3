namespace Vallaza.Agent.Service;

/// <summary>Один установленный софт.</summary>
public sealed record AppItem(
    string Name, string Publisher, string Version, string InstallLocation);

/// <summary>Одна точка автозапуска.</summary>
public sealed record AutorunItem(
    string Id, string Kind, string Name,
    string Source, string Command, string Path, bool Enabled);
