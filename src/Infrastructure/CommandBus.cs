/*
 * Keeps one unbounded string channel per run id. CreateStream registers a channel, replacing any
 * channel already stored under that id, and Subscribe reads it back as an async sequence until the
 * channel is completed and drained. Each channel is set up for a single reader and a single
 * writer.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Vallaza.Agent.Service.Infrastructure;

/// <summary>
/// run_id별 구독 채널을 관리.
/// </summary>
public class CommandBus
{
    private readonly ConcurrentDictionary<string, Channel<string>> _streams = new();

    public Channel<string> CreateStream(string runId)
    {
        var ch = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true
        });
        _streams[runId] = ch;
        return ch;
    }

    public bool TryGetStream(string runId, out Channel<string> ch)
        => _streams.TryGetValue(runId, out ch!);

    public async IAsyncEnumerable<string> Subscribe(string runId)
    {
        // An unknown run id ends the sequence at once instead of waiting for a stream to appear.
        if (!_streams.TryGetValue(runId, out var ch))
        {
            yield break;
        }

        while (await ch.Reader.WaitToReadAsync())
        {
            while (ch.Reader.TryRead(out var msg))
            {
                yield return msg;
            }
        }
    }
}
