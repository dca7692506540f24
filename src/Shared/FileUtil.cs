/*
 * Helpers for the launcher file: one gives the SHA-256 hash of a file as upper-case hex, the other
 * unpacks a zip archive held in memory. The tests compare the hash of an unpacked file with the
 * hash of its source.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace Shared
{
    internal static class FileUtil
    {
        // Hex digits, since the hash names the resource in the download address.
        public static string ComputeFileHash(string filePath)
        {
            using (var sha256 = SHA256.Create())
            using (var fileStream = File.OpenRead(filePath))
                return string.Concat(sha256.ComputeHash(fileStream).Select(value => value.ToString("X2")));
        }

        public static byte[] UnzipFile(byte[] zipBytes, bool throwOnError)
        {
            try
            {
                // Single throws unless the archive holds exactly one entry. An empty or
                // multi-entry archive therefore fails like a corrupt one: it is wrapped when
                // throwOnError is set, and gives null otherwise.
                using (var archive = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read))
                using (var entryStream = archive.Entries.Single().Open())
                using (var memoryStream = new MemoryStream())
                {
                    entryStream.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                }
            }
            catch (Exception ex)
            {
                if (throwOnError)
                    throw new Exception("Failed to unzip file.", ex);
                return null;
            }
        }
    }
}
