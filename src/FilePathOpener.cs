using System.IO;

namespace HydroStudio;

/// <summary>File paths in the form the shell opens them.</summary>
internal static class FilePathOpener
{
    /// <summary>The full path with a trailing separator removed.</summary>
    internal static string Normalize(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
