// Stand-in for the Windows WScript.Shell COM object, which hosts without COM lack. Compiled into
// the installer only off Windows, where Interaction.CreateObject finds it by its ProgId. A shortcut
// is saved as a plain text file holding its target, working directory and description.
using System.Runtime.InteropServices;

namespace MDKTrackerSetup.Stubs;

[ProgId("WScript.Shell")]
public sealed class WScriptShell
{
    public WScriptShortcut CreateShortcut(string path)
    {
        return new WScriptShortcut(path);
    }
}

public sealed class WScriptShortcut(string path)
{
    public string TargetPath { get; set; } = string.Empty;

    public string WorkingDirectory { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllLines(path,
        [
            $"TargetPath={TargetPath}",
            $"WorkingDirectory={WorkingDirectory}",
            $"Description={Description}"
        ]);
    }
}
