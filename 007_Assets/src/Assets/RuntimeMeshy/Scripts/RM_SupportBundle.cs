/*
 * Blank input gives an empty string; otherwise the trimmed text is UTF-8 encoded and SHA-256
 * hashed, and the first 6 bytes become 12 lowercase hex characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// 問い合わせ・テレメトリに載せる識別子の扱い。ジョブ ID などはそのまま送らず、照合できる短いハッシュにする。
/// </summary>
public static class RM_SupportBundle
{
    public static string HashIdentifier(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return string.Empty;
        }

        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(identifier.Trim()));
            return BitConverter.ToString(hash, 0, 6).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
