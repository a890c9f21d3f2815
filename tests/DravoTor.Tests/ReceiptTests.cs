/*
 * Round-trips the install receipt and shows how strictly both receipt formats are read: header
 * line, four-part version, CRLF line endings.
 */
using DravoTor.Core;

namespace DravoTor.Tests;

public class ReceiptTests
{
    [Fact]
    public void InstallReceipt_WritesAndReadsBack()
    {
        var folder = Directory.CreateTempSubdirectory("dravotor-receipt-").FullName;
        try
        {
            LauncherInstallReceipt.Write(folder, new Version(1, 9, 14, 0));

            // TryRead takes the file's text, not a path.
            Assert.True(LauncherInstallReceipt.TryRead(File.ReadAllText(Path.Combine(folder, LauncherInstallReceipt.FileName)), out var version));
            Assert.Equal(new Version(1, 9, 14, 0), version);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// The rejected texts are a three-part version, a different header, a leading plus sign, and an
    /// extra trailing line.
    /// </summary>
    [Theory]
    [InlineData("DRAVOTOR_INSTALL_V1\r\n1.9.14\r\n")]
    [InlineData("DRAVOTOR_INSTALL_V2\r\n1.9.14.0\r\n")]
    [InlineData("DRAVOTOR_INSTALL_V1\r\n+1.9.14.0\r\n")]
    [InlineData("DRAVOTOR_INSTALL_V1\r\n1.9.14.0\r\nextra\r\n")]
    public void InstallReceipt_RefusesOtherText(string text) => Assert.False(LauncherInstallReceipt.TryRead(text, out _));

    [Fact]
    public void GuardReceipt_RefusesAnUnknownState()
    {
        // The guard receipt starts with its header, the version and the state, each ending in
        // CRLF.
        Assert.StartsWith("VELNEVEX_LAUNCH_GUARD_V1\r\n1.9.14.0\r\nPASSED\r\n",
            LauncherGuardReceipt.Serialize(new Version(1, 9, 14, 0), "PASSED", DateTimeOffset.UnixEpoch));
        // Only known states are accepted, and any other state throws ArgumentException.
        Assert.Throws<ArgumentException>(() => LauncherGuardReceipt.Serialize(new Version(1, 9, 14, 0), "OPEN", DateTimeOffset.UnixEpoch));
    }
}
