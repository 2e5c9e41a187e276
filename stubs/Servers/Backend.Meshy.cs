// Stand-in for the Meshy API (RM_MeshySettings.baseUrl, paths /openapi/v1/...): image-to-3d, multi-image-to-3d,
// image-to-image, rigging and animations tasks. A task is PENDING when created, IN_PROGRESS at its first read and
// SUCCEEDED at its second, with result files built from the request (Artefacts) and served under /files/{taskId}/.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed partial class Backend
    {
        private sealed class MeshyTask
        {
            public string Id, Kind, CreatedAt;
            public int Reads;
            public JObject Request, Result;
            public (byte R, byte G, byte B) Colour;
            public float Height = 1.7f;
        }

        private readonly Dictionary<string, MeshyTask> meshyTasks = new Dictionary<string, MeshyTask>();

        private Reply HandleMeshy(Request request)
        {
            var authorization = request.Headers["Authorization"] ?? string.Empty;
            // Any non-empty Bearer token is accepted in this stub, whereas Meshy rejects API keys
            // it did not issue.
            if (!authorization.StartsWith("Bearer ") || authorization.Substring(7).Trim().Length == 0) return MeshyError(401, "Invalid API key");
            var parts = request.Path.Substring("/openapi/v1/".Length).Split('/');
            var kinds = new[] { "image-to-3d", "multi-image-to-3d", "image-to-image", "rigging", "animations" };
            if (!kinds.Contains(parts[0])) return MeshyError(404, "Not found");
            if (request.Method == "POST" && parts.Length == 1) return CreateMeshyTask(parts[0], request.Json ?? new JObject());
            if (request.Method == "GET" && parts.Length == 2 && meshyTasks.TryGetValue(parts[1], out var task) && task.Kind == parts[0]) return Reply.Json(200, ReadMeshyTask(task));
            return MeshyError(404, "Task not found");
        }

        private Reply CreateMeshyTask(string kind, JObject body)
        {
            var task = new MeshyTask { Id = Guid.NewGuid().ToString(), Kind = kind, Request = body, CreatedAt = Now() };
            switch (kind)
            {
                case "image-to-3d":
                case "multi-image-to-3d":
                    var image = kind == "image-to-3d" ? (string)body["image_url"] : (string)body["image_urls"]?.FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(image)) return MeshyError(400, kind == "image-to-3d" ? "image_url is required" : "image_urls is required");
                    task.Colour = Artefacts.AverageColour(BytesOf(image), image);
                    break;
                case "image-to-image":
                    var reference = (string)body["reference_image_urls"]?.FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(reference)) return MeshyError(400, "reference_image_urls is required");
                    task.Colour = Artefacts.AverageColour(BytesOf(reference), (string)body["prompt"]);
                    break;
                case "rigging":
                    var inputId = (string)body["input_task_id"];
                    if (!string.IsNullOrWhiteSpace(inputId))
                    {
                        if (!meshyTasks.TryGetValue(inputId, out var input) || !input.Kind.EndsWith("to-3d") || input.Result == null) return MeshyError(400, "input_task_id is not a finished 3D task");
                        task.Colour = input.Colour;
                    }
                    else if (string.IsNullOrWhiteSpace((string)body["model_url"])) return MeshyError(400, "input_task_id or model_url is required");
                    else task.Colour = Artefacts.ColourOf((string)body["model_url"]);
                    task.Height = (float?)body["height_meters"] ?? task.Height;
                    break;
                case "animations":
                    if (!meshyTasks.TryGetValue((string)body["rig_task_id"] ?? string.Empty, out var rig) || rig.Kind != "rigging" || rig.Result == null) return MeshyError(400, "rig_task_id is not a finished rigging task");
                    (task.Colour, task.Height) = (rig.Colour, rig.Height);
                    break;
            }
            meshyTasks[task.Id] = task;
            return Reply.Json(202, new JObject { ["result"] = task.Id });
        }

        /// <summary>The task's status as Meshy shows it; each read moves it one step, building its files when it succeeds.</summary>
        private JObject ReadMeshyTask(MeshyTask task)
        {
            // Status moves only when the task is read: Reads is counted before the status is
            // chosen, so the first GET reports IN_PROGRESS at 50 and the second and later GETs
            // report SUCCEEDED at 100, with PENDING never returned by a read. Meshy tasks advance
            // on their own whether or not they are polled. No task ever reaches FAILED here, and
            // task_error always carries an empty message.
            task.Reads++;
            if (task.Reads >= 2 && task.Result == null) task.Result = FinishMeshyTask(task);
            var status = task.Result != null ? "SUCCEEDED" : task.Reads == 1 ? "IN_PROGRESS" : "PENDING";
            var json = new JObject
            {
                ["id"] = task.Id,
                ["type"] = task.Kind,
                ["status"] = status,
                ["progress"] = task.Result != null ? 100 : task.Reads == 1 ? 50 : 0,
                ["created_at"] = task.CreatedAt,
                ["task_error"] = new JObject { ["message"] = "" },
            };
            if (task.Result != null) json.Merge(task.Result);
            return json;
        }

        private JObject FinishMeshyTask(MeshyTask task)
        {
            var body = task.Request;
            string Url(string name, byte[] bytes, string type) => (string)AddFile(task.Id, name, bytes, type)["url"];
            string Glb(string name, bool rigged, string clip = null) => Url(name + ".glb", Artefacts.Glb(name, task.Colour, task.Height, rigged, clip), "model/gltf-binary");
            string Fbx(string name) => Url(name + ".fbx", Artefacts.Fbx(name), "application/octet-stream");
            switch (task.Kind)
            {
                case "image-to-3d":
                case "multi-image-to-3d":
                    return new JObject
                    {
                        ["model_urls"] = new JObject { ["glb"] = Glb("model", false), ["fbx"] = Fbx("model") },
                        ["thumbnail_url"] = Url("thumbnail.png", Artefacts.Png(256, 256, task.Colour), "image/png"),
                        ["finished_at"] = Now(),
                    };
                case "image-to-image":
                    var count = (bool?)body["generate_multi_view"] == true ? 4 : 1;
                    var images = Enumerable.Range(0, count).Select(i => Url($"image_{i}.png", Artefacts.Png(512, 512, task.Colour), "image/png"));
                    return new JObject { ["image_urls"] = new JArray(images), ["finished_at"] = Now() };
                case "rigging":
                    return new JObject
                    {
                        ["result"] = new JObject
                        {
                            ["rigged_character_glb_url"] = Glb("rigged", true),
                            ["rigged_character_fbx_url"] = Fbx("rigged"),
                            ["basic_animations"] = new JObject
                            {
                                ["walking_glb_url"] = Glb("walking", true, "Walking"),
                                ["walking_fbx_url"] = Fbx("walking"),
                                ["running_glb_url"] = Glb("running", true, "Running"),
                                ["running_fbx_url"] = Fbx("running"),
                            },
                        },
                        ["finished_at"] = Now(),
                    };
                default:
                    var action = $"Action_{(int?)body["action_id"] ?? 0}";
                    return new JObject
                    {
                        ["result"] = new JObject { ["animation_glb_url"] = Glb("animation", true, action), ["animation_fbx_url"] = Fbx("animation") },
                        ["finished_at"] = Now(),
                    };
            }
        }

        private static Reply MeshyError(int status, string message) => Reply.Json(status, new JObject { ["message"] = message });
    }
}
