/*
 * Records the installed client version and, per file path, the last recorded SHA-256, size and UTC
 * write ticks; path keys match regardless of case.
 */
using System.Collections.Generic;

namespace CysaFen.Launcher.Models;

public sealed class LocalPatchState
{
    public string ClientVersion { get; set; } = string.Empty;
    public Dictionary<string, LocalPatchFileState> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class LocalPatchFileState
{
    public string Sha256 { get; set; } = string.Empty;
    public long Size { get; set; }
    public long LastWriteTicksUtc { get; set; }
}
