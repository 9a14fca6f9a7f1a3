using System.Text.Json;
using Microsoft.AspNetCore.Http;


namespace Vallaza.Agent.Service.Infrastructure
{
    public static class Sse
    {
        static readonly JsonSerializerOptions _json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        /// <summary>
        /// Writes one data line of camelCase JSON and a blank line, then flushes, so the client
        /// receives each message immediately.
        /// </summary>
        public static async Task Send(HttpResponse res, object payload, CancellationToken ct = default)
        {
            EnsureSseHeaders(res);
            var json = JsonSerializer.Serialize(payload, _json);
            await res.WriteAsync("data: ", ct);
            await res.WriteAsync(json, ct);
            await res.WriteAsync("\n\n", ct);
            await res.Body.FlushAsync(ct);
        }

        /// <summary>
        /// Clients ignore lines starting with a colon, which makes this usable as a keep-alive.
        /// </summary>
        public static async Task Comment(HttpResponse res, string comment, CancellationToken ct = default)
        {
            EnsureSseHeaders(res);
            await res.WriteAsync(": " + comment + "\n\n", ct);
            await res.Body.FlushAsync(ct);
        }

        // ถ้าต้อง event:/id: ชัดเจน (ระยะยาว)
        public static async Task SendEvent(HttpResponse res, string eventName, object payload, string? id = null, CancellationToken ct = default)
        {
            EnsureSseHeaders(res);
            if (!string.IsNullOrEmpty(id)) await res.WriteAsync("id: " + id + "\n", ct);
            // eventName and id are written as is, so they must not contain newlines.
            await res.WriteAsync("event: " + eventName + "\n", ct);
            var json = JsonSerializer.Serialize(payload, _json);
            await res.WriteAsync("data: ", ct);
            await res.WriteAsync(json, ct);
            await res.WriteAsync("\n\n", ct);
            await res.Body.FlushAsync(ct);
        }

        private static void EnsureSseHeaders(HttpResponse res)
        {
            // Headers can only be set before the body starts. Later calls leave them unchanged.
            if (res.HasStarted) return;
            res.StatusCode = 200;
            res.ContentType = "text/event-stream; charset=utf-8";
            res.Headers["Cache-Control"] = "no-cache";
            res.Headers["X-Accel-Buffering"] = "no"; // กัน proxy บัฟเฟอร์
        }
    }
}
