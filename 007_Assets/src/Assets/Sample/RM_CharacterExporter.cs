/*
 * Copies a saved character's files into a new timestamped folder under a user-chosen root, so they
 * can be used outside the app. Export first resolves which model file exists locally, using the
 * same rule as CheckExportable. It then writes model.glb, either rebuilt with the base-colour
 * texture from the generated model or as a plain copy, and adds optional files. Every file written
 * is recorded in one shared list of relative names. That list later drives the readme's contents,
 * its conditional sections, the reported file count and telemetry. Any exception after validation
 * is logged and returned as a failed Result rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// 保存済みキャラ一式を別プロジェクトで使えるフォルダへ書き出す。
///
/// <para>書き出し内容（キャラごと・存在するものだけ）:</para>
/// <list type="bullet">
/// <item><description><c>model.glb</c> — 再生に使っているモデル（リグ付き or 保存済みモデル）</description></item>
/// <item><description><c>model.vrm</c> — 呼び出し側から渡された VRM データ</description></item>
/// <item><description><c>model_rigged.fbx</c> — リグ工程の FBX</description></item>
/// <item><description><c>source.png</c> — 元画像</description></item>
/// <item><description><c>expressions/</c> — 保存済みの表情画像</description></item>
/// <item><description><c>VoiceModel/</c> — RVC v2 ボイスモデル</description></item>
/// </list>
///
/// <para>
/// 書き出し後は <see cref="RM_RuntimeUiSupport.RevealInFileBrowser"/> で書き出し先を表示する。
/// </para>
/// </summary>
public static class RM_CharacterExporter
{
    /// <summary>
    /// Name of the subfolder under persistentDataPath/meshy that holds saved expression images, one
    /// folder per sanitized storage key.
    /// </summary>
    private const string FacePatchDirectory = "facepatch_v6";

    /// <summary>
    /// Written with a UTF-8 byte order mark. The readme itself is not added to the copied list, so
    /// it is not counted in FileCount.
    /// </summary>
    private const string ReadmeFileName = "はじめにお読みください.txt";

    /// <summary>
    /// 書き出し結果（呼び出し側のトースト／ログ表示用）。
    /// </summary>
    public readonly struct Result
    {
        /// <summary>
        /// Success says whether the export completed. Directory and FileCount are filled only by a
        /// successful Export; failures and CheckExportable leave them null and 0.
        /// </summary>
        public readonly bool Success;
        /// <summary>書き出し先のフルパス。</summary>
        public readonly string Directory;
        public readonly int FileCount;
        /// <summary>
        /// Localized text for the user. It is empty on a successful CheckExportable.
        /// </summary>
        public readonly string Message;

        public Result(bool success, string directory, int fileCount, string message)
        {
            Success = success;
            Directory = directory;
            FileCount = fileCount;
            Message = message;
        }
    }

    /// <summary>
    /// 書き出せるかを判定する（モデルの実体が無い場合は失敗を返す）。
    /// </summary>
    public static Result CheckExportable(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null)
        {
            return new Result(false, null, 0, RM_Loc.T("書き出すキャラが見つかりません。"));
        }

        // Uses the same resolution as Export, so a character that passes here will not fail Export
        // for a missing model, provided the files are not removed in between.
        if (string.IsNullOrEmpty(ResolveModelPath(character)))
        {
            return new Result(false, null, 0, RM_Loc.T("モデルの実体がこの端末にありません。一度キャラを開いてから書き出してください。"));
        }

        // A pre-check result only. No folder or file count exists yet.
        return new Result(true, null, 0, string.Empty);
    }

    /// <summary>
    /// <paramref name="destinationRoot"/> の下にキャラごとのフォルダを作って書き出す。
    /// <paramref name="vrm"/> が渡された場合は <c>model.vrm</c> として同梱する。
    /// モデルの実体が無い（未生成など）場合は失敗を返す。
    /// </summary>
    public static Result Export(RM_MeshySave.CreatedCharacter character, string destinationRoot, byte[] vrm = null)
    {
        if (character == null)
        {
            return new Result(false, null, 0, RM_Loc.T("書き出すキャラが見つかりません。"));
        }
        // The destination root is never created here. It must already exist.
        if (string.IsNullOrWhiteSpace(destinationRoot) || !Directory.Exists(destinationRoot))
        {
            return new Result(false, null, 0, RM_Loc.T("保存先フォルダが見つかりません。"));
        }

        string modelSource = ResolveModelPath(character);
        if (string.IsNullOrEmpty(modelSource))
        {
            return new Result(false, null, 0, RM_Loc.T("モデルの実体がこの端末にありません。一度キャラを開いてから書き出してください。"));
        }

        try
        {
            // Created before any file is written. Files already written stay if a later step
            // throws.
            string dir = CreateExportDirectory(character, destinationRoot);
            var copied = new List<string>();

            // Target of the texture transfer in the branch below. That call writes this file
            // directly when it succeeds.
            string modelGlbPath = Path.Combine(dir, "model.glb");

            // 元の生成モデルから基底色テクスチャを移せた場合はそれを、できなかった場合は
            // モデルをそのままコピーする
            if (character.appearanceRestoredVersion > 0
                || string.IsNullOrWhiteSpace(character.gen)
                || !File.Exists(character.gen)
                || string.Equals(Path.GetFullPath(modelSource), Path.GetFullPath(character.gen), StringComparison.Ordinal)
                || !RM_GltfRuntimeLoader.IsGltfLikePath(modelSource)
                || !RM_GlbTextureReplacer.TryTransferPrimaryBaseColorTexture(
                    modelSource, character.gen, modelGlbPath, character.rigStubMaterialName))
            {
                // Plain copy, taken when any condition above holds. Those conditions are: an
                // appearance-restored model, no existing gen file, the resolved model being the
                // gen file itself (compared as case-sensitive full paths), a non-glTF model, or a
                // transfer that returns false. Because of short-circuiting, the transfer runs only
                // when every earlier check passes.
                CopyInto(dir, modelSource, "model.glb", copied);
            }
            else
            {
                // The transfer already wrote model.glb, so the file is only recorded.
                copied.Add("model.glb");
            }

            if (vrm != null)
            {
                // Overwrites any existing model.vrm. The readme's VRM section keys off this list
                // entry.
                File.WriteAllBytes(Path.Combine(dir, "model.vrm"), vrm);
                copied.Add("model.vrm");
            }

            // Called on model.glb whichever branch produced it. The shape generator name comes
            // from ShapeGeneratedBy, and "Meshy" is passed as a fixed second argument.
            RM_AiProvenance.TryMarkGlbFile(Path.Combine(dir, "model.glb"), ShapeGeneratedBy(character), "Meshy");

            CopyInto(dir, character.rigFbxPath, "model_rigged.fbx", copied);
            // The source image keeps its own extension: "photo.jpg" becomes "source.jpg", while a
            // path without an extension becomes "source.png".
            CopyInto(dir, character.sourceImagePath, "source" + SafeExtension(character.sourceImagePath, ".png"), copied);

            CopyExpressions(dir, character, copied);
            CopyVoiceModel(dir, character, copied);

            // Written after all copies, so the listed files match what is actually in the folder.
            File.WriteAllText(Path.Combine(dir, ReadmeFileName), BuildReadme(character, copied), new UTF8Encoding(true));

            RM_RuntimeUiSupport.RevealInFileBrowser(dir);
            RM_Telemetry.Track("character.exported", ("fileCount", copied.Count));
            // The count covers every entry in copied, including expression and voice files, but
            // not the readme.
            return new Result(true, dir, copied.Count, RM_Loc.T("{0} 個のファイルを書き出しました: {1}", copied.Count, dir));
        }
        catch (Exception e)
        {
            Debug.LogError("[Export] キャラの書き出しに失敗しました: " + e);
            RM_Telemetry.TrackError("character.export.failed", "EXPORT_IO", e.Message);
            // The user sees the exception message. The directory is reported as null even if a
            // partial folder exists.
            return new Result(false, null, 0, RM_Loc.T("書き出しに失敗しました: {0}", e.Message));
        }
    }

    /// <summary>
    /// 3D 形状を生成したサービス名を返す（AI 生成表示の書き込み用）。
    /// </summary>
    private static string ShapeGeneratedBy(RM_MeshySave.CreatedCharacter character)
    {
        // The mode string must match "chest-blend" exactly. Otherwise the name depends on whether
        // RM_VrmExporter accepts the character.
        if (character.generationMode == "chest-blend")
        {
            return "Tripo AI";
        }

        return RM_VrmExporter.Supports(character) ? "Meshy" : "Tripo AI";
    }

    /// <summary>
    /// 表示・再生に使っているモデルの実体を決める（merged → rigged → gen の順。glb / gltf を優先）。
    /// </summary>
    private static string ResolveModelPath(RM_MeshySave.CreatedCharacter character)
    {
        // Two passes over the same order. For example, with an existing merged .fbx and an
        // existing rigged .glb, the first pass returns the rigged .glb. The second pass would take
        // the .fbx only if no glTF-like file existed.
        string[] candidates = { character.merged, character.rigged, character.gen };
        // glb / gltf を優先
        foreach (string path in candidates)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)
                && RM_GltfRuntimeLoader.IsGltfLikePath(path))
            {
                return path;
            }
        }

        foreach (string path in candidates)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                return path;
            }
        }

        // Null when none of the three paths exists on disk. Both callers treat that as "model not
        // on this device".
        return null;
    }

    private static string CreateExportDirectory(RM_MeshySave.CreatedCharacter character, string destinationRoot)
    {
        // Falls back to "character" for a blank label, so the folder name is never empty.
        string stem = RM_RuntimeImageIO.SanitizeFileStem(string.IsNullOrWhiteSpace(character.label) ? "character" : character.label);
        // Uses local time with second resolution. Two exports of the same label within one second
        // share a folder, and the copies overwrite each other's files.
        string dir = Path.Combine(destinationRoot, string.Format("{0}_{1:yyyyMMdd_HHmmss}", stem, DateTime.Now));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void CopyInto(string directory, string sourcePath, string fileName, List<string> copied)
    {
        // Missing or blank sources are skipped silently and not listed. This is how the optional
        // files end up "only when present".
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return;
        }

        // Overwrite is allowed, so re-running into an existing folder replaces files without
        // throwing.
        File.Copy(sourcePath, Path.Combine(directory, fileName), true);
        copied.Add(fileName);
    }

    /// <summary>
    /// 保存済みの表情画像を <c>expressions/</c> へコピーし、AI 生成であることを書き込む。
    /// </summary>
    private static void CopyExpressions(string directory, RM_MeshySave.CreatedCharacter character, List<string> copied)
    {
        // Without a storage key there is no expression folder to look in. This is not treated as
        // an error.
        if (string.IsNullOrWhiteSpace(character.facePatchStorageKey))
        {
            return;
        }

        string sourceDir = Path.Combine(Application.persistentDataPath, "meshy", FacePatchDirectory,
            RM_RuntimeImageIO.SanitizeFileStem(character.facePatchStorageKey));
        if (!Directory.Exists(sourceDir))
        {
            return;
        }

        string targetDir = Path.Combine(directory, "expressions");
        Directory.CreateDirectory(targetDir);
        // Copies only top-level .png files. Each copy is marked as AI-generated and listed with an
        // "expressions/" prefix.
        foreach (string png in Directory.GetFiles(sourceDir, "*.png"))
        {
            string dest = Path.Combine(targetDir, Path.GetFileName(png));
            File.Copy(png, dest, true);
            RM_AiProvenance.TryMarkPngFile(dest);
            copied.Add("expressions/" + Path.GetFileName(png));
        }
    }

    /// <summary>
    /// RVC v2 ボイスモデルのファイル（.onnx / .bin / .index / .json）を <c>VoiceModel/rvc_キャラ名/</c> へコピーする。
    /// </summary>
    private static void CopyVoiceModel(string directory, RM_MeshySave.CreatedCharacter character, List<string> copied)
    {
        // Skipped when no voice model path is saved. Export itself has already checked for a null
        // character.
        if (character == null || string.IsNullOrWhiteSpace(character.voiceChangerModelPath))
        {
            return;
        }

        // The cache key prefers aituberId and otherwise falls back to a key built from the
        // character, so characters not stored in the cloud can still be resolved.
        string cacheKey = !string.IsNullOrWhiteSpace(character.aituberId)
            ? character.aituberId
            : RM_MeshySave.BuildCreatedCharacterKey(character);
        // This may run synchronously on the calling thread. A blank or non-existent directory
        // means no voice files are exported.
        string sourceDir = RM_BeatriceVoiceChanger.ResolveOrExtractLocalParaphernaliaSync(character.voiceChangerModelPath, cacheKey);
        if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir))
        {
            return;
        }

        string stem = RM_RuntimeImageIO.SanitizeFileStem(string.IsNullOrWhiteSpace(character.label) ? "character" : character.label);
        // The list entry uses forward slashes for the readme regardless of platform, while the
        // real path uses Path.Combine. The voice section of the readme detects the "VoiceModel/"
        // prefix.
        string subFolder = "VoiceModel/rvc_" + stem;
        string targetDir = Path.Combine(directory, "VoiceModel", "rvc_" + stem);
        Directory.CreateDirectory(targetDir);

        foreach (string file in Directory.GetFiles(sourceDir))
        {
            // Lowercasing means "MODEL.ONNX" also matches. Files with any other extension in the
            // folder are left out.
            string ext = Path.GetExtension(file)?.ToLowerInvariant() ?? string.Empty;
            if (ext != ".onnx" && ext != ".bin" && ext != ".index" && ext != ".json")
            {
                continue;
            }

            string name = Path.GetFileName(file);
            File.Copy(file, Path.Combine(targetDir, name), true);
            copied.Add(subFolder + "/" + name);
        }
    }

    /// <summary>
    /// Returns the extension including its dot, or the fallback when the path is blank or has no
    /// extension.
    /// </summary>
    private static string SafeExtension(string path, string fallback)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return fallback;
        }

        string extension = Path.GetExtension(path);
        return string.IsNullOrEmpty(extension) ? fallback : extension;
    }

    /// <summary>
    /// 書き出しフォルダに置く説明文（利用条件・AI 生成の表示・アニメーションの扱い・同梱内容）を作る。
    /// </summary>
    private static string BuildReadme(RM_MeshySave.CreatedCharacter character, List<string> copied)
    {
        // The first sections always appear. The VRM and voice sections depend on entries in
        // copied, and the file list at the end mirrors copied exactly.
        var builder = new StringBuilder();
        builder.AppendLine("VTuber Original Character Maker");
        builder.AppendLine(RM_Loc.T("書き出したモデルについて"));
        builder.AppendLine();
        if (!string.IsNullOrWhiteSpace(character.label))
        {
            builder.AppendLine(RM_Loc.T("キャラクター名: {0}", character.label));
        }
        builder.AppendLine(RM_Loc.T("書き出し日時: {0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
        builder.AppendLine();
        builder.AppendLine(RM_Loc.T("【ご利用について】"));
        builder.AppendLine(RM_Loc.T("・商用・非商用を問わず、自由にご利用いただけます。"));
        builder.AppendLine(RM_Loc.T("・クレジット表記の義務はありません。記載いただける場合は「VTuber Original Character Maker」とご記入ください。"));
        builder.AppendLine(RM_Loc.T("・生成AIの性質上、他の利用者へ類似または同一のモデルが出力される可能性があります。"));
        builder.AppendLine(RM_Loc.T("・当方は、このモデルが第三者の権利を侵害しないことを保証しません。"));
        builder.AppendLine(RM_Loc.T("・生成AIの出力に著作権法上の保護が及ぶとは限りません。"));
        builder.AppendLine(RM_Loc.T("・外部へ配布する場合は、上の3点を受け取る方へもお伝えください。"));
        builder.AppendLine();
        builder.AppendLine(RM_Loc.T("詳しくは利用規約 第5条をご確認ください。"));
        // Indented URL line placed under the terms notice.
        builder.AppendLine("  " + RM_LegalLinks.TermsUrl);
        builder.AppendLine();
        builder.AppendLine(RM_Loc.T("【AI生成であることの表示】"));
        builder.AppendLine(RM_Loc.T("このフォルダのファイルは生成AIによって作られています。その旨を機械で読み取れる形式で書き込んでいます（3Dモデルは glTF の asset.extras、画像は C2PA または XMP）。この情報を削除しないでください。"));
        builder.AppendLine();
        builder.AppendLine(RM_Loc.T("【アニメーションについて】"));
        builder.AppendLine(RM_Loc.T("Meshyのモーションは、生成モデル内に組み込まれた状態で利用・販売・再配布できます。モーション単体の配布・販売、アニメーションパック化、モデルから切り離した単独利用はできません。モーション単体のファイルは同梱していません。"));

        // Present only when vrm bytes were passed to Export.
        if (copied.Contains("model.vrm"))
        {
            builder.AppendLine();
            builder.AppendLine(RM_Loc.T("【VRMについて（VRM 1.0形式）】"));
            builder.AppendLine(RM_Loc.T("model.vrm は VRM 1.0 形式です（VRM 0.x ではありません）。VRM 0.x 専用ソフトで利用する場合は、Blender や UniVRM 等で VRM 0.x へ変換してから読み込んでください。"));
            builder.AppendLine(RM_Loc.T("髪・ウェイトの補正とTポーズ正規化、保存済み表情を反映しています。モーションは含みません。歩行・足首の再生時補正は外部アプリへ引き継がれません。"));
            builder.AppendLine(RM_Loc.T("表情と口形は画像の切り替え方式です。同時に複数の口形や複数のカスタム表情を有効にしないでください。目の追従や自動まばたき、指の操作は含みません。"));
            builder.AppendLine(RM_Loc.T("商用利用・改変・再配布を許可し、クレジット表記は不要です。過度に性的・暴力的な利用、反社会的・差別的な利用、政治・宗教目的の利用は許可していません。モデル内のライセンス設定とアプリ利用規約をご確認ください。"));
            builder.AppendLine("https://vrm.dev/licenses/1.0/");
        }

        // Ordinal prefix check matching the entries built in CopyVoiceModel.
        if (copied.Exists(f => f.StartsWith("VoiceModel/", StringComparison.Ordinal)))
        {
            builder.AppendLine();
            builder.AppendLine(RM_Loc.T("【ボイスモデルについて（RVC v2 形式）】"));
            builder.AppendLine(RM_Loc.T("VoiceModel/ 内のファイル一式（model.onnx / added.index / feature_index.bin / rvc_model.json）は、AI生成した参照音声をもとに学習した RVC v2（48kHz）リアルタイム音声変換モデルです。"));
            builder.AppendLine(RM_Loc.T("本アプリの配信機能のほか、RVC v2 / ONNX 対応の外部ボイスチェンジャーソフトでもご利用いただけます。"));
        }

        builder.AppendLine();
        builder.AppendLine(RM_Loc.T("【同梱ファイル】"));
        // Relative names, one per line, in the order the files were written.
        foreach (string file in copied)
        {
            builder.AppendLine("  " + file);
        }

        return builder.ToString();
    }
}
