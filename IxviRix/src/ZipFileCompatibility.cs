/*
 * Adds a static ZipFile.ExtractToDirectory overload with an overwrite flag. It opens the archive
 * for reading, extracts through the archive's own overwriting extraction, and then disposes the
 * archive.
 */
using System.IO.Compression;

namespace IxviRix;

/// <summary>
/// The overwriting ZipFile.ExtractToDirectory that .NET Framework 4.8 lacks.
/// </summary>
internal static class ZipFileCompatibility
{
    extension(ZipFile)
    {
        public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
        {
            using var archive = ZipFile.OpenRead(sourceArchiveFileName);
            archive.ExtractToDirectory(destinationDirectoryName, overwriteFiles);
        }
    }
}
