using System.Collections.Generic;
using System.IO.Compression;

namespace MDKTrackerSetup;

internal sealed record PayloadValidationResult(
    string DirectoryPath,
    IReadOnlyList<string> MissingFiles)
{
    public bool IsValid => MissingFiles.Count == 0;
}
