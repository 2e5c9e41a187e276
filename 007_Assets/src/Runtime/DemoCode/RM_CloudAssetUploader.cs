/*
 * Collects the local files referenced by a streaming bundle, asks the server API for upload
 * targets, sends each file with UnityWebRequest and writes the returned storage keys and public
 * URLs back into the bundle. BuildPrepareRequest and ApplyUploadedTargets both walk the bundle
 * through VisitAssetRefs, so the ids built there link a request item to the target that comes back
 * for it. The private PrepareAndUploadBundleAssetsAsync runs the steps in order: build the
 * request, post it, upload each target, drop targets whose upload failed, then apply the rest. The
 * batch methods report failures in their result objects, while PrepareUploadTargetsAsync throws
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Cloud Streaming の生成物をアップロードするための補助クラス。
/// </summary>
public static class RM_CloudAssetUploader
{
    /// <summary>
    /// Stamps the request with the current UTC time in round-trip ISO 8601 form. A null aituberId
    /// becomes an empty string, and a null bundle yields a request with no assets added.
    /// </summary>
    public static RM_CloudAssetUploadPrepareRequest BuildPrepareRequest(RM_CloudStreamingBundle bundle, string aituberId = null)
    {
        RM_CloudAssetUploadPrepareRequest request = new RM_CloudAssetUploadPrepareRequest
        {
            requestedAtIso = DateTime.UtcNow.ToString("o"),
            aituberId = aituberId ?? string.Empty,
        };

        if (bundle == null)
        {
            return request;
        }

        // Ordinal set of trimmed paths, so refs pointing at the same file produce one item and the
        // first ref visited keeps its id. For example, an avatar thumbnail and a video thumbnail
        // sharing a file are uploaded once under the avatar's id, because avatars are visited
        // first.
        HashSet<string> seenLocalPaths = new HashSet<string>(StringComparer.Ordinal);

        VisitAssetRefs(bundle, (assetId, assetRef) =>
        {
            // Refs that are null, have no path, or are not flagged as existing locally are skipped
            // before the file system is touched.
            if (assetRef == null) return;
            if (string.IsNullOrWhiteSpace(assetRef.localPath)) return;
            if (!assetRef.existsLocally) return;

            string localPath = assetRef.localPath.Trim();
            if (!seenLocalPaths.Add(localPath)) return;

            // The flag is checked against the disk: a file that no longer exists is skipped, and
            // sizeBytes is read from the file itself.
            FileInfo fileInfo = new FileInfo(localPath);
            if (!fileInfo.Exists) return;

            // A null fileName, contentType or suggestedKey falls back to the file's own name, a
            // generic binary type or an empty key.
            request.assets.Add(new RM_CloudAssetUploadRequestItem
            {
                assetId = assetId,
                localPath = localPath,
                suggestedKey = assetRef.suggestedKey ?? string.Empty,
                fileName = assetRef.fileName ?? fileInfo.Name,
                contentType = assetRef.contentType ?? "application/octet-stream",
                sizeBytes = fileInfo.Length
            });
        });

        return request;
    }

    public static async UniTask<RM_CloudAssetUploadPrepareResponse> PrepareUploadTargetsAsync(
        RM_CloudStreamingApiConfig apiConfig,
        RM_CloudAssetUploadPrepareRequest request,
        CancellationToken ct)
    {
        // A null apiConfig is not rejected here. It is passed on together with a null path.
        if (request == null) throw new ArgumentNullException(nameof(request));

        string json = JsonUtility.ToJson(request);

        RM_CloudStreamingApiResult result = await RM_CloudStreamingClient.PostJsonAsync(
            apiConfig,
            apiConfig?.prepareAssetUploadPath,
            json,
            ct,
            0);

        // A failed post throws with the server's error message, or with a message carrying the
        // status code when that text is blank.
        if (!result.ok)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.errorMessage)
                    ? RM_Loc.T("アップロードURL取得に失敗しました: code={0}", new object[] { result.statusCode })
                    : result.errorMessage);
        }

        try
        {
            RM_CloudAssetUploadPrepareResponse response =
                JsonUtility.FromJson<RM_CloudAssetUploadPrepareResponse>(result.rawBody);

            // A body that parses to null is replaced by a newly constructed response, so callers
            // never receive null from this method.
            return response ?? new RM_CloudAssetUploadPrepareResponse();
        }
        catch (Exception e)
        {
            // A parse failure is rethrown with the original exception kept as the inner exception.
            throw new InvalidOperationException(
                RM_Loc.T("アップロードURLレスポンスの解析に失敗しました: {0}", new object[] { e.Message }), e);
        }
    }

    /// <summary>
    /// Overload that builds the request without an aituber id.
    /// </summary>
    public static async UniTask<RM_CloudAssetUploadBatchResult> PrepareAndUploadBundleAssetsAsync(
        RM_CloudStreamingApiConfig apiConfig,
        RM_CloudStreamingBundle bundle,
        CancellationToken ct)
    {
        RM_CloudAssetUploadPrepareRequest request = BuildPrepareRequest(bundle, null);
        return await PrepareAndUploadBundleAssetsAsync(apiConfig, bundle, request, ct);
    }

    public static async UniTask<RM_CloudAssetUploadBatchResult> PrepareAndUploadBundleAssetsAsync(
        RM_CloudStreamingApiConfig apiConfig,
        RM_CloudStreamingBundle bundle,
        string aituberId,
        CancellationToken ct)
    {
        RM_CloudAssetUploadPrepareRequest request = BuildPrepareRequest(bundle, aituberId);
        return await PrepareAndUploadBundleAssetsAsync(apiConfig, bundle, request, ct);
    }

    /// <summary>
    /// Shared path for both public overloads. An empty request succeeds at once with no network
    /// call. Any exception while obtaining targets, including cancellation, marks every requested
    /// asset as failed and returns that exception's message.
    /// </summary>
    private static async UniTask<RM_CloudAssetUploadBatchResult> PrepareAndUploadBundleAssetsAsync(
        RM_CloudStreamingApiConfig apiConfig,
        RM_CloudStreamingBundle bundle,
        RM_CloudAssetUploadPrepareRequest request,
        CancellationToken ct)
    {
        RM_CloudAssetUploadBatchResult batch = new RM_CloudAssetUploadBatchResult
        {
            requestedCount = request.assets.Count,
        };

        if (request.assets.Count == 0)
        {
            batch.ok = true;
            return batch;
        }

        RM_CloudAssetUploadPrepareResponse response;

        try
        {
            response = await PrepareUploadTargetsAsync(apiConfig, request, ct);
        }
        catch (Exception e)
        {
            batch.ok = false;
            batch.failedCount = request.assets.Count;
            batch.errorMessage = e.Message;
            return batch;
        }

        // The batch is replaced by the upload result, so from here requestedCount counts the
        // targets returned by the server, not the assets that were requested.
        batch = await UploadFilesAsync(response, ct);

        if (response?.targets != null)
        {
            // Walks backwards so RemoveAt does not shift indices that are still to be checked.
            // UploadFilesAsync appends one file result per target in list order, so files[i]
            // belongs to targets[i]. Any target without a successful result is dropped so its key
            // and URL never reach the bundle.
            for (int i = response.targets.Count - 1; i >= 0; i--)
            {
                if (i >= batch.files.Count || !batch.files[i].ok)
                {
                    response.targets.RemoveAt(i);
                }
            }
        }

        // Because pruning happens first, only files that uploaded successfully change the bundle.
        // The response object itself is modified in place.
        ApplyUploadedTargets(bundle, response);

        return batch;
    }

    /// <summary>
    /// Uploads targets one at a time in list order. With no targets it reports success with zero
    /// counts. For example, 3 targets with 1 failure give uploadedCount 2, failedCount 1 and ok
    /// false.
    /// </summary>
    public static async UniTask<RM_CloudAssetUploadBatchResult> UploadFilesAsync(
        RM_CloudAssetUploadPrepareResponse response,
        CancellationToken ct)
    {
        RM_CloudAssetUploadBatchResult batch = new RM_CloudAssetUploadBatchResult();

        if (response == null || response.targets == null || response.targets.Count == 0)
        {
            batch.ok = true;
            return batch;
        }

        batch.requestedCount = response.targets.Count;

        foreach (RM_CloudAssetUploadTarget target in response.targets)
        {
            RM_CloudAssetUploadFileResult fileResult = await UploadFileAsync(target, ct);
            batch.files.Add(fileResult);

            if (fileResult.ok)
            {
                batch.uploadedCount++;
            }
            else
            {
                batch.failedCount++;
            }
        }

        batch.ok = batch.failedCount == 0;
        batch.errorMessage = batch.ok
            ? string.Empty
            : RM_Loc.T("{0} 件のアップロードに失敗しました。", new object[] { batch.failedCount });

        return batch;
    }

    private static async UniTask<RM_CloudAssetUploadFileResult> UploadFileAsync(
        RM_CloudAssetUploadTarget target,
        CancellationToken ct)
    {
        // Identifying fields are copied first, so even an early failure reports which asset and
        // file it concerned. ok is assigned only after a request completes.
        RM_CloudAssetUploadFileResult fileResult = new RM_CloudAssetUploadFileResult
        {
            assetId = target?.assetId ?? string.Empty,
            localPath = target?.localPath ?? string.Empty,
            s3Key = target?.s3Key ?? string.Empty,
            publicUrl = target?.publicUrl ?? string.Empty,
        };

        if (target == null || string.IsNullOrWhiteSpace(target.uploadUrl))
        {
            fileResult.errorMessage = RM_Loc.T("uploadUrl が空です。");
            return fileResult;
        }

        // A missing path or file fails this item without sending anything.
        if (string.IsNullOrWhiteSpace(target.localPath) || !File.Exists(target.localPath))
        {
            fileResult.errorMessage = RM_Loc.T("ローカルファイルが見つかりません: {0}", new object[] { target.localPath });
            return fileResult;
        }

        byte[] bytes;

        try
        {
            // The whole file is read into memory and sent as one raw body.
            bytes = File.ReadAllBytes(target.localPath);
        }
        catch (Exception e)
        {
            fileResult.errorMessage = RM_Loc.T("ローカルファイルの読み込みに失敗しました: {0}", new object[] { e.Message });
            return fileResult;
        }

        // Defaults to PUT. A given method is trimmed and upper-cased, so " put " becomes "PUT".
        string method = string.IsNullOrWhiteSpace(target.method)
            ? UnityWebRequest.kHttpVerbPUT
            : target.method.Trim().ToUpperInvariant();

        using UnityWebRequest req = new UnityWebRequest(target.uploadUrl, method);

        req.uploadHandler = new UploadHandlerRaw(bytes);
        req.downloadHandler = new DownloadHandlerBuffer();

        // Content-Type is set before the custom headers, so any entry in target.headers is applied
        // after it.
        if (!string.IsNullOrWhiteSpace(target.contentType))
        {
            req.SetRequestHeader("Content-Type", target.contentType.Trim());
        }

        if (target.headers != null)
        {
            foreach (RM_CloudHttpHeader header in target.headers)
            {
                if (header == null) continue;
                if (string.IsNullOrWhiteSpace(header.name)) continue;

                req.SetRequestHeader(header.name.Trim(), header.value ?? string.Empty);
            }
        }

        // Cancelling the token aborts the in-flight request, and any exception from Abort is
        // swallowed. The registration is disposed when the method returns.
        using var registration = ct.Register(() =>
        {
            try { req.Abort(); } catch { }
        });

        UnityWebRequestAsyncOperation op = req.SendWebRequest();

        // Polls once per Update frame. Cancellation is turned into a flag rather than an
        // exception, so the method returns a failed result holding whatever response code was
        // available.
        while (!op.isDone)
        {
            bool canceled = await UniTask.Yield(PlayerLoopTiming.Update, ct).SuppressCancellationThrow();

            if (canceled)
            {
                fileResult.statusCode = req.responseCode;
                fileResult.errorMessage = RM_Loc.T("アップロードをキャンセルしました。");
                return fileResult;
            }
        }

        fileResult.statusCode = req.responseCode;

        // Success requires both a transport-level success and a 2xx code. For example, 204 counts,
        // while 302 or 404 does not.
        fileResult.ok =
            req.result == UnityWebRequest.Result.Success &&
            req.responseCode >= 200 &&
            req.responseCode < 300;

        fileResult.errorMessage = fileResult.ok
            ? string.Empty
            : RM_Loc.T("アップロード失敗: code={0} error={1}", new object[] { req.responseCode, req.error });

        return fileResult;
    }

    /// <summary>
    /// Indexes the surviving targets by trimmed asset id and by trimmed local path. When two
    /// targets share a key, the later one wins.
    /// </summary>
    private static void ApplyUploadedTargets(
        RM_CloudStreamingBundle bundle,
        RM_CloudAssetUploadPrepareResponse response)
    {
        if (bundle == null || response?.targets == null) return;

        Dictionary<string, RM_CloudAssetUploadTarget> targetsByAssetId =
            new Dictionary<string, RM_CloudAssetUploadTarget>(StringComparer.Ordinal);

        Dictionary<string, RM_CloudAssetUploadTarget> targetsByLocalPath =
            new Dictionary<string, RM_CloudAssetUploadTarget>(StringComparer.Ordinal);

        foreach (RM_CloudAssetUploadTarget target in response.targets)
        {
            if (target == null) continue;

            if (!string.IsNullOrWhiteSpace(target.assetId))
            {
                targetsByAssetId[target.assetId.Trim()] = target;
            }

            if (!string.IsNullOrWhiteSpace(target.localPath))
            {
                targetsByLocalPath[target.localPath.Trim()] = target;
            }
        }

        // Each ref is matched by its visit id first and then by its trimmed local path. A ref that
        // BuildPrepareRequest skipped as a duplicate path still picks up the target uploaded for
        // the same file.
        VisitAssetRefs(bundle, (assetId, assetRef) =>
        {
            if (assetRef == null) return;

            RM_CloudAssetUploadTarget target = null;

            if (!string.IsNullOrWhiteSpace(assetId) &&
                targetsByAssetId.TryGetValue(assetId, out RM_CloudAssetUploadTarget targetById))
            {
                target = targetById;
            }

            if (target == null &&
                !string.IsNullOrWhiteSpace(assetRef.localPath) &&
                targetsByLocalPath.TryGetValue(assetRef.localPath.Trim(), out RM_CloudAssetUploadTarget targetByPath))
            {
                target = targetByPath;
            }

            if (target == null) return;

            // A blank key or URL leaves the ref's existing value unchanged.
            if (!string.IsNullOrWhiteSpace(target.s3Key))
            {
                assetRef.suggestedKey = target.s3Key.Trim();
            }

            if (!string.IsNullOrWhiteSpace(target.publicUrl))
            {
                assetRef.url = target.publicUrl.Trim();
            }
        });
    }

    /// <summary>
    /// Traversal order is fixed: avatars, then preset layer sprites, then generated video files.
    /// BuildPrepareRequest's deduplication and both callers' id matching depend on this order and
    /// these ids. Null refs are still passed on, so the visitor has to handle them.
    /// </summary>
    private static void VisitAssetRefs(
        RM_CloudStreamingBundle bundle,
        Action<string, RM_CloudAssetRef> visitor)
    {
        if (bundle == null || visitor == null) return;

        if (bundle.avatars != null)
        {
            foreach (RM_CloudAvatarAsset avatar in bundle.avatars)
            {
                if (avatar == null) continue;
                VisitAvatarAssetRefs(avatar, visitor);
            }
        }

        if (bundle.presets != null)
        {
            foreach (RM_CloudStreamingPreset preset in bundle.presets)
            {
                if (preset?.layers == null) continue;

                foreach (RM_CloudPreviewLayer layer in preset.layers)
                {
                    if (layer == null) continue;

                    // Preset and layer ids are concatenated untrimmed, and a null id becomes an
                    // empty segment, e.g. "preset::layer:bg:sprite".
                    visitor(
                        "preset:" + preset.presetId + ":layer:" + layer.layerId + ":sprite",
                        layer.spriteAsset);
                }
            }
        }

        if (bundle.presetStates != null)
        {
            foreach (RM_CloudStreamingPresetState state in bundle.presetStates)
            {
                if (state?.generatedVideos == null) continue;

                foreach (RM_CloudGeneratedVideo video in state.generatedVideos)
                {
                    if (video == null) continue;

                    // Each video contributes four refs, told apart by their id suffix.
                    visitor("video:" + video.videoId + ":mp4", video.video);
                    visitor("video:" + video.videoId + ":thumbnail", video.thumbnail);
                    visitor("video:" + video.videoId + ":sourceFrame", video.sourceFrame);
                    visitor("video:" + video.videoId + ":dialogueAudio", video.dialogueAudio);
                }
            }
        }
    }

    private static void VisitAvatarAssetRefs(
        RM_CloudAvatarAsset avatar,
        Action<string, RM_CloudAssetRef> visitor)
    {
        // The avatar id is trimmed here, unlike preset and video ids. A blank id falls back to the
        // literal prefix "avatar".
        string prefix = string.IsNullOrWhiteSpace(avatar.avatarId)
            ? "avatar"
            : avatar.avatarId.Trim();

        visitor(prefix + ":generatedGlb", avatar.generatedGlb);
        visitor(prefix + ":initialGeneratedGlb", avatar.initialGeneratedGlb);
        visitor(prefix + ":initialRiggedGlb", avatar.initialRiggedGlb);
        visitor(prefix + ":riggedGlb", avatar.riggedGlb);
        visitor(prefix + ":mergedGlb", avatar.mergedGlb);
        visitor(prefix + ":riggedFbx", avatar.riggedFbx);
        visitor(prefix + ":walkingFbx", avatar.walkingFbx);
        visitor(prefix + ":idleFbx", avatar.idleFbx);
        visitor(prefix + ":sourceImage", avatar.sourceImage);
        visitor(prefix + ":thumbnail", avatar.thumbnail);
    }
}
