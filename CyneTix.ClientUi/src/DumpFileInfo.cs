using System.Collections.Generic;

/// <summary>
/// A dump file with the bug-check codes found in it.
/// </summary>
public sealed record DumpFileInfo(string FullPath, string FileName, string Created, IReadOnlyList<int> BugCheckCodes);
