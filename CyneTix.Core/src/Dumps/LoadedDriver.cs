namespace CyneTix.Core.Dumps;

using System;

/// <summary>
/// One driver image the dump recorded as loaded: the name it was loaded under, where it
/// begins, and how long it is.
///
/// The operating system records either a bare file name or a full path; <see cref="Path"/>
/// keeps what was recorded, and <see cref="FromPath"/> reduces the name to its file name
/// through <see cref="FileNameOf"/>.
/// </summary>
public sealed record LoadedDriver(string Name, ulong ImageBase, uint ImageSize)
{
    /// <summary>The name or path as recorded; the same as <see cref="Name"/> unless set.</summary>
    public string Path { get; init; } = Name;

    /// <summary>Whether an address falls inside this image's range.</summary>
    public bool Contains(ulong address) =>
        ImageSize > 0 && address >= ImageBase && address - ImageBase < ImageSize;

    /// <summary>A driver named by the file name of a recorded path, keeping the path.</summary>
    public static LoadedDriver FromPath(string path, ulong imageBase, uint imageSize) =>
        new(FileNameOf(path), imageBase, imageSize) { Path = path };

    /// <summary>
    /// The file name of whatever the operating system recorded, which is sometimes a
    /// path (<c>\SystemRoot\system32\drivers\x.sys</c>) and sometimes already one.
    /// </summary>
    public static string FileNameOf(string path)
    {
        // Both separators are checked, because a recorded path can use either one.
        var slash = path.LastIndexOfAny(['\\', '/']);
        var name = slash >= 0 ? path[(slash + 1)..] : path;
        // A path ending in a separator leaves nothing after it, so the whole recorded string is
        // kept, because an empty name could never match a driver.
        return name.Length == 0 ? path : name;
    }
}
