/*
 * Holds the counts from checking workshop files against a manifest, and derives a completeness
 * flag and a one-line summary from them.
 */
namespace DravoTor.Core;

public sealed record WorkshopContentCheck(
    bool ManifestChecked,
    int ExpectedFiles,
    int MissingFiles,
    int WrongSizeFiles,
    int PboFiles,
    ulong ActualBytes,
    IReadOnlyList<string> Examples)
{
    /// <summary>
    /// For example, 10 expected, 0 missing, 0 wrong-size and 3 PBO files counts as complete, but 0
    /// PBO files does not.
    /// </summary>
    public bool IsComplete =>
        ManifestChecked &&
        ExpectedFiles > 0 &&
        MissingFiles == 0 &&
        WrongSizeFiles == 0 &&
        PboFiles > 0;

    public string Summary =>
        $"Manifest={ManifestId}; Files={ExpectedFiles}; Missing={MissingFiles}; WrongSize={WrongSizeFiles}; PBO={PboFiles}; Bytes={ActualBytes}; Examples={string.Join(", ", Examples)}";

    /// <summary>
    /// Set only through an object initializer; left unset it is 0, and the summary shows that
    /// value.
    /// </summary>
    public ulong ManifestId { get; init; }
}
