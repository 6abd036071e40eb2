/*
 * Hashes a file with MD5 as 32 lowercase hex digits, and uses that hash to decide whether a file
 * must be fetched again.
 */
using System;
using System.IO;
using System.Security.Cryptography;

public static class FileUtils
{
    public static string ComputeMD5(string path)
    {
        try
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
        catch (Exception)
        {
            return "";
        }
    }

    public static bool NeedsDownload(string path, string expectedHash)
    {
        // Case is ignored, so an upper-case hash given by the caller still matches the lowercase
        // hash made here.
        return !File.Exists(path) || !ComputeMD5(path).Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
    }
}
