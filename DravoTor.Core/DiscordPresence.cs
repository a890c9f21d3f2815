/*
 * Publishes a Discord Rich Presence activity over the desktop client's local named-pipe IPC, where
 * each frame is an 8-byte little-endian header (opcode, body length) followed by a JSON body.
 * Update turns server health into activity JSON and stores it in a shared field. Start runs a
 * background loop that connects to the first answering pipe, handshakes, and then resends the
 * activity whenever that field changes while also answering incoming frames. On I/O, protocol or
 * timeout failures the loop logs and reconnects after 15 seconds, and Dispose cancels the loop and
 * closes the live pipe.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DravoTor.Core;

public sealed class DiscordPresenceSettings
{
    public bool Enabled { get; set; } = true;
    public string ApplicationId { get; set; } = "";
    public string LargeImageKey { get; set; } = "";
    /// <summary>
    /// Requires a 16–20 character, ASCII-digit Application ID that parses as a nonzero ulong, so a
    /// 20-digit value above ulong.MaxValue fails TryParse and is rejected.
    /// </summary>
    public bool IsConfigured => Enabled && ApplicationId.Length is >= 16 and <= 20 &&
        ApplicationId.All(c => c is >= '0' and <= '9') && ulong.TryParse(ApplicationId, out var value) && value != 0;
}

public sealed class DiscordPresence : IDisposable
{
    /// <summary>
    /// Null properties are omitted from serialized payloads.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    readonly DiscordPresenceSettings settings;
    readonly Action<string>? log;
    readonly string pipePrefix;
    readonly TimeSpan refresh;
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Unix seconds at construction, sent as the activity start timestamp so elapsed time counts
    /// from here rather than from each Update.
    /// </summary>
    readonly long startedAt;
    Task? worker;
    /// <summary>
    /// Set only after a successful handshake and cleared in RunAsync's finally; Dispose takes it so
    /// closing the pipe can break a pending read or write.
    /// </summary>
    Stream? active;
    /// <summary>
    /// Latest activity JSON, written by Update from any thread and read by the session loop through
    /// Volatile; while null nothing is sent.
    /// </summary>
    string? desired;
    bool disposed;
    /// <summary>
    /// Lets Report drop a message identical to the one just logged, so the retry loop does not
    /// repeat the same line every 15 seconds.
    /// </summary>
    string? lastMessage;

    public DiscordPresence(DiscordPresenceSettings settings, Action<string>? log = null, string pipePrefix = "discord-ipc-", TimeSpan? refresh = null)
    {
        this.settings = settings;
        this.log = log;
        this.pipePrefix = pipePrefix;
        this.refresh = refresh ?? TimeSpan.FromSeconds(15);
        startedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    public void Update(string serverName, ServerHealth health)
    {
        // Presence data wins; without it, Offline shows the waiting text and any other
        // availability shows the checking text.
        var state = health.Presence is { } presence
            ? $"DayZ • ONLINE • {presence.Players}/{presence.MaxPlayers} players • {presence.PingMilliseconds} ms"
            : health.Availability == ServerAvailability.Offline ? "DayZ • OFFLINE • Waiting for server" : "DayZ • Checking server…";
        var image = string.IsNullOrWhiteSpace(settings.LargeImageKey) ? "https://community.example/favicon.png" : settings.LargeImageKey;
        var payload = new
        {
            type = 0,
            details = "DravoTor",
            state,
            timestamps = new { start = startedAt },
            assets = new { large_image = image, large_text = serverName.Length > 128 ? serverName[..128] : serverName },
            buttons = new[] { new { label = "Join Server", url = "https://community.example/join" }, new { label = "Get DravoTor", url = "https://community.example/download" } }
        };
        // Only stores the JSON; a running session sends it on its next loop pass, after the
        // refresh delay or an incoming frame.
        Volatile.Write(ref desired, JsonSerializer.Serialize(payload, Json));
    }

    public void Start()
    {
        // A second call while a worker exists does nothing.
        ObjectDisposedException.ThrowIf(disposed, this);
        if (worker is not null)
            return;
        // Returns without creating a worker, so a later Start can still begin once the settings
        // become valid.
        if (!settings.IsConfigured)
        {
            Report("Discord Rich Presence disabled or Application ID missing/invalid");
            return;
        }
        worker = Task.Run(RunAsync);
    }

    async Task RunAsync()
    {
        var token = stop.Token;
        while (!token.IsCancellationRequested)
        {
            Stream? pipe = null;
            try
            {
                pipe = await ConnectAsync(token);
                await SessionAsync(pipe, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or TimeoutException)
            {
                // Only these exception types lead to a retry; any other escapes and ends the
                // worker task faulted.
                Report($"waiting for Discord desktop Rich Presence: {ex.GetType().Name}: {ex.Message}");
                try
                {
                    // A stop request during the back-off exits the loop instead of waiting out the
                    // 15 seconds.
                    await Task.Delay(TimeSpan.FromSeconds(15), token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            finally
            {
                // Runs after both failure and normal session end, so active never points at a
                // disposed pipe.
                active = null;
                pipe?.Dispose();
            }
        }
    }

    async Task<Stream> ConnectAsync(CancellationToken token)
    {
        // Probes prefix0 through prefix9 in order with 150 ms each, so a scan with no client
        // running takes about 1.5 seconds before failing.
        for (var index = 0; index < 10; index++)
        {
            var pipe = new NamedPipeClientStream(".", pipePrefix + index, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(150, token);
                return pipe;
            }
            catch (TimeoutException)
            {
                // A timeout on this index just moves on to the next one.
                pipe.Dispose();
            }
            catch (IOException)
            {
                pipe.Dispose();
            }
            catch
            {
                // Anything else, including cancellation, disposes the pipe and propagates.
                pipe.Dispose();
                throw;
            }
        }
        // IOException is in RunAsync's retry set, so a missing client means retrying in 15
        // seconds.
        throw new IOException("desktop client not available; retrying automatically");
    }

    async Task SessionAsync(Stream pipe, CancellationToken token)
    {
        byte[] handshake = JsonSerializer.SerializeToUtf8Bytes(new { v = 1, client_id = settings.ApplicationId });
        await WriteFrameAsync(pipe, 0, handshake, token);
        // The first reply must not be an ERROR event, otherwise ThrowIfError raises IOException
        // and the connection is retried.
        var (_, response) = await ReadFrameAsync(pipe, token);
        using (var ready = JsonDocument.Parse(response)) ThrowIfError(ready.RootElement);
        active = pipe;
        Report("Discord Rich Presence connected");
        string? lastSent = null;
        Task<(int, byte[])>? readTask = null;
        while (!token.IsCancellationRequested)
        {
            var latest = Volatile.Read(ref desired);
            // lastSent starts null on each connection, so the current activity is always resent
            // after a reconnect.
            if (latest != lastSent && latest is not null)
            {
                using var activity = JsonDocument.Parse(latest);
                // A fresh nonce per SET_ACTIVITY frame, sent as opcode 1 with this process id.
                byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new { cmd = "SET_ACTIVITY", args = new { pid = Environment.ProcessId, activity = activity.RootElement }, nonce = Guid.NewGuid().ToString("N") });
                using var writeTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Caps a write at 5 seconds; the resulting cancellation is rethrown as
                // TimeoutException so RunAsync retries instead of treating it as a stop.
                writeTimeout.CancelAfter(TimeSpan.FromSeconds(5));
                try { await WriteFrameAsync(pipe, 1, payload, writeTimeout.Token); }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("activity write timed out"); }
                lastSent = latest;
            }
            // A new delay each pass, but readTask survives across passes so only one read is ever
            // outstanding on the pipe.
            var delayTask = Task.Delay(refresh, token);
            readTask ??= ReadFrameAsync(pipe, token);
            var completed = await Task.WhenAny(readTask, delayTask);
            if (completed == readTask)
            {
                var (code, body) = await readTask;
                readTask = null;
                // Opcode 3 bodies are echoed back unparsed as opcode 4; every other frame is
                // parsed and an ERROR event ends the session via IOException.
                using var document = code == 3 ? default : JsonDocument.Parse(body);
                if (code == 3)
                    await WriteFrameAsync(pipe, 4, body, token);
                else
                    ThrowIfError(document!.RootElement);
            }
        }
        // On stop, sends an opcode 2 frame with an empty body, uncancellable so the stop token
        // cannot abort it.
        await WriteFrameAsync(pipe, 2, Array.Empty<byte>(), CancellationToken.None);
    }

    public static async Task<(int, byte[])> ReadFrameAsync(Stream stream, CancellationToken token)
    {
        var header = new byte[8];
        await stream.ReadExactlyAsync(header, token);
        // Example header bytes 01 00 00 00 2A 00 00 00 give code 1 and length 42.
        int code = BinaryPrimitives.ReadInt32LittleEndian(header), length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        // Opcodes outside 0–4 and bodies over 64 KiB are rejected before the body buffer is
        // allocated.
        if (code is < 0 or > 4 || length is < 0 or > 64 * 1024) throw new InvalidDataException("Invalid Discord IPC frame");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token);
        return (code, body);
    }

    public static async Task WriteFrameAsync(Stream stream, int code, byte[] body, CancellationToken token)
    {
        if (body.Length > 64 * 1024) throw new InvalidDataException("Discord IPC frame is too large");
        // Header and body share one buffer so they go out in a single write.
        var data = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(data, code);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), body.Length);
        body.CopyTo(data, 8);
        await stream.WriteAsync(data, token);
        await stream.FlushAsync(token);
    }

    static void ThrowIfError(JsonElement json)
    {
        // An error carries data.message when present; otherwise a fixed text is used.
        if (json.TryGetProperty("evt", out var evt) && evt.GetString() == "ERROR")
            throw new IOException(json.TryGetProperty("data", out var data) && data.TryGetProperty("message", out var message) ? message.GetString() : "activity rejected");
    }

    void Report(string message) { if (lastMessage != message) { lastMessage = message; log?.Invoke(message); } }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Does not wait for the worker; cancellation plus closing the pipe lets the loop end on
        // its own.
        stop.Cancel();
        Interlocked.Exchange(ref active, null)?.Dispose();
    }
}
