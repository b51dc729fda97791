/*
 * Records a checked directory and its missing file names; valid when none are missing.
 */
using System.Collections.Generic;

namespace MDKTrackerSetup;

internal sealed record PayloadValidationResult(
    string DirectoryPath,
    IReadOnlyList<string> MissingFiles)
{
    public bool IsValid => MissingFiles.Count == 0;
}
