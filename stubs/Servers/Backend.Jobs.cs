// The backend's generation jobs (/app/aituber-generation-jobs: image -> rigged 3D character) and setup jobs
// (/app/aituber-setup-jobs: expressions, voices, videos, backgrounds, input images, retexture, rerig). A job is "Queued"
// when created; each read of it (alone or in a list) moves it one stage on ("Running", stage 1..n) and then to
// "Succeeded" with its result files (Artefacts) served under /files/{jobId}/. Paid jobs are charged on creation.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed partial class Backend
    {
        private const int StandardPointCost = 800, SplitPointCost = 2500, VoicePreviewPointCost = 50, VoiceTrainPointCost = 500;

        private sealed class Job
        {
            public string Id, UserId;
            public bool Generation;
            public int Step, Cost;
            public (string Key, string Label)[] Stages;
            public string Failure;
            public JObject Json, Request;
            public Action Finish;
        }

        private readonly List<Job> jobs = new List<Job>();

        /// <summary>The errorCode the next source-image check or generation job creation fails with (then cleared);
        /// "SOURCE_IMAGE_ALREADY_PUBLISHED" comes with matchedDomains ["illustrations.example.com"].</summary>
        public string RejectNextSourceImage { get; set; }

        /// <summary>The errorCode the next generation job creation fails with, after the source check (then cleared).</summary>
        public string NextGenerationError { get; set; }

        /// <summary>The message the next created job (generation or setup) fails with at its last step (then cleared); its points are refunded.</summary>
        public string NextJobFailure { get; set; }

        /// <summary>Generation jobs stop at "AwaitingReview", with their result files, until the app posts its review.</summary>
        public bool AwaitReview { get; set; }

        private Reply HandleJobs(Request request, Account account, string[] parts, JObject json)
        {
            var user = request.UserId;
            switch (request.Method, parts)
            {
                case ("GET", ["app", "aituber-generation-options"]):
                    return Reply.Json(200, new JObject
                    {
                        ["sourceViewsEnabled"] = true, ["splitEnabled"] = true, ["splitPointCost"] = SplitPointCost,
                        ["chestBlendEnabled"] = true, ["chestBlendPointCost"] = StandardPointCost, ["voiceChangerEnabled"] = true,
                        ["voicePreviewPointCost"] = VoicePreviewPointCost, ["voiceTrainPointCost"] = VoiceTrainPointCost,
                        ["standardFullEnabled"] = true, ["splitResumeEnabled"] = true,
                    });
                case ("POST", ["app", "source-image-check"]):
                    if (Artefacts.FromDataUri((string)json["sourceImageDataUri"]) == null) return Reply.Error(400, "SOURCE_IMAGE_REQUIRED");
                    return RejectSourceImage() ?? Reply.Json(200, new JObject { ["ok"] = true });
                case ("POST", ["app", "aituber-generation-jobs"]):
                    return CreateGenerationJob(user, account, json);
                case ("POST", ["app", "aituber-setup-jobs"]):
                case ("POST", ["app", "aituber-setup-jobs", "face-region-v1"]):
                    return CreateSetupJob(user, account, json, parts.Length == 3);
                case ("GET", ["app", var list and ("aituber-generation-jobs" or "aituber-setup-jobs")]):
                    var aituberId = request.Query["aituberId"];
                    var listed = jobs.Where(j => j.UserId == user && j.Generation == (list == "aituber-generation-jobs")
                        && (string.IsNullOrEmpty(aituberId) || (string)j.Json["aituberId"] == aituberId)).ToList();
                    listed.ForEach(Advance);
                    return Reply.Json(200, new JObject { ["ok"] = true, ["jobs"] = new JArray(listed.Select(j => j.Json)) });
                case (_, ["app", "aituber-generation-jobs" or "aituber-setup-jobs", var jobId, ..]) when FindJob(user, parts[1], jobId) == null:
                    return Reply.Error(404, "JOB_NOT_FOUND");
                case ("GET", ["app", "aituber-generation-jobs" or "aituber-setup-jobs", var jobId]):
                    var job = FindJob(user, parts[1], jobId);
                    Advance(job);
                    return Reply.Json(200, new JObject { ["ok"] = true, ["job"] = job.Json });
                case ("POST", ["app", "aituber-generation-jobs", var jobId, "cancel"]):
                    var queued = FindJob(user, parts[1], jobId);
                    if ((string)queued.Json["status"] != "Queued") return Reply.Error(409, "JOB_ALREADY_STARTED");
                    queued.Json["status"] = "Canceled";
                    queued.Json["queuePosition"] = 0;
                    AddLot(account, "refund", queued.Cost, null, jobId);
                    return Reply.Json(200, new JObject { ["ok"] = true, ["job"] = queued.Json });
                case ("POST", ["app", "aituber-generation-jobs", var jobId, "support" or "placement"]):
                    // No job here ever stops for support: a running one cannot be resumed (409), a finished one no more (410).
                    var status = (string)FindJob(user, parts[1], jobId).Json["status"];
                    return status == "Queued" || status == "Running" ? Reply.Error(409, "JOB_NOT_AWAITING_SUPPORT") : Reply.Error(410, "RESUME_PERIOD_ENDED");
                case ("POST", ["app", "aituber-generation-jobs", var jobId, "review"]):
                    var reviewed = FindJob(user, parts[1], jobId);
                    if ((string)reviewed.Json["status"] is not ("Succeeded" or "AwaitingReview")) return Reply.Error(409, "JOB_NOT_SUCCEEDED");
                    reviewed.Json["reviewDecision"] = (string)json["decision"] ?? "";
                    reviewed.Json["status"] = "Succeeded";
                    return Reply.Json(200, new JObject { ["ok"] = true });
                default:
                    return Reply.Error(404, "NOT_FOUND");
            }
        }

        private Job FindJob(string user, string list, string jobId) =>
            jobs.FirstOrDefault(j => j.Id == jobId && j.UserId == user && j.Generation == (list == "aituber-generation-jobs"));

        private Reply RejectSourceImage()
        {
            var code = RejectNextSourceImage;
            if (code == null) return null;
            RejectNextSourceImage = null;
            var domains = code == "SOURCE_IMAGE_ALREADY_PUBLISHED" ? new JArray("illustrations.example.com") : new JArray();
            return Reply.Json(code == "SOURCE_IMAGE_CHECK_UNAVAILABLE" ? 503 : 422, new JObject { ["ok"] = false, ["errorCode"] = code, ["error"] = code, ["matchedDomains"] = domains });
        }

        private static Reply InsufficientPoints(int required, int balance) =>
            Reply.Json(402, new JObject { ["ok"] = false, ["errorCode"] = "INSUFFICIENT_POINTS", ["error"] = "INSUFFICIENT_POINTS", ["required"] = required, ["balance"] = balance });

        private Reply CreateGenerationJob(string user, Account account, JObject request)
        {
            var source = Artefacts.FromDataUri((string)request["sourceImageDataUri"]);
            if (source == null) return Reply.Error(400, "SOURCE_IMAGE_REQUIRED");
            var rejected = RejectSourceImage();
            if (rejected != null) return rejected;
            if (NextGenerationError != null)
            {
                var code = NextGenerationError;
                NextGenerationError = null;
                return Reply.Error(422, code);
            }
            var id = NewId("gen");
            var cost = (string)request["generationMode"] == "split" ? SplitPointCost : StandardPointCost;
            if (!Charge(account, cost, id)) return InsufficientPoints(cost, account.Balance);
            var isolated = (bool?)request["generateIsolatedCharacterImage"] ?? true;
            var sheet = (bool?)request["generateCharacterSheet"] ?? true;
            var stages = new[] { ("isolated-image", "キャラ画像の生成"), ("character-sheet", "三面図の生成"), ("model", "3Dモデルの生成"), ("rig", "リギング") }
                .Where(s => (s.Item1 != "isolated-image" || isolated) && (s.Item1 != "character-sheet" || sheet)).ToArray();
            var job = AddJob(id, user, cost, stages, request, true);
            var json = job.Json;
            json["aituberId"] = string.IsNullOrWhiteSpace((string)request["aituberId"]) ? NewId("ait") : (string)request["aituberId"];
            json["label"] = request["label"] ?? "";
            json["tasks"] = new JObject
            {
                ["isolatedImageTaskId"] = isolated ? NewId("task") : "", ["characterSheetTaskId"] = sheet ? NewId("task") : "",
                ["modelTaskId"] = NewId("task"), ["modelTaskType"] = (bool?)request["useMultiImageTo3D"] != false && sheet ? "multi-image-to-3d" : "image-to-3d",
                ["rigTaskId"] = NewId("task"),
            };
            foreach (var field in new[] { "vendorStatus", "message", "error", "reviewDecision", "completedAtIso", "stageStartedAtIso" }) json[field] = "";
            json["vendorProgress"] = json["overallProgress"] = 0f;
            json["progressVersion"] = 1;
            json["supportCanResume"] = json["modelGenerationReady"] = false;
            json["supportRevision"] = json["meshySubmittedAtMilliseconds"] = 0;
            json["pollAfterSec"] = 1;
            job.Finish = () => FinishGeneration(job, source, isolated, sheet);
            return Reply.Json(200, new JObject { ["ok"] = true, ["job"] = json });
        }

        private Reply CreateSetupJob(string user, Account account, JObject request, bool faceRegion)
        {
            var kind = (string)request["kind"];
            var aituberId = (string)request["aituberId"] ?? "";
            var region = request["expressionImageRegion"] as JObject;
            var cost = kind switch
            {
                "ExpressionImage" or "ModelRetexture" => 200,
                "BackgroundImage" => 60,
                "CharacterInputImage" => 25,
                "VideoRequest" => 85 * Math.Max(1, (int?)request["videoDurationSec"] ?? 5),
                "VoiceDesignPreview" => VoicePreviewPointCost,
                "VoiceChangerTrain" => VoiceTrainPointCost,
                "VoiceSample" or "ModelRetextureRevert" or "MeshyRerig" or "MeshyIdleAnimation" => 0,
                _ => -1,
            };
            if (cost < 0) return Reply.Error(400, "UNKNOWN_SETUP_JOB_KIND");
            if (faceRegion && (kind != "ExpressionImage" || (string)region?["version"] != "face-region-v1" || ((int?)region["width"] ?? 0) <= 0)) return Reply.Error(400, "EXPRESSION_REGION_REQUIRED");
            if (kind == "ExpressionImage" && Artefacts.FromDataUri((string)request["sourceImageDataUri"]) == null) return Reply.Error(400, "SOURCE_IMAGE_REQUIRED");
            if (kind == "VideoRequest" && Artefacts.FromDataUri((string)request["videoFirstFrameDataUri"]) == null) return Reply.Error(400, "VIDEO_FIRST_FRAME_REQUIRED");
            if (kind.StartsWith("Model") || kind.StartsWith("Meshy"))
            {
                var avatar = AvatarOf(user, aituberId);
                if (avatar == null) return Reply.Error(404, "AITUBER_NOT_FOUND");
                if (kind == "ModelRetextureRevert" && string.IsNullOrEmpty((string)avatar["previousGeneratedGlb"]?["url"])) return Reply.Error(409, "NOTHING_TO_REVERT");
            }
            if (kind == "VoiceChangerTrain" && FindJob(user, "aituber-setup-jobs", (string)request["voiceReferenceSetupJobId"] ?? "")?.Json["resultVoicePreviews"] == null)
            {
                return Reply.Error(400, "VOICE_REFERENCE_NOT_FOUND");
            }
            var id = NewId("setup");
            if (!Charge(account, cost, id)) return InsufficientPoints(cost, account.Balance);
            var job = AddJob(id, user, cost, new[] { (kind, kind == "VoiceChangerTrain" ? "学習中" : "生成中") }, request, false);
            var json = job.Json;
            json["aituberId"] = aituberId;
            json["kind"] = kind;
            json["label"] = request["label"] ?? "";
            json["progress"] = 0f;
            foreach (var field in new[] { "message", "error", "vendorTaskId", "vendorStatus", "completedAtIso" }) json[field] = "";
            json["initialVideoUsageCustomText"] = request["videoUsageCustomText"] ?? "";
            var source = Artefacts.FromDataUri((string)request["sourceImageDataUri"]);
            if (source != null) json["sourceImage"] = AddFile(id, "source" + Artefacts.ExtensionOf(source), source, Artefacts.TypeOf(source));
            job.Finish = () => FinishSetup(job, source);
            return Reply.Json(200, new JObject { ["ok"] = true, ["job"] = json });
        }

        /// <summary>A new queued job; its request is echoed back without the (large) data URIs.</summary>
        private Job AddJob(string id, string user, int cost, (string, string)[] stages, JObject request, bool generation)
        {
            var echoed = (JObject)request.DeepClone();
            foreach (var uri in echoed.Descendants().OfType<JProperty>().Where(p => p.Name.EndsWith("DataUri")).ToList()) uri.Value = "";
            var job = new Job { Id = id, UserId = user, Cost = cost, Stages = stages, Request = request, Generation = generation, Failure = NextJobFailure };
            NextJobFailure = null;
            job.Json = new JObject
            {
                ["schemaVersion"] = generation ? "origin.aituber-generation-job.v1" : "origin.aituber-setup-job.v1",
                ["jobId"] = id, ["userId"] = user, ["status"] = "Queued", ["stage"] = "queued", ["stageLabel"] = "順番待ち",
                ["stageIndex"] = 0, ["totalStages"] = stages.Length, ["queuePosition"] = 1, ["request"] = echoed, ["pointCost"] = cost,
                ["createdAtIso"] = Now(), ["updatedAtIso"] = Now(),
            };
            jobs.Add(job);
            return job;
        }

        /// <summary>Moves an active job one step: to its next stage, or past the last one to "Succeeded" (or "Failed").</summary>
        private void Advance(Job job)
        {
            var json = job.Json;
            if ((string)json["status"] != "Queued" && (string)json["status"] != "Running") return;
            job.Step++;
            json["queuePosition"] = 0;
            json["updatedAtIso"] = Now();
            if (job.Step <= job.Stages.Length)
            {
                var progress = (job.Step - 0.5f) / job.Stages.Length;
                json["status"] = "Running";
                json["stage"] = job.Stages[job.Step - 1].Key;
                json["stageLabel"] = job.Stages[job.Step - 1].Label;
                json["stageIndex"] = job.Step;
                json["stageStartedAtIso"] = Now();
                json["vendorStatus"] = "IN_PROGRESS";
                json[job.Generation ? "overallProgress" : "progress"] = progress;
                if (job.Generation) json["vendorProgress"] = 0.5f;
                return;
            }
            json["completedAtIso"] = Now();
            if (job.Failure != null)
            {
                json["status"] = "Failed";
                json["vendorStatus"] = "FAILED";
                json["error"] = json["message"] = job.Failure;
                json["lastError"] = new JObject { ["message"] = job.Failure };
                AddLot(AccountOf(job.UserId), "refund", job.Cost, null, job.Id);
                return;
            }
            job.Finish();
            json["status"] = job.Generation && AwaitReview ? "AwaitingReview" : "Succeeded";
            json["vendorStatus"] = "SUCCEEDED";
            json[job.Generation ? "overallProgress" : "progress"] = 1f;
            if (job.Generation) json["vendorProgress"] = 1f;
        }

        private void FinishGeneration(Job job, byte[] source, bool isolated, bool sheet)
        {
            var request = job.Request;
            var (id, aituberId, label) = (job.Id, (string)job.Json["aituberId"], (string)job.Json["label"]);
            var colour = Artefacts.AverageColour(source, label);
            var height = (float?)request["rigHeightMeters"] is float h && h > 0f ? h : 1.7f;
            JObject Png(string name, int size) => AddFile(id, name, Artefacts.Png(size, size, colour), "image/png");
            var assets = new JObject
            {
                ["sourceImage"] = AddFile(id, "source" + Artefacts.ExtensionOf(source), source, Artefacts.TypeOf(source)),
                ["characterSheetImages"] = new JArray(sheet ? new[] { "front", "left", "back", "right" }.Select(view => Png($"sheet_{view}.png", 512)) : Enumerable.Empty<JObject>()),
                ["generatedGlb"] = AddFile(id, "generated.glb", Artefacts.Glb("generated", colour, height, false), "model/gltf-binary"),
                ["riggedGlb"] = AddFile(id, "rigged.glb", Artefacts.Glb("rigged", colour, height, true), "model/gltf-binary"),
                ["riggedFbx"] = AddFile(id, "rigged.fbx", Artefacts.Fbx("rigged"), "application/octet-stream"),
                ["walkingFbx"] = AddFile(id, "walking.fbx", Artefacts.Fbx("walking"), "application/octet-stream"),
                ["thumbnail"] = Png("thumbnail.png", 256),
            };
            if (isolated) assets["isolatedImage"] = Png("isolated.png", 512);
            string Url(string asset) => (string)assets[asset]?["url"] ?? "";
            job.Json["assets"] = assets;
            job.Json["meshyUrls"] = new JObject
            {
                ["isolatedImageUrl"] = Url("isolatedImage"), ["characterSheetImageUrls"] = new JArray(assets["characterSheetImages"].Select(a => a["url"])),
                ["generatedGlbUrl"] = Url("generatedGlb"), ["riggedGlbUrl"] = Url("riggedGlb"), ["riggedFbxUrl"] = Url("riggedFbx"), ["walkingFbxUrl"] = Url("walkingFbx"),
            };
            var avatar = new JObject
            {
                ["avatarId"] = "avatar_" + aituberId, ["aituberId"] = aituberId, ["label"] = label, ["createdAtIso"] = Now(),
                ["bodyMode"] = request["bodyMode"] ?? "full", ["generationMode"] = request["generationMode"] ?? "standard",
                ["rigValidation"] = new JObject { ["ok"] = true, ["attempts"] = 1, ["problems"] = new JArray(), ["checkedAtIso"] = Now() },
            };
            foreach (var asset in new[] { "generatedGlb", "riggedGlb", "riggedFbx", "walkingFbx", "sourceImage", "thumbnail" }) avatar[asset] = assets[asset];
            var bundle = new JObject
            {
                ["schemaVersion"] = "origin.cloud-streaming.v1", ["exportedAtIso"] = Now(), ["defaultPresetId"] = "",
                ["avatars"] = new JArray(avatar), ["presets"] = new JArray(), ["presetStates"] = new JArray(), ["issues"] = new JArray(),
            };
            job.Json["createdConfig"] = SaveConfig(job.UserId, aituberId, label, bundle, null);
            job.Json["result"] = new JObject { ["characterId"] = aituberId };
        }

        private void FinishSetup(Job job, byte[] source)
        {
            var (request, json, id) = (job.Request, job.Json, job.Id);
            var prompt = (string)request["expressionPrompt"] + (string)request["backgroundPrompt"] + (string)request["characterFeaturePrompt"] + (string)request["videoPrompt"];
            JObject Wav(string name, double hertz) => AddFile(id, name, Artefacts.Wav(1.0, hertz), "audio/wav");
            switch ((string)request["kind"])
            {
                case "ExpressionImage":
                    var region = request["expressionImageRegion"] as JObject ?? new JObject();
                    var colour = Artefacts.ColourOf((string)request["expressionKey"] + prompt);
                    var image = Artefacts.TintRegion(source, (int?)region["x"] ?? 0, (int?)region["y"] ?? 0, (int?)region["width"] ?? 0, (int?)region["height"] ?? 0, colour);
                    json["resultImage"] = AddFile(id, "expression.png", image, "image/png");
                    break;
                case "BackgroundImage":
                    var reference = Artefacts.FromDataUri((string)request["backgroundReferenceImageDataUri"]);
                    json["resultImage"] = AddFile(id, "background.png", Artefacts.Png(640, 360, Artefacts.AverageColour(reference, prompt)), "image/png");
                    break;
                case "CharacterInputImage":
                    json["resultImage"] = AddFile(id, "character.png", Artefacts.Png(512, 768, Artefacts.ColourOf(prompt)), "image/png");
                    break;
                case "VoiceSample":
                    json["resultAudio"] = Wav("voice.wav", 440);
                    break;
                case "VoiceDesignPreview":
                    var count = Math.Clamp((int?)request["voicePreviewCandidateCount"] ?? 3, 1, 3);
                    json["resultVoicePreviews"] = new JArray(Enumerable.Range(0, count).Select(i => Wav($"preview_{i}.wav", 220 + 110 * i)));
                    break;
                case "VoiceChangerTrain":
                    json["resultVoiceModel"] = AddFile(id, "voice_model.zip", Artefacts.VoiceModelZip((string)request["voiceDesignCaption"]), "application/zip");
                    break;
                case "VideoRequest":
                    var frame = Artefacts.FromDataUri((string)request["videoFirstFrameDataUri"]);
                    var dialogue = (string)request["videoDialogueText"] ?? "";
                    json["resultVideo"] = new JObject
                    {
                        ["videoId"] = string.IsNullOrWhiteSpace((string)request["clientVideoId"]) ? id : (string)request["clientVideoId"],
                        ["label"] = request["label"], ["motionPrompt"] = request["videoPrompt"], ["usageId"] = request["videoUsageId"],
                        ["usageLabel"] = request["videoUsageLabel"], ["usageCustomText"] = request["videoUsageCustomText"], ["dialogueText"] = dialogue,
                        ["durationSec"] = (int?)request["videoDurationSec"] ?? 5, ["backendJobId"] = id, ["provider"] = "stand-in", ["providerTaskId"] = id,
                        ["status"] = "Succeeded", ["createdAtIso"] = json["createdAtIso"], ["updatedAtIso"] = Now(),
                        ["video"] = AddFile(id, "video.mp4", Artefacts.Mp4((int?)request["videoDurationSec"] ?? 5, frame), "video/mp4"),
                        ["thumbnail"] = AddFile(id, "thumbnail.png", Artefacts.Png(320, 180, Artefacts.AverageColour(frame, prompt)), "image/png"),
                        ["sourceFrame"] = AddFile(id, "first_frame" + Artefacts.ExtensionOf(frame), frame, Artefacts.TypeOf(frame)),
                        ["dialogueAudio"] = dialogue.Length > 0 ? Wav("dialogue.wav", 330) : null,
                    };
                    break;
                default:
                    Remodel(job, AvatarOf(job.UserId, (string)json["aituberId"]));
                    var config = ConfigOf(job.UserId, (string)json["aituberId"]);
                    if (config != null) config["updatedAtIso"] = Now();
                    break;
            }
        }

        /// <summary>The first avatar of a user's stored AITuber config, or null.</summary>
        private JObject AvatarOf(string user, string aituberId) =>
            ConfigOf(user, aituberId)?["bundle"]?["avatars"]?.FirstOrDefault() as JObject;

        /// <summary>ModelRetexture, ModelRetextureRevert and MeshyRerig change the character's models in its stored config;
        /// MeshyIdleAnimation gives it an idle motion (an FBX placeholder for the asked action).</summary>
        private void Remodel(Job job, JObject avatar)
        {
            if (avatar == null) return;
            var colour = Artefacts.AverageColour(BytesOf((string)avatar["sourceImage"]?["url"]), (string)job.Json["aituberId"]);
            switch ((string)job.Request["kind"])
            {
                case "ModelRetexture":
                    if (string.IsNullOrEmpty((string)avatar["initialGeneratedGlb"]?["url"])) (avatar["initialGeneratedGlb"], avatar["initialRiggedGlb"]) = (avatar["generatedGlb"], avatar["riggedGlb"]);
                    avatar["previousGeneratedGlb"] = avatar["generatedGlb"];
                    colour = Artefacts.ColourOf(job.Id);
                    avatar["generatedGlb"] = AddFile(job.Id, "generated.glb", Artefacts.Glb("generated", colour, 1.7f, false), "model/gltf-binary");
                    avatar["riggedGlb"] = AddFile(job.Id, "rigged.glb", Artefacts.Glb("rigged", colour, 1.7f, true), "model/gltf-binary");
                    break;
                case "ModelRetextureRevert":
                    (avatar["generatedGlb"], avatar["riggedGlb"]) = (avatar["initialGeneratedGlb"], avatar["initialRiggedGlb"]);
                    avatar.Remove("previousGeneratedGlb");
                    break;
                case "MeshyIdleAnimation":
                    avatar["idleFbx"] = AddFile(job.Id, "idle.fbx", Artefacts.Fbx("idle " + (int?)job.Request["idleActionId"]), "application/octet-stream");
                    break;
                default:
                    avatar["riggedGlb"] = AddFile(job.Id, "rigged.glb", Artefacts.Glb("rigged", colour, 1.7f, true), "model/gltf-binary");
                    avatar["rigValidation"] = new JObject { ["ok"] = true, ["attempts"] = 1, ["problems"] = new JArray(), ["checkedAtIso"] = Now() };
                    break;
            }
        }
    }
}
