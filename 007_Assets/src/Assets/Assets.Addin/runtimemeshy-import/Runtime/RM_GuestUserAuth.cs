/*
 * Provides a persistent anonymous guest ID. The first read of UserId loads it from a file under
 * Application.persistentDataPath, or creates a 32-character hex GUID and writes it there. The
 * value is then cached in memory for later reads.
 */
using System;
using System.IO;
using UnityEngine;

public static class RM_GuestUserAuth
{
    private const string UserIdFileName = "guest_user_id";

    private static string _cachedUserId;

    public static string UserId
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_cachedUserId))
            {
                return _cachedUserId;
            }

            _cachedUserId = LoadOrCreateUserId();
            return _cachedUserId;
        }
    }

    private static string LoadOrCreateUserId()
    {
        string filePath = GetUserIdFilePath();
        try
        {
            if (File.Exists(filePath))
            {
                string saved = (File.ReadAllText(filePath) ?? string.Empty).Trim();
                // A saved value shorter than 16 characters after trimming is treated as invalid
                // and replaced with a new ID.
                if (saved.Length >= 16)
                {
                    return saved;
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[GuestUserAuth] ゲストIDの読み込みに失敗したため再生成します: {ex.Message}");
        }

        string generated = Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(filePath, generated);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[GuestUserAuth] ゲストIDの保存に失敗しました(次回起動時に再生成されます): {ex.Message}");
        }
        return generated;
    }

    private static string GetUserIdFilePath()
    {
        return Path.Combine(Application.persistentDataPath, UserIdFileName);
    }
}
