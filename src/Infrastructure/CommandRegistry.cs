/*
 * Finds command handlers by name, ignoring case. A name listed in the alias table is first
 * replaced by its target, so it resolves to the handler registered under that target name.
 */
using System.Diagnostics.CodeAnalysis;
using Vallaza.Agent.Service.Commands;

namespace Vallaza.Agent.Service.Infrastructure;

public sealed class CommandRegistry
{
    private readonly Dictionary<string, ICommand> _byName;
    private readonly Dictionary<string, string> _aliases; // 레거시 → 표준명 매핑 

    public CommandRegistry(IEnumerable<ICommand> commands, IDictionary<string,string>? aliases = null)
    {
        // ToDictionary throws if two commands share a Name, including names that differ only in
        // case.
        _byName = commands.ToDictionary(c => c.Name, c => c, StringComparer.OrdinalIgnoreCase);
        _aliases = new Dictionary<string, string>(aliases ?? new Dictionary<string,string>(), StringComparer.OrdinalIgnoreCase);
    }

    public IEnumerable<string> Names => _byName.Keys;

    public bool TryGet(string name, [MaybeNullWhen(false)] out ICommand cmd)
    {
        if (_aliases.TryGetValue(name, out var mapped)) name = mapped;   // 별칭 치환
        return _byName.TryGetValue(name, out cmd);
    }
}
