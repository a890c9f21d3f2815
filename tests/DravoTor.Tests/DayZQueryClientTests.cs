using System.Net;
using System.Net.Sockets;
using System.Text;
using DravoTor.Core;

namespace DravoTor.Tests;

public class DayZQueryClientTests
{
    static readonly byte[] Challenge = [0x11, 0x22, 0x33, 0x44];

    [Fact]
    public async Task QueryAsync_ReadsInfoAfterChallengeAndModsOverTwoPages()
    {
        // 1001 needs two id bytes and 2_000_000_002 needs four, so both id lengths are exercised.
        byte[] mods = ModPayload((1001, "First"), (2_000_000_002, "Second"));
        var half = mods.Length / 2;
        // The escaped payload is split across two rules named [1, 2] and [2, 2], and the client
        // has to join them in that order.
        byte[] rules = RulesPacket(([1, 2], Escape(mods[..half])), ([2, 2], Escape(mods[half..])));
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var responder = RespondAsync(server, InfoPacket("Velnevex #1", "chernarusplus", 7, 60), rules, stop.Token);

        // Port 0 above let the system pick a free port, which is read back here.
        var snapshot = await new DayZQueryClient().QueryAsync("127.0.0.1", ((IPEndPoint)server.Client.LocalEndPoint!).Port, stop.Token);

        Assert.Equal("Velnevex #1", snapshot.Name);
        Assert.Equal("chernarusplus", snapshot.Map);
        Assert.Equal((7, 60), (snapshot.Players, snapshot.MaxPlayers));
        // The responder holds each info reply back 80 ms; the client subtracts its 35 ms allowance.
        Assert.InRange(snapshot.PingMilliseconds, 40, 5000);
        // The client gives the mods in the reverse of the server's order.
        Assert.Equal([(2_000_000_002ul, "Second"), (1001ul, "First")], snapshot.Mods.Select(m => (m.Id, m.Name)));
        // Cancelling ends the responder's receive loop, and its OperationCanceledException is
        // swallowed, so awaiting it does not throw.
        stop.Cancel();
        await responder;
    }

    [Fact]
    public void ParseMods_RefusesAMissingPage()
    {
        byte[] mods = ModPayload((1001, "First"));
        // Only the first of two announced pages is present, so parsing must fail.
        var error = Assert.Throws<InvalidDataException>(() => DayZQueryClient.ParseMods(RulesPacket(([1, 2], Escape(mods)))));
        Assert.Contains("ไม่ครบ", error.Message);
    }

    [Fact]
    public void ParseMods_DecodesTheEscapes()
    {
        // The id 0x0100FF01 holds 0x01, 0x00 and 0xFF, each of which the server escapes.
        byte[] mods = ModPayload((0x0100FF01, "Escaped"));
        Assert.Contains((byte)1, Escape(mods).Skip(1));
        Assert.Equal(0x0100FF01ul, Assert.Single(DayZQueryClient.ParseMods(RulesPacket(([1, 1], Escape(mods))))).Id);
    }

    static async Task RespondAsync(UdpClient server, byte[] info, byte[] rules, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var request = await server.ReceiveAsync(token);
                var packet = request.Buffer;
                // Byte 4 comes after the four 0xFF header bytes. An info request carries a 20-byte
                // query string after its type byte, so its challenge starts at 25. A rules request
                // carries the challenge right after the type byte, at 5.
                bool isInfo = packet[4] == 0x54;
                var challenge = isInfo ? packet.Skip(25).ToArray() : packet[5..];
                // A request without the expected challenge gets a 0x41 reply carrying it, so the
                // client must resend with the challenge.
                byte[] reply = !challenge.SequenceEqual(Challenge) ? [0x41, .. Challenge] : isInfo ? info : rules;
                // The info reply is delayed so the measured ping is well above zero.
                if (isInfo) await Task.Delay(80, token);
                byte[] datagram = [0xFF, 0xFF, 0xFF, 0xFF, .. reply];
                await server.SendAsync(datagram.AsMemory(), request.RemoteEndPoint, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    static byte[] InfoPacket(string name, string map, byte players, byte maxPlayers)
    {
        var body = new List<byte> { 0x49, 17 };
        foreach (var text in new[] { name, map, "dayz", "DayZ" }) body.AddRange(CString(text));
        body.AddRange(BitConverter.GetBytes((ushort)0));
        body.AddRange([players, maxPlayers, 0, (byte)'d', (byte)'w', 0, 1]);
        body.AddRange(CString("1.26"));
        body.Add(0x01);
        body.AddRange(BitConverter.GetBytes(221100ul));
        return body.ToArray();
    }

    static byte[] ModPayload(params (ulong Id, string Name)[] mods)
    {
        var body = new List<byte> { 2, 0, 0x01, 0x00, 1, 2, 3, 4, (byte)mods.Length };
        foreach (var (id, name) in mods)
        {
            body.AddRange([9, 9, 9, 9]);
            // The id is written little-endian with trailing zero bytes dropped. 1001 (0x03E9)
            // becomes E9 03 with length 2.
            var idBytes = BitConverter.GetBytes(id).Reverse().SkipWhile(b => b == 0).Reverse().ToArray();
            body.Add((byte)idBytes.Length);
            body.AddRange(idBytes);
            body.Add((byte)Encoding.UTF8.GetByteCount(name));
            body.AddRange(Encoding.UTF8.GetBytes(name));
        }
        body.Add(0);
        return body.ToArray();
    }

    /// <summary>
    /// 1 becomes 1 1, 0 becomes 1 2 and 0xFF becomes 1 3. The escaped value then holds no 0, which
    /// would end the string, and no 0xFF.
    /// </summary>
    static byte[] Escape(byte[] raw) =>
        raw.SelectMany(b => b switch { 1 => new byte[] { 1, 1 }, 0 => [1, 2], 0xFF => [1, 3], _ => [b] }).ToArray();

    static byte[] RulesPacket(params (byte[] Name, byte[] Value)[] rules)
    {
        var body = new List<byte> { 0x45 };
        // The count includes the fixed allowedBuild rule written ahead of the given ones.
        body.AddRange(BitConverter.GetBytes((ushort)(rules.Length + 1)));
        body.AddRange(CString("allowedBuild"));
        body.AddRange(CString("0"));
        foreach (var (name, value) in rules)
        {
            body.AddRange([.. name, 0]);
            body.AddRange([.. value, 0]);
        }
        return body.ToArray();
    }

    static byte[] CString(string text) => [.. Encoding.UTF8.GetBytes(text), 0];
}
