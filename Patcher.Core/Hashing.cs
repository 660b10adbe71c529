/*
 * Computes SHA-256 of a file, a stream or a byte array as lower-case hex, the form used for chunk
 * and file hashes.
 */
using System.Security.Cryptography;

namespace Patcher.Core;

/// <summary>
/// SHA-256 as lower-case hex.
/// </summary>
public static class Hashing
{
    public static string Sha256File(string path)
    {
        using var fs = File.OpenRead(path);
        return Sha256Hex(fs);
    }

    public static string Sha256Hex(Stream stream)
    {
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    public static string Sha256Hex(byte[] data)
    {
        return Convert.ToHexStringLower(SHA256.HashData(data));
    }
}
