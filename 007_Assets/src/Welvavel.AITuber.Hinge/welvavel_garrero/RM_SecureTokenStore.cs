/*
 * Stores small secrets such as a login token as AES-encrypted files under
 * Application.persistentDataPath and reads them back. Save and Load each load or create one shared
 * 32-byte salt file, then derive a 256-bit key with PBKDF2-SHA256 from the device identifier and
 * that salt before encrypting or decrypting. Each file holds a random 16-byte IV followed by the
 * ciphertext. Load deletes any file it cannot decrypt. Failures are logged as warnings rather than
 * thrown, so callers get an empty string and carry on as signed out.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// ログイントークン(Cognito の refresh_token など)を端末内に保存する共通ストア。
///
/// 保存はかならず暗号化し、平文を persistentDataPath に書かない。
/// 鍵はこの端末の識別子から PBKDF2 で導出するため、他の端末にファイルを持ち出しても読めない。
/// 復号に失敗したファイルは削除するので、次回起動時は静かにログイン前の状態へ戻る。
/// 暗号化/復号の I/O はメインスレッドを止めるが、トークン 1 件分の小さなファイルなので許容している。
/// </summary>
public static class RM_SecureTokenStore
{
    // ソルトはこのファイル(持ち出された場合はファイル自体も切り離される)に置く。
    // 鍵素材としては端末識別子を使うため、ソルト単体では復号できない。
    private const string SaltFileName = "token_salt";
    private const int SaltLength = 32;
    /// <summary>
    /// A 32-byte key selects AES-256. The 16-byte IV matches the AES block size.
    /// </summary>
    private const int KeyLength = 32;
    private const int IvLength = 16;
    /// <summary>
    /// Changing this count, the device identifier or the salt changes the key. Every saved file
    /// then fails to decrypt and is deleted on its next Load.
    /// </summary>
    private const int KeyIterations = 100_000;

    /// <summary>平文を暗号化して保存する。空文字/null なら既存ファイルを削除する。</summary>
    public static void Save(string fileName, string plainText)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return;
        }

        var filePath = ResolvePath(fileName);
        // Only null or "" counts as empty here. A whitespace-only string is encrypted and saved
        // like any other text.
        if (string.IsNullOrEmpty(plainText))
        {
            Delete(fileName);
            return;
        }

        try
        {
            var salt = LoadOrCreateSalt();
            using var aes = Aes.Create();
            aes.Key = DeriveKey(salt);
            aes.GenerateIV();

            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            using var encryptor = aes.CreateEncryptor();
            var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

            // IV(16 byte) + 暗号文 をそのまま出力する。IV は秘密にする必要がない。
            var output = new byte[IvLength + cipherBytes.Length];
            Buffer.BlockCopy(aes.IV, 0, output, 0, IvLength);
            Buffer.BlockCopy(cipherBytes, 0, output, IvLength, cipherBytes.Length);
            File.WriteAllBytes(filePath, output);
        }
        catch (Exception ex)
        {
            // 保存に失敗してもログイン本体は継続する。次回起動時に再認証が走るだけ。
            UnityEngine.Debug.LogWarning(
                "[SecureTokenStore] 保存に失敗しました(次回起動時は再ログインが必要です): " + ex.Message);
        }
    }

    /// <summary>保存済みの暗号文を復号して返す。ファイルが無い/復号できない場合は空文字。</summary>
    public static string Load(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return string.Empty;
        }

        var filePath = ResolvePath(fileName);
        try
        {
            if (!File.Exists(filePath))
            {
                return string.Empty;
            }

            var input = File.ReadAllBytes(filePath);
            // A file of 16 bytes or fewer cannot hold an IV plus a cipher block. Load returns
            // empty without deleting the file, unlike the decrypt-failure path below.
            if (input.Length <= IvLength)
            {
                return string.Empty;
            }

            var salt = LoadOrCreateSalt();
            using var aes = Aes.Create();
            aes.Key = DeriveKey(salt);

            var iv = new byte[IvLength];
            Buffer.BlockCopy(input, 0, iv, 0, IvLength);
            aes.IV = iv;

            using var decryptor = aes.CreateDecryptor();
            // A wrong key or damaged bytes normally fail the padding check here, which sends
            // control to the catch that discards the file.
            var cipherBytes = decryptor.TransformFinalBlock(input, IvLength, input.Length - IvLength);
            return Encoding.UTF8.GetString(cipherBytes);
        }
        catch (Exception ex)
        {
            // 鍵素材の変化やファイル破損は "壊れたトークン" として扱い破棄する。
            UnityEngine.Debug.LogWarning(
                "[SecureTokenStore] 復号に失敗したため保存済みトークンを破棄します: " + ex.Message);
            Delete(fileName);
            return string.Empty;
        }
    }

    public static void Delete(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return;
        }

        try
        {
            var filePath = ResolvePath(fileName);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("[SecureTokenStore] 削除に失敗しました: " + ex.Message);
        }
    }

    private static byte[] DeriveKey(byte[] salt)
    {
        // デバイス識別子が取れない環境(エディタの初回保存など)でも安定した鍵素材にする。
        var material = UnityEngine.SystemInfo.deviceUniqueIdentifier;
        // A blank identifier or "n/a" is replaced by a fixed constant so the key stays the same
        // from run to run.
        if (string.IsNullOrWhiteSpace(material) || material == "n/a")
        {
            material = "vtuber-ocm-fallback-device";
        }

        // 平文ファイルとの後方互換は取らない。鍵素材が変わった場合は復号に失敗し、
        // 保存済みトークンが破棄されて再ログインになる。
        using var derived = new Rfc2898DeriveBytes(material, salt, KeyIterations, HashAlgorithmName.SHA256);
        return derived.GetBytes(KeyLength);
    }

    /// <summary>
    /// Reuses the salt file only when it is exactly 32 bytes long. A missing or wrong-length file
    /// is replaced with new random bytes, which changes the key and makes previously saved tokens
    /// unreadable. Nothing here catches I/O errors; they reach the catch of Save or Load.
    /// </summary>
    private static byte[] LoadOrCreateSalt()
    {
        var saltPath = ResolvePath(SaltFileName);
        if (File.Exists(saltPath))
        {
            var existing = File.ReadAllBytes(saltPath);
            if (existing.Length == SaltLength)
            {
                return existing;
            }
        }

        var salt = new byte[SaltLength];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(salt);
        }

        File.WriteAllBytes(saltPath, salt);
        return salt;
    }

    private static string ResolvePath(string fileName)
    {
        return Path.Combine(UnityEngine.Application.persistentDataPath, fileName);
    }
}
