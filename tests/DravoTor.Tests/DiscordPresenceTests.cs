using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using DravoTor.Core;

namespace DravoTor.Tests;

public class DiscordPresenceTests
{
    [Fact]
    public async Task Presence_HandshakesSendsTheActivityAndEndsOnAnError()
    {
        // A fresh GUID in the prefix keeps this pipe apart from any other pipe. The client is
        // given the prefix, and the server listens on prefix + "0".
        var prefix = $"dravotor-test-{Guid.NewGuid():N}-";
        // Caps every wait at 20 seconds, so a client that never connects or answers fails the test
        // instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await using var pipe = new NamedPipeServerStream(prefix + "0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // RunContinuationsAsynchronously keeps the awaiting test code off the client's callback
        // thread when the result is set.
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var health = new ServerHealth();
        health.Received(new ServerPresence("Velnevex", "chernarusplus", 12, 60, 42, false, DateTimeOffset.UtcNow));
        // The callback ignores every message except the one carrying the test's error text, so
        // ordinary log lines cannot complete the task early.
        using var presence = new DiscordPresence(new DiscordPresenceSettings { ApplicationId = "123456789012345678" },
            message => { if (message.Contains("rejected by test")) ended.TrySetResult(message); }, prefix, TimeSpan.FromMilliseconds(50));
        // Update runs before Start, so the first activity the client sends already carries the
        // health sample.
        presence.Update("Velnevex", health);

        presence.Start();
        await pipe.WaitForConnectionAsync(timeout.Token);
        // The client's first frame must be the handshake, with opcode 0 and the application id as
        // client_id.
        var (opcode, body) = await DiscordPresence.ReadFrameAsync(pipe, timeout.Token);
        Assert.Equal(0, opcode);
        Assert.Equal("123456789012345678", JsonDocument.Parse(body).RootElement.GetProperty("client_id").GetString());
        // The client only sends its activity after the READY dispatch arrives as an opcode 1
        // frame.
        await DiscordPresence.WriteFrameAsync(pipe, 1, Encoding.UTF8.GetBytes("""{"cmd":"DISPATCH","evt":"READY"}"""), timeout.Token);

        (opcode, body) = await DiscordPresence.ReadFrameAsync(pipe, timeout.Token);
        var activity = JsonDocument.Parse(body).RootElement;
        Assert.Equal((1, "SET_ACTIVITY"), (opcode, activity.GetProperty("cmd").GetString()));
        var sent = activity.GetProperty("args").GetProperty("activity");
        // The state line joins the game, the availability, players as 12/60 and the 42 ms ping
        // with bullet separators.
        Assert.Equal("DayZ • ONLINE • 12/60 players • 42 ms", sent.GetProperty("state").GetString());
        // The server name is the large image's hover text, the activity's own field for it.
        Assert.Equal("Velnevex", sent.GetProperty("assets").GetProperty("large_text").GetString());
        // Guards against the hover text also leaking out under a camelCase name.
        Assert.False(sent.TryGetProperty("largeText", out _));

        // The ERROR event must end the session, and the reported message must name IOException
        // along with the server's text.
        await DiscordPresence.WriteFrameAsync(pipe, 1, Encoding.UTF8.GetBytes("""{"evt":"ERROR","data":{"message":"rejected by test"}}"""), timeout.Token);
        Assert.Contains("IOException", await ended.Task.WaitAsync(timeout.Token));
    }
}
