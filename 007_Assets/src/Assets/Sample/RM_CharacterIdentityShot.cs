/*
 * Uploads one PNG snapshot per cloud-backed character, taken from the streaming UI, to the
 * identity-shot endpoint. At most one upload runs at a time, and concurrent calls return
 * immediately rather than queueing. The server's list of existing shots and the required spec
 * version are fetched once per session and cached in static state. A character whose server shot
 * meets the required version, or that was already handled in this session, is skipped. Clear drops
 * the session and list caches, so the next call fetches the list again.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// キャラの識別用サムネイル（PNG）をクラウドへアップロードする。
///
/// 配信画面で1枚撮影し、<c>appIdentityShotsPath</c> の API へ送る。サーバ側に要求仕様バージョン以上の
/// サムネイルが既にあるキャラや、このセッションでアップロード済みのキャラは送らない。
/// </summary>
public static class RM_CharacterIdentityShot
{
    /// <summary>このセッションでアップロード済み（または不要と判定済み）の AITuber ID。</summary>
    private static readonly HashSet<string> _uploadedInSession = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>サーバにあるサムネイルの AITuber ID → 仕様バージョン。</summary>
    private static Dictionary<string, int> _serverShots;

    /// <summary>
    /// Defaults to 1 and is replaced only by a positive value from the server. Clear does not reset
    /// it.
    /// </summary>
    private static int _requiredSpecVersion = 1;

    /// <summary>
    /// Set before the request is made, so a failed or unparseable list fetch is not retried until
    /// Clear.
    /// </summary>
    private static bool _listFetched;

    /// <summary>
    /// Reentrancy guard. A call arriving while another upload is in progress returns without
    /// waiting.
    /// </summary>
    private static bool _busy;

    /// <summary>
    /// クラウド保存済みのキャラについて、必要ならサムネイルを撮影してアップロードする。
    /// 未ログイン・処理中・アップロード済み・サーバ側が最新の場合は何もしない。
    /// 失敗や中断は例外にせず、ログを出して終える。
    /// </summary>
    public static async UniTask EnsureUploadedAsync(RM_AituberStreamingUi streamingUi, RM_MeshySave.CreatedCharacter character, CancellationToken ct = default)
    {
        if (streamingUi == null || character == null || _busy)
        {
            return;
        }

        // A null aituberId becomes empty, and the blank check below then skips the character.
        string aituberId = character.aituberId ?? string.Empty;
        if (!character.isCloudBacked || string.IsNullOrWhiteSpace(aituberId))
        {
            return;
        }

        if (_uploadedInSession.Contains(aituberId))
        {
            return;
        }

        if (!RM_CognitoAuthSession.IsSignedIn)
        {
            // 未ログインはアップロードできない
            return;
        }

        var apiConfig = BuildApiConfig();
        if (apiConfig == null || string.IsNullOrWhiteSpace(apiConfig.baseUrl))
        {
            return;
        }

        _busy = true;
        try
        {
            await EnsureServerListAsync(apiConfig, ct);
            // A missing list, or a character with no server entry, proceeds to upload. A server
            // version of 2 against a required version of 1 counts as up to date.
            if (_serverShots != null && _serverShots.TryGetValue(aituberId, out int serverSpecVersion)
                && serverSpecVersion >= _requiredSpecVersion)
            {
                // サーバ側が要求仕様を満たしている場合はアップロードしない
                _uploadedInSession.Add(aituberId);
                return;
            }

            // 描画が揃うまで数フレーム待ってから撮影する
            await UniTask.DelayFrame(2, PlayerLoopTiming.Update, ct);

            // An empty capture returns without marking the character, so a later call tries again.
            byte[] png = streamingUi.CaptureIdentityShotPng();
            if (png == null || png.Length == 0)
            {
                return;
            }

            // The image is sent inline as a base64 data URI inside the JSON body.
            var request = new RM_CloudIdentityShotRequest
            {
                aituberId = aituberId,
                specVersion = _requiredSpecVersion,
                imageDataUri = "data:image/png;base64," + System.Convert.ToBase64String(png)
            };

            var uploadResult = await RM_CloudStreamingClient.PostJsonAsync(
                apiConfig, apiConfig.appIdentityShotsPath, JsonUtility.ToJson(request), ct);
            if (!uploadResult.ok)
            {
                Debug.LogWarning($"[IdentityShot] アップロードに失敗しました: code={uploadResult.statusCode} {uploadResult.errorMessage}");
                return;
            }

            // The character is marked only after a successful POST. The cache is updated too, so
            // it stays consistent with the server without refetching.
            _uploadedInSession.Add(aituberId);
            if (_serverShots != null)
            {
                _serverShots[aituberId] = _requiredSpecVersion;
            }
        }
        catch (System.OperationCanceledException)
        {
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[IdentityShot] アップロードに失敗しました: {e.Message}");
        }
        finally
        {
            // Always released, including on cancellation and early returns inside the try block.
            _busy = false;
        }
    }

    /// <summary>
    /// セッション中のアップロード済み状態とサーバ一覧のキャッシュを破棄する。
    /// </summary>
    public static void Clear()
    {
        _uploadedInSession.Clear();
        _serverShots = null;
        _listFetched = false;
    }

    /// <summary>
    /// サーバにあるサムネイルの一覧と要求仕様バージョンを一度だけ取得する。
    /// </summary>
    private static async UniTask EnsureServerListAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        if (_listFetched)
        {
            return;
        }

        // Marked as fetched before awaiting, so the list is requested at most once per session
        // even when the fetch fails.
        _listFetched = true;
        var getResult = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, apiConfig.appIdentityShotsPath, ct);
        if (!getResult.ok)
        {
            // 一覧が取得できなくてもアップロードは止めない
            return;
        }

        var response = JsonUtility.FromJson<RM_CloudIdentityShotListResponse>(getResult.rawBody);
        if (response == null)
        {
            return;
        }

        // A zero or negative value keeps the previous requirement.
        if (response.requiredSpecVersion > 0)
        {
            _requiredSpecVersion = response.requiredSpecVersion;
        }

        // Replaces any earlier map. Keys are case-insensitive, and a later duplicate id overwrites
        // the earlier one.
        _serverShots = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var shot in response.shots ?? System.Array.Empty<RM_CloudIdentityShot>())
        {
            if (shot != null && !string.IsNullOrWhiteSpace(shot.aituberId))
            {
                _serverShots[shot.aituberId] = shot.specVersion;
            }
        }
    }

    /// <summary>
    /// Returns null when settings cannot be loaded. The caller also rejects a config with a blank
    /// baseUrl.
    /// </summary>
    private static RM_CloudStreamingApiConfig BuildApiConfig()
    {
        var settings = RM_CloudStreamingSettings.Load();
        return settings != null ? settings.BuildApiConfig() : null;
    }
}
