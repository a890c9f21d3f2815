/*
 * Queries a DayZ server over the Steam A2S UDP protocol and turns the replies into a
 * ServerSnapshot. QueryAsync resolves an IPv4 address and sends A2S_INFO and then A2S_RULES
 * through ExchangeAsync, which retries a timed-out attempt once. ExchangeOnceAsync handles the
 * challenge handshake, and ReceiveAsync reassembles split replies and decompresses them when
 * needed. ParseInfo checks that the server is DayZ, and ParseMods unpacks the paged, escaped mod
 * list from the rules. The onPresence callback fires after the info reply and before the rules
 * query, so callers can see identity even if the mod query later fails.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Checksum;

namespace DravoTor.Core;

public sealed class DayZQueryClient
{
    /// <summary>
    /// Limit of 1 MiB (1048576 bytes), applied to reassembled fragment data, to the declared
    /// decompressed size and to the decompressed output.
    /// </summary>
    private const int MaxPayload = 1024 * 1024;
    /// <summary>
    /// Subtracted from the measured round trip to estimate ping: a measured 80 ms gives 45 ms.
    /// </summary>
    private const long QueryAnswerDelayMilliseconds = 35;

    /// <summary>
    /// A port outside 1..65535 throws at once. Caller cancellation surfaces as
    /// OperationCanceledException, while expiry of the internal deadline becomes a
    /// TimeoutException.
    /// </summary>
    public async Task<ServerSnapshot> QueryAsync(string host, int queryPort, CancellationToken token, TimeSpan? timeout = null, Action<ServerPresence>? onPresence = null)
    {
        if (queryPort is <= 0 or > 65535) throw new InvalidDataException("Query port ไม่ถูกต้อง");
        // One linked deadline, 12 seconds by default, covers DNS and both exchanges together.
        // Either the caller's token or the timeout can end the whole query.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout ?? TimeSpan.FromSeconds(12));
        try
        {
            var resolved = await Dns.GetHostAddressesAsync(host, deadline.Token);
            // Only IPv4 is taken because ExchangeOnceAsync creates its socket for InterNetwork.
            var address = resolved.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? throw new IOException("ไม่พบ IPv4 ของเซิร์ฟเวอร์");
            var endpoint = new IPEndPoint(address, queryPort);

            // A one-element array serves as an out slot, since async methods cannot take ref
            // parameters. A value of -1 means no reply was timed.
            var roundTrip = new long[] { -1 };
            var infoPacket = await ExchangeAsync(endpoint, 0x54, deadline.Token, roundTrip);
            var info = ParseInfo(infoPacket);
            // If no reply was timed, ping is 0. Otherwise it is clamped to at least 1, so a 20 ms
            // round trip gives max(-15, 1) = 1.
            var pingMilliseconds = roundTrip[0] < 0 ? 0 : Math.Max(roundTrip[0] - QueryAnswerDelayMilliseconds, 1);
            // Server identity is valid as soon as A2S_INFO is parsed; rules/mods may use a different fragment path.
            onPresence?.Invoke(new ServerPresence(info.Name, info.Map, info.Players, info.MaxPlayers, pingMilliseconds, info.Protected, DateTimeOffset.UtcNow));
            // No roundTrip slot is passed here, so ping reflects only the info exchange.
            var rulesPacket = await ExchangeAsync(endpoint, 0x56, deadline.Token);
            var mods = ParseMods(rulesPacket);
            return new(info.Name, info.Map, info.Players, info.MaxPlayers, pingMilliseconds, info.Protected, DateTimeOffset.UtcNow, mods);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // The filter above separates the internal deadline from caller cancellation. Only the
            // deadline case is rewrapped as a timeout.
            throw new TimeoutException($"เซิร์ฟเวอร์ {host}:{queryPort} ไม่ตอบ Query ภายในเวลาที่กำหนด ตรวจ Steam Query Port / UDP และลองใหม่");
        }
        catch (SocketException ex)
        {
            throw new IOException($"เชื่อมต่อ Query {host}:{queryPort} ไม่ได้: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Makes up to two attempts, each capped at 3500 ms and nested under the caller's token. Only
    /// an attempt timeout leads to a retry. Caller cancellation and parse or IO errors propagate
    /// immediately.
    /// </summary>
    private static async Task<byte[]> ExchangeAsync(IPEndPoint endpoint, byte requestType, CancellationToken token, long[]? roundTrip = null)
    {
        // UDP can lose or delay a packet; retry once within a bounded time.
        const int maxAttempts = 2;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            using var attemptDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            attemptDeadline.CancelAfter(TimeSpan.FromMilliseconds(3500));
            try
            {
                // Each attempt opens a fresh socket, so a late reply to the first attempt cannot
                // reach the second.
                return await ExchangeOnceAsync(endpoint, requestType, attemptDeadline.Token, roundTrip);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
            }
        }
        throw new TimeoutException($"เซิร์ฟเวอร์ {endpoint} ไม่ตอบ Steam Query หลังลองซ้ำ ตรวจ Query Port / UDP หรือรอเซิร์ฟเวอร์พร้อมแล้วลองใหม่");
    }

    private static async Task<byte[]> ExchangeOnceAsync(IPEndPoint endpoint, byte requestType, CancellationToken token, long[]? roundTrip = null)
    {
        using var socket = new UdpClient(AddressFamily.InterNetwork);
        socket.Connect(endpoint);
        // The info request carries the query string. The rules request starts bare, and its first
        // send appends four 0xFF bytes to ask the server for a challenge.
        byte[] requestBase = requestType == 0x54
            ? [0xFF, 0xFF, 0xFF, 0xFF, 0x54, .. Encoding.ASCII.GetBytes("Source Engine Query\0")]
            : [0xFF, 0xFF, 0xFF, 0xFF, 0x56];
        var request = requestType == 0x54 ? requestBase : [.. requestBase, 0xFF, 0xFF, 0xFF, 0xFF];
        // Allows up to three sends. A 5-byte reply starting with 0x41 is a challenge, and its 4
        // bytes are appended to requestBase for the next send.
        for (var challengeCount = 0; challengeCount < 3; challengeCount++)
        {
            var sentAt = Stopwatch.GetTimestamp();
            await socket.SendAsync(request, token);
            var packet = await ReceiveAsync(socket, token);
            if (roundTrip is not null)
            {
                var elapsed = (long)Stopwatch.GetElapsedTime(sentAt).TotalMilliseconds;
                // Keeps the shortest elapsed time across every send, including challenge rounds.
                if (roundTrip[0] < 0 || elapsed < roundTrip[0]) roundTrip[0] = elapsed;
            }
            if (packet.Length == 5 && packet[0] == 0x41)
            {
                request = [.. requestBase, .. packet.AsSpan(1)];
                continue;
            }
            // Info replies must start with 0x49 and rules replies with 0x45. Any other type is
            // rejected.
            if (packet.Length == 0 || packet[0] != (requestType == 0x54 ? 0x49 : 0x45))
                throw new InvalidDataException("รูปแบบคำตอบ A2S ไม่ถูกต้อง");
            return packet;
        }
        throw new IOException("เซิร์ฟเวอร์ส่ง Query challenge ซ้ำเกินกำหนด กรุณาลองใหม่");
    }

    /// <summary>
    /// Reads datagrams until one complete response arrives, up to 512 datagrams. A -1 header is a
    /// whole reply and is returned without its header. A -2 header is one fragment of a split
    /// reply.
    /// </summary>
    private static async Task<byte[]> ReceiveAsync(UdpClient socket, CancellationToken token)
    {
        var pieces = new SortedDictionary<int, byte[]>();
        uint? packetId = null; int total = 0; int receivedBytes = 0; uint? outputSize = null; uint? expectedCrc = null;
        for (var count = 0; count < 512; count++)
        {
            var received = await socket.ReceiveAsync(token);
            var p = received.Buffer;
            if (p.Length < 5) throw new InvalidDataException("A2S packet สั้นเกินไป");
            var header = BinaryPrimitives.ReadInt32LittleEndian(p);
            if (header == -1)
            {
                // A single-packet reply arriving after fragments have started counts as a mixed
                // response.
                if (packetId is not null) throw new InvalidDataException("A2S packet ปะปนหลายคำตอบ");
                return p[4..];
            }
            if (header != -2)
            {
                throw new InvalidDataException("ไม่รองรับรูปแบบ A2S packet นี้");
            }
            // A split header holds -1-style prefix -2, a 4-byte id, a total byte and an index
            // byte. The two bytes at offsets 10 and 11 are skipped by starting data at 12.
            if (p.Length < 12) throw new InvalidDataException("ไม่รองรับรูปแบบ A2S packet นี้");
            var id = BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(4));
            var packetTotal = p[8]; var index = p[9];
            if (packetTotal == 0 || packetTotal > 128 || index >= packetTotal) throw new InvalidDataException("A2S fragment index ไม่ถูกต้อง");
            // Every fragment must repeat the first fragment's id and total.
            if (packetId is uint expected && (id != expected || total != packetTotal)) throw new InvalidDataException("A2S fragments ไม่ใช่คำตอบเดียวกัน");
            packetId = id; total = packetTotal;
            var offset = 12;
            // The high bit of the id marks a compressed reply. Fragment 0 then carries the
            // decompressed size and CRC32 in bytes 12 to 19, so its data starts at 20.
            if ((id & 0x80000000u) != 0 && index == 0)
            {
                if (p.Length < 20) throw new InvalidDataException("A2S compressed header ไม่ครบ");
                outputSize = BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(12));
                expectedCrc = BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(16));
                if (outputSize > MaxPayload) throw new InvalidDataException("A2S response ใหญ่เกินกำหนด");
                offset = 20;
            }
            var data = p[offset..];
            // A duplicate index is tolerated only with identical bytes, and it is not counted
            // twice toward the size limit.
            if (pieces.TryGetValue(index, out var existing))
            {
                if (!existing.AsSpan().SequenceEqual(data)) throw new InvalidDataException("A2S fragment ซ้ำแต่ข้อมูลไม่ตรงกัน");
            }
            else
            {
                pieces[index] = data;
                receivedBytes += data.Length;
                if (receivedBytes > MaxPayload) throw new InvalidDataException("A2S response ใหญ่เกินกำหนด");
            }
            if (pieces.Count == total)
            {
                // SortedDictionary yields pieces in index order, so concatenation ignores arrival
                // order.
                var joined = pieces.Values.SelectMany(piece => piece).ToArray();
                if ((id & 0x80000000u) != 0)
                {
                    if (outputSize is null || expectedCrc is null) throw new InvalidDataException("A2S compressed metadata ไม่ครบ");
                    using var input = new BZip2InputStream(new MemoryStream(joined));
                    using var output = new MemoryStream();
                    var b = new byte[8192]; int n;
                    while ((n = input.Read(b)) > 0)
                    {
                        // Decompression stops as soon as the output would pass the declared size
                        // or MaxPayload.
                        if (output.Length + n > outputSize || output.Length + n > MaxPayload) throw new InvalidDataException("A2S decompressed size ไม่ถูกต้อง");
                        output.Write(b, 0, n);
                    }
                    joined = output.ToArray();
                    var crc = new Crc32(); crc.Update(joined);
                    if (joined.Length != outputSize || crc.Value != expectedCrc) throw new InvalidDataException("A2S compressed checksum ไม่ตรงกัน");
                }
                // The reassembled payload normally repeats the single-packet -1 header, which is
                // stripped here.
                return joined.Length >= 4 && BinaryPrimitives.ReadInt32LittleEndian(joined) == -1 ? joined[4..] : joined;
            }
        }
        throw new InvalidDataException("A2S fragments เกินกำหนด");
    }

    /// <summary>
    /// Reads the A2S_INFO fields in order and discards unused ones: protocol, folder, game, bots,
    /// server type, environment, VAC and version. If bytes remain, it reads the extra-data flag
    /// byte. Each set flag bit adds one optional field, and the fields must be consumed in this
    /// order.
    /// </summary>
    private static Info ParseInfo(byte[] packet)
    {
        using var r = new BinaryReader(new MemoryStream(packet));
        Require(r.ReadByte() == 0x49, "A2S_INFO header ไม่ถูกต้อง");
        r.ReadByte(); var name = ReadText(r); var map = ReadText(r); var folder = ReadText(r); ReadText(r);
        var appId = r.ReadUInt16(); var players = r.ReadByte(); var maxPlayers = r.ReadByte(); r.ReadByte(); r.ReadByte(); r.ReadByte(); var isProtected = r.ReadByte() != 0; r.ReadByte(); ReadText(r);
        ulong? gameId = null;
        if (r.BaseStream.Position < r.BaseStream.Length)
        {
            var edf = r.ReadByte();
            if ((edf & 0x80) != 0) _ = r.ReadUInt16();
            if ((edf & 0x10) != 0) _ = r.ReadUInt64();
            if ((edf & 0x40) != 0) { _ = r.ReadUInt16(); ReadText(r); }
            if ((edf & 0x20) != 0) ReadText(r);
            // The low 24 bits of the game ID hold the app ID.
            if ((edf & 0x01) != 0) gameId = r.ReadUInt64() & 0xFFFFFF;
        }
        // A present game ID must equal 221100, even if the folder says dayz. The app-id and folder
        // checks apply only when no game ID is sent.
        Require(gameId == 221100 || (gameId is null && (appId == 24492 || folder.Equals("dayz", StringComparison.OrdinalIgnoreCase))), "Query นี้ไม่ใช่เซิร์ฟเวอร์ DayZ");
        return new(name, map, players, maxPlayers, isProtected);
    }

    /// <summary>
    /// Only rules with two-byte names are used. The first byte is the page number and the second is
    /// the page total. The pages must form exactly 1..N, or parsing fails rather than reporting no
    /// mods.
    /// </summary>
    public static List<WorkshopMod> ParseMods(byte[] packet)
    {
        using var r=new BinaryReader(new MemoryStream(packet));
        Require(r.ReadByte()==0x45,"A2S_RULES header ไม่ถูกต้อง"); var count=r.ReadUInt16(); Require(count<=4096,"A2S rules มากเกินกำหนด");
        var pages = new SortedDictionary<int,byte[]>(); int expectedPageCount = 0;
        for(var i=0;i<count;i++) { var name=ReadCString(r); var value=ReadCString(r);
            if(name.Length==2)
            {
                var pageNumber=name[0]; var pageTotal=name[1];
                // Page numbers run from 1 to the total, and every page must agree on the same
                // total.
                Require(pageNumber>0 && pageTotal>0 && pageNumber<=pageTotal && (expectedPageCount==0 || expectedPageCount==pageTotal),"DayZ mod pages ไม่ถูกต้อง");
                expectedPageCount=pageTotal;
                if(pages.TryGetValue(pageNumber,out var existing)) Require(existing.AsSpan().SequenceEqual(value),"DayZ mod page ซ้ำแต่ข้อมูลไม่ตรงกัน");
                pages[pageNumber]=value;
            }
        }
        // The declared rule count must account for every byte of the packet.
        Require(r.BaseStream.Position==r.BaseStream.Length,"A2S_RULES มีข้อมูลส่วนเกิน");
        Require(expectedPageCount>0 && pages.Count==expectedPageCount && pages.Keys.SequenceEqual(Enumerable.Range(1,expectedPageCount)),"เซิร์ฟเวอร์ไม่ส่งรายการ Mods หรือส่งมาไม่ครบ จะไม่ถือว่าเป็น Vanilla");
        var packetBytes=pages.Values.SelectMany(p=>p).ToArray();
        // Server pages escape 0x01 reserved bytes; restore options, version, bitmask and variable mod rows.
        using var unescaped=new MemoryStream();
        // Unescapes the data: 0x01 followed by 1, 2 or 3 becomes 0x01, 0x00 or 0xFF. For example,
        // the pair 01 02 becomes a single 00.
        for(var i=0;i<packetBytes.Length;i++)
        {
            if(packetBytes[i]!=1){unescaped.WriteByte(packetBytes[i]);continue;}
            Require(i+1<packetBytes.Length && packetBytes[i+1] is >=1 and <=3,"DayZ binary escape ไม่ถูกต้อง");
            unescaped.WriteByte(packetBytes[++i] switch{1=>1,2=>0,_=>0xff});
        }
        unescaped.Position=0; using var m=new BinaryReader(unescaped);
        // The layout is a version byte (must be 2), one ignored byte, and a 16-bit bitmask. Each
        // set bit in the bitmask skips 4 bytes, so 0x0005 skips 8. A mod count byte follows.
        Require(m.ReadByte()==2,"ไม่รองรับ DayZ mod-query protocol เวอร์ชันนี้"); _=m.ReadByte(); var bitmask=m.ReadUInt16(); ReadExact(m, System.Numerics.BitOperations.PopCount(bitmask) * 4); var modCount=m.ReadByte(); var mods=new List<WorkshopMod>();
        // Each mod has an ignored 4-byte value, an ID of 1 to 8 bytes assembled little-endian, and
        // a UTF-8 name with a length prefix. Control characters in the name become spaces, and the
        // name is then trimmed.
        for(var i=0;i<modCount;i++) { _=m.ReadUInt32(); var idLength=m.ReadByte(); Require(idLength is >=1 and <=8,"Workshop ID length ไม่ถูกต้อง"); ulong id=0; for(var b=0;b<idLength;b++) id |= ((ulong)m.ReadByte())<<(8*b); var rawName=Encoding.UTF8.GetString(ReadExact(m,m.ReadByte())); var modName=new string(rawName.Select(c=>char.IsControl(c) ? ' ' : c).ToArray()).Trim();
            // A zero ID and a repeated ID are both rejected. A blank name is replaced by "Workshop
            // {id}".
            Require(id!=0,$"Mod {modName} ไม่มี Workshop ID สาธารณะ ต้องให้ผู้ดูแลจัดรายการก่อนเข้าเกม"); Require(mods.All(mod=>mod.Id!=id),"เซิร์ฟเวอร์ประกาศ Workshop ID ซ้ำ"); mods.Add(new(id,string.IsNullOrWhiteSpace(modName)?$"Workshop {id}":modName)); }
        // Next comes a count of length-prefixed entries that are skipped. If bytes remain after
        // them, one more length-prefixed block is skipped.
        var serverModCount=m.ReadByte(); for(var i=0;i<serverModCount;i++) ReadExact(m,m.ReadByte()); if(unescaped.Position<unescaped.Length) ReadExact(m,m.ReadByte());
        // The returned list is in the reverse of wire order.
        Require(unescaped.Position==unescaped.Length,"DayZ mod-query มีข้อมูลส่วนเกินที่ไม่รองรับ"); mods.Reverse(); return mods;
    }
    /// <summary>
    /// Returns the bytes before the zero terminator. More than 65536 non-zero bytes throws, and
    /// running out of input makes BinaryReader throw EndOfStreamException.
    /// </summary>
    private static byte[] ReadCString(BinaryReader reader)
    {
        using var bytes = new MemoryStream();
        for (var i = 0; i < 65536; i++)
        {
            var b = reader.ReadByte();
            if (b == 0) return bytes.ToArray();
            bytes.WriteByte(b);
        }
        throw new InvalidDataException("A2S string ยาวเกินกำหนด");
    }

    private static string ReadText(BinaryReader reader) => Encoding.UTF8.GetString(ReadCString(reader));
    /// <summary>
    /// ReadBytes returns fewer bytes at end of stream instead of throwing, so the length is checked
    /// here.
    /// </summary>
    private static byte[] ReadExact(BinaryReader reader,int size){var b=reader.ReadBytes(size);Require(b.Length==size,"DayZ binary data ไม่ครบ");return b;}
    private static void Require(bool condition, string message) { if (!condition) throw new InvalidDataException(message); }
    private sealed record Info(string Name, string Map, int Players, int MaxPlayers, bool Protected);
}
