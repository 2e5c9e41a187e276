/*
 * Turns a finished cloud generation job into a saved local character. The server-built config is
 * used when it has at least one avatar; otherwise a cloud-backed character is built from the job's
 * asset URLs. Blank fields are then filled from the job, EnsureLocalFilesAsync runs, and
 * requireGenerationAssets makes a missing model file fail the call.
 */
using System;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;

namespace RuntimeMeshy.Assets
{
    /// <summary>
    /// 成功した生成ジョブの結果（サーバーが作ったキャラ設定、無ければジョブの成果物）をローカルの保存キャラにする。
    /// </summary>
    public static class RM_CloudAituberGenerationJobExtensions
    {
        public static async UniTask<RM_MeshySave.CreatedCharacter> ToCreatedCharacterAsync(
            this RM_CloudAituberGenerationJob job,
            CancellationToken ct,
            bool requireGenerationAssets)
        {
            // A null createdConfig, bundle or avatars makes the comparison false, so the call
            // falls through to FromAssets just as with an empty avatar list.
            RM_MeshySave.CreatedCharacter character = job.createdConfig?.bundle?.avatars?.Count > 0
                ? RM_CloudAituberCharacterService.ToCreatedCharacter(job.createdConfig)
                : FromAssets(job);
            // A non-blank value already on the character is kept; otherwise the result's
            // characterId wins over the job's own aituberId.
            character.aituberId = FirstNonEmpty(character.aituberId, job.result?.characterId, job.aituberId);
            character.label = FirstNonEmpty(character.label, job.label);
            character.bodyMode = FirstNonEmpty(character.bodyMode, job.request?.bodyMode);
            character.generationMode = FirstNonEmpty(character.generationMode, job.request?.generationMode);
            character.createdAtIso = FirstNonEmpty(character.createdAtIso, job.completedAtIso, DateTime.UtcNow.ToString("o"));

            character = await RM_CloudAituberCharacterService.EnsureLocalFilesAsync(character, ct);
            // Fails only when neither the rigged path nor the generated path names an existing
            // file; a null path counts as missing.
            if (requireGenerationAssets && !File.Exists(character.rigged) && !File.Exists(character.gen))
            {
                throw new InvalidOperationException(RM_Loc.T("生成した3Dモデルを取得できませんでした。"));
            }

            return character;
        }

        private static RM_MeshySave.CreatedCharacter FromAssets(RM_CloudAituberGenerationJob job)
        {
            RM_CloudAituberGenerationJobAssets assets = job.assets ?? new RM_CloudAituberGenerationJobAssets();
            return new RM_MeshySave.CreatedCharacter
            {
                isCloudBacked = true,
                gen = assets.generatedGlb?.url,
                rigged = assets.riggedGlb?.url,
                rigFbxPath = assets.riggedFbx?.url,
                walkingFbxPath = assets.walkingFbx?.url,
                thumbnailPath = assets.thumbnail?.url,
                sourceImagePath = assets.sourceImage?.url,
                initialGeneratedGlbUrl = assets.generatedGlb?.url,
                initialRiggedGlbUrl = assets.riggedGlb?.url,
            };
        }

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, untrimmed, or null if
        /// none is: ("", " ", "abc") gives "abc".
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return null;
        }
    }
}
