/*
 * Tests the workshop download check against a fake Steam library. The constructor creates a mod
 * folder with two files and an appworkshop record naming the mod's latest manifest. It also writes
 * that manifest into depotcache, encoded as protobuf sections. Inspect must find the manifest
 * through the record and compare each listed file's presence and size with the folder. It must
 * also refuse paths that leave the folder and manifests for another depot.
 */
using DravoTor.Core;
using Google.Protobuf;

namespace DravoTor.Tests;

public sealed class WorkshopContentVerifierTests : IDisposable
{
    const ulong ModId = 1559212036;
    /// <summary>
    /// The same id is written into the workshop record, into the manifest's file name and into its
    /// metadata.
    /// </summary>
    const ulong ManifestId = 8_123_456_789_012_345_678;
    readonly string library = Directory.CreateTempSubdirectory("dravotor-workshop-").FullName;
    readonly string mod;

    public WorkshopContentVerifierTests()
    {
        mod = Path.Combine(library, "steamapps", "workshop", "content", "221100", ModId.ToString());
        Directory.CreateDirectory(Path.Combine(mod, "Addons"));
        File.WriteAllBytes(Path.Combine(mod, "Addons", "core.pbo"), new byte[12]);
        File.WriteAllBytes(Path.Combine(mod, "meta.cpp"), new byte[5]);
        // Nested quoted key/value text in which WorkshopItemDetails maps the mod id to its
        // latest_manifest.
        File.WriteAllText(Path.Combine(library, "appworkshop_221100.acf"),
            $"\"AppWorkshop\"\n{{\n\t\"WorkshopItemDetails\"\n\t{{\n\t\t\"{ModId}\"\n\t\t{{\n\t\t\t\"latest_manifest\"\t\t\"{ManifestId}\"\n\t\t}}\n\t}}\n}}\n");
        Directory.CreateDirectory(Path.Combine(library, "depotcache"));
        // The "Addons" entry with flags 64 is not counted among the expected files, as the count
        // of 2 in the first test shows.
        File.WriteAllBytes(Path.Combine(library, "depotcache", $"221100_{ManifestId}.manifest"),
            Manifest(("Addons", 0, 64), ("Addons\\core.pbo", 12, 0), ("meta.cpp", 5, 0)));
    }

    public void Dispose() => Directory.Delete(library, true);

    [Fact]
    public void Inspect_FindsTheManifestThroughTheWorkshopRecordAndPasses()
    {
        var check = WorkshopContentVerifier.Inspect(mod, 0, [], CancellationToken.None);

        Assert.True(check.IsComplete);
        // 17 bytes is the 12-byte pbo plus the 5-byte meta.cpp, and one of the two files is a pbo.
        Assert.Equal((2, 1, 17ul, ManifestId), (check.ExpectedFiles, check.PboFiles, check.ActualBytes, check.ManifestId));
    }

    [Fact]
    public void Inspect_CountsAMissingFileAndAWrongSize()
    {
        File.Delete(Path.Combine(mod, "meta.cpp"));
        // Shrinking the pbo from 12 to 3 bytes makes a size mismatch, while meta.cpp becomes a
        // missing file.
        File.WriteAllBytes(Path.Combine(mod, "Addons", "core.pbo"), new byte[3]);

        var check = WorkshopContentVerifier.Inspect(mod, 0, [], CancellationToken.None);

        Assert.False(check.IsComplete);
        Assert.Equal((1, 1), (check.MissingFiles, check.WrongSizeFiles));
        // The examples list manifest-relative paths with backslashes. Order is used because the
        // verifier's order is not fixed.
        Assert.Equal(["Addons\\core.pbo", "meta.cpp"], check.Examples.Order());
    }

    [Fact]
    public void Inspect_RefusesAnEntryThatClimbsOutOfTheFolder()
    {
        // A "..\..\" entry resolves outside the mod folder, and the whole inspection is refused.
        File.WriteAllBytes(Path.Combine(library, "depotcache", $"221100_{ManifestId}.manifest"), Manifest(("..\\..\\evil.pbo", 1, 0)));

        Assert.Throws<InvalidDataException>(() => WorkshopContentVerifier.Inspect(mod, 0, [], CancellationToken.None));
    }

    [Fact]
    public void Inspect_RefusesAManifestOfAnotherDepot()
    {
        // The metadata names depot 221101 while the file name and record use 221100, and the
        // mismatch is refused.
        File.WriteAllBytes(Path.Combine(library, "depotcache", $"221100_{ManifestId}.manifest"), Manifest(depot: 221101, ("meta.cpp", 5, 0)));

        Assert.Throws<InvalidDataException>(() => WorkshopContentVerifier.Inspect(mod, 0, [], CancellationToken.None));
    }

    static byte[] Manifest(params (string Name, ulong Size, uint Flags)[] files) => Manifest(221100, files);

    static byte[] Manifest(uint depot, params (string Name, ulong Size, uint Flags)[] files)
    {
        using var payload = new MemoryStream();
        var payloadOut = new CodedOutputStream(payload);
        // Each file becomes a protobuf message with the name as field 1, the size as field 2 and
        // the flags as field 3. These messages are then repeated as field 1 of the payload.
        foreach (var (name, size, flags) in files)
        {
            using var entry = new MemoryStream();
            var entryOut = new CodedOutputStream(entry);
            entryOut.WriteTag(1, WireFormat.WireType.LengthDelimited);
            entryOut.WriteString(name);
            entryOut.WriteTag(2, WireFormat.WireType.Varint);
            entryOut.WriteUInt64(size);
            entryOut.WriteTag(3, WireFormat.WireType.Varint);
            entryOut.WriteUInt32(flags);
            entryOut.Flush();
            payloadOut.WriteTag(1, WireFormat.WireType.LengthDelimited);
            payloadOut.WriteBytes(ByteString.CopyFrom(entry.ToArray()));
        }
        payloadOut.Flush();

        using var metadata = new MemoryStream();
        var metadataOut = new CodedOutputStream(metadata);
        // The metadata carries the depot as field 1, the manifest id as field 2 and a false value
        // in field 4.
        metadataOut.WriteTag(1, WireFormat.WireType.Varint);
        metadataOut.WriteUInt32(depot);
        metadataOut.WriteTag(2, WireFormat.WireType.Varint);
        metadataOut.WriteUInt64(ManifestId);
        metadataOut.WriteTag(4, WireFormat.WireType.Varint);
        metadataOut.WriteBool(false);
        metadataOut.Flush();

        using var file = new MemoryStream();
        using var writer = new BinaryWriter(file);
        // Each section is a 4-byte tag, a 4-byte length and then the body, all little-endian as
        // BinaryWriter writes them. The third section holds two filler bytes.
        foreach (var (magic, body) in new[] { (0x71F617D0u, payload.ToArray()), (0x1F4812BEu, metadata.ToArray()), (0x1B81B817u, new byte[] { 1, 2 }) })
        {
            writer.Write(magic);
            writer.Write((uint)body.Length);
            writer.Write(body);
        }
        // A final tag with no length or body closes the file.
        writer.Write(0x32C415ABu);
        return file.ToArray();
    }
}
