/*
 * Indexes command handlers by trimmed, case-insensitive name so that TryGet can look them up and
 * Names can list them sorted.
 */
using System.Collections.Concurrent;

namespace Vallaza.Agent.Service.Commands;

public sealed class CommandRegistry
{
    private readonly Dictionary<string, ICommand> _map;

    public CommandRegistry(IEnumerable<ICommand> commands)
    {
        _map = new Dictionary<string, ICommand>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in commands ?? Enumerable.Empty<ICommand>())
        {
            if (c == null) continue;
            var key = c.Name?.Trim();
            if (string.IsNullOrWhiteSpace(key)) continue;

            // Because keys compare without case, "disk_check" and " Disk_Check" collide once
            // trimmed. Null handlers and blank names never reach this check.
            if (_map.ContainsKey(key))
            {
                // 중복 명령어는 경고 로그 후 마지막 등록본 사용
                Console.WriteLine($"[CommandRegistry] Duplicate command name '{key}' -> keeping {c.GetType().Name}");
                _map[key] = c;
            }
            else _map.Add(key, c);
        }
    }

    public bool TryGet(string name, out ICommand handler)
        => _map.TryGetValue(name ?? "", out handler!);
    public IEnumerable<string> Names => _map.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
}
