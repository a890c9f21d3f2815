// Stand-in for SteamKit2's DepotManifest, which NuGet does not serve here: only the members that
// DravoTor.Core calls. It reads Steam's binary depot manifest as it lies in a depotcache folder:
// sections of a little-endian uint32 magic and uint32 length, each followed by a protobuf message
// read with the served package Google.Protobuf.
using System.Buffers.Binary;
using Google.Protobuf;

namespace SteamKit2;

[Flags]
public enum EDepotFileFlag
{
    /// <summary>
    /// This stub names only Directory. Other flag bits read from a file survive the cast in
    /// ReadFile but have no names here, whereas SteamKit2's enum names them.
    /// </summary>
    Directory = 64
}

public sealed class DepotManifest
{
    const uint PayloadMagic = 0x71F617D0;
    const uint MetadataMagic = 0x1F4812BE;
    const uint SignatureMagic = 0x1B81B817;
    const uint EndMagic = 0x32C415AB;

    public sealed class FileData
    {
        public string FileName { get; init; } = "";
        public EDepotFileFlag Flags { get; init; }
        public ulong TotalSize { get; init; }
    }

    public List<FileData>? Files { get; private set; }
    public uint DepotID { get; private set; }
    public ulong ManifestGID { get; private set; }
    public bool FilenamesEncrypted { get; private set; }

    /// <summary>
    /// The manifest, or null when the file is missing, truncated or not a depot manifest.
    /// </summary>
    public static DepotManifest? LoadFromFile(string path)
    {
        try
        {
            return Parse(File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidProtocolBufferException or InvalidDataException)
        {
            return null;
        }
    }

    static DepotManifest Parse(byte[] data)
    {
        var manifest = new DepotManifest();
        bool payload = false, metadata = false;
        var offset = 0;
        while (true)
        {
            if (data.Length - offset < 4) throw new InvalidDataException("Depot manifest is truncated.");
            var magic = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));
            offset += 4;
            if (magic == EndMagic) break;
            if (data.Length - offset < 4) throw new InvalidDataException("Depot manifest is truncated.");
            var length = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));
            offset += 4;
            if (length > data.Length - offset) throw new InvalidDataException("Depot manifest section is truncated.");
            var section = new CodedInputStream(data, offset, (int)length);
            offset += (int)length;
            switch (magic)
            {
                case PayloadMagic: manifest.Files = ReadPayload(section); payload = true; break;
                case MetadataMagic: manifest.ReadMetadata(section); metadata = true; break;
                case SignatureMagic: break;
                default: throw new InvalidDataException("Unknown depot manifest section.");
            }
        }
        if (!payload || !metadata) throw new InvalidDataException("Depot manifest lacks its file list or metadata.");
        return manifest;
    }

    static List<FileData> ReadPayload(CodedInputStream input)
    {
        var files = new List<FileData>();
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if (tag == WireTag(1, WireFormat.WireType.LengthDelimited))
                files.Add(ReadFile(new CodedInputStream(input.ReadBytes().ToByteArray())));
            else
                input.SkipLastField();
        }
        return files;
    }

    static FileData ReadFile(CodedInputStream input)
    {
        string name = "";
        ulong size = 0;
        uint flags = 0;
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if (tag == WireTag(1, WireFormat.WireType.LengthDelimited)) name = input.ReadString();
            else if (tag == WireTag(2, WireFormat.WireType.Varint)) size = input.ReadUInt64();
            else if (tag == WireTag(3, WireFormat.WireType.Varint)) flags = input.ReadUInt32();
            else input.SkipLastField();
        }
        return new FileData { FileName = name, TotalSize = size, Flags = (EDepotFileFlag)flags };
    }

    void ReadMetadata(CodedInputStream input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if (tag == WireTag(1, WireFormat.WireType.Varint)) DepotID = input.ReadUInt32();
            else if (tag == WireTag(2, WireFormat.WireType.Varint)) ManifestGID = input.ReadUInt64();
            else if (tag == WireTag(4, WireFormat.WireType.Varint)) FilenamesEncrypted = input.ReadBool();
            else input.SkipLastField();
        }
    }

    static uint WireTag(int field, WireFormat.WireType type) => WireFormat.MakeTag(field, type);
}
