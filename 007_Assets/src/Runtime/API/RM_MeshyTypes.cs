/*
 * Defines the JSON request and status shapes for Meshy tasks: image-to-3D, multi-image-to-3D,
 * rigging, animations and image-to-image. Create requests share the defaults in
 * RM_MeshyCreateOptions. Create responses give their task id through GetAnyId, and status
 * responses expose status, progress and result URLs through accessors that turn empty strings into
 * null. RM_MeshyJson leaves null fields out when writing, so unset optional fields are not sent.
 */
using System;
using Newtonsoft.Json;

namespace RuntimeMeshy.MeshyTypes
{
    /// <summary>
    /// Meshy OpenAPI v1 のリクエスト/レスポンス DTO。フィールド名は API の JSON 名そのまま。
    /// </summary>
    [Serializable]
    public class RM_MeshyCreateOptions
    {
        /// <summary>
        /// These defaults are sent unless the caller changes them. Empty strings such as prompt and
        /// pose_mode are still written, because only nulls are skipped.
        /// </summary>
        public string prompt = string.Empty;
        public string model_type = "standard";
        public bool should_texture = true;
        public bool enable_pbr = true;
        public bool should_remesh = true;
        public string symmetry_mode = "auto";
        public string topology = "triangle";
        public int target_polycount = 60000;
        public string pose_mode = string.Empty;
        public string ai_model = "latest";
        public bool image_enhancement = true;
        public bool remove_lighting = true;
        /// <summary>
        /// moderation defaults to false and is always written, since a bool is never null.
        /// </summary>
        public bool moderation;
    }

    /// <summary>POST /openapi/v1/image-to-3d</summary>
    [Serializable]
    public sealed class RM_MeshyCreateRequest : RM_MeshyCreateOptions
    {
        public string image_url;
    }

    /// <summary>POST /openapi/v1/multi-image-to-3d</summary>
    [Serializable]
    public sealed class RM_MeshyMultiImageTo3DRequest : RM_MeshyCreateOptions
    {
        public string[] image_urls;
    }

    /// <summary>作成 API の応答 {"result":"&lt;task id&gt;"}。</summary>
    [Serializable]
    public sealed class RM_MeshyCreateResponse
    {
        public string result;
        public string id;

        /// <summary>
        /// Uses result when it is non-empty and otherwise returns id, which may itself be null.
        /// </summary>
        public string GetAnyId()
        {
            return !string.IsNullOrEmpty(result) ? result : id;
        }
    }

    /// <summary>result だけを持つ作成応答（rigging / animations / image-to-image）。</summary>
    [Serializable]
    public sealed class RM_MeshyStringResultResponse
    {
        public string result;

        /// <summary>
        /// Returns result unchanged, so an empty string is passed through, unlike the status
        /// accessors.
        /// </summary>
        public string GetAnyId()
        {
            return result;
        }
    }

    [Serializable]
    public sealed class RM_MeshyTaskError
    {
        public string message;
    }

    [Serializable]
    public sealed class RM_MeshyModelUrls
    {
        public string glb;
    }

    /// <summary>GET /openapi/v1/image-to-3d/{id}, multi-image-to-3d/{id}</summary>
    [Serializable]
    public sealed class RM_MeshyTaskStatusResponse
    {
        public string status;
        public float progress;
        public RM_MeshyModelUrls model_urls;

        /// <summary>
        /// Returns null when model_urls is missing or its glb is null or empty.
        /// </summary>
        public string GetGlbUrlOrNull()
        {
            return string.IsNullOrEmpty(model_urls?.glb) ? null : model_urls.glb;
        }
    }

    /// <summary>POST /openapi/v1/rigging。input_task_id と model_url はどちらか一方。</summary>
    [Serializable]
    public sealed class RM_MeshyRiggingCreateRequest
    {
        /// <summary>
        /// Both fields default to null and RM_MeshyJson drops nulls, so setting just one sends only
        /// that field.
        /// </summary>
        public string input_task_id;
        public string model_url;
        /// <summary>
        /// height_meters has a default value and is always sent.
        /// </summary>
        public float height_meters = 1.7f;
    }

    [Serializable]
    public sealed class RM_MeshyBasicAnimations
    {
        public string walking_glb_url;
        public string walking_fbx_url;
        public string running_glb_url;
    }

    [Serializable]
    public sealed class RM_MeshyRiggingResult
    {
        public string rigged_character_glb_url;
        public string rigged_character_fbx_url;
        public RM_MeshyBasicAnimations basic_animations;
    }

    /// <summary>GET /openapi/v1/rigging/{id}</summary>
    [Serializable]
    public sealed class RM_MeshyRiggingStatusResponse
    {
        public string id;
        public string status;
        public float progress;
        public RM_MeshyRiggingResult result;

        /// <summary>
        /// Returns id as is, with no fallback.
        /// </summary>
        public string GetAnyId()
        {
            return id;
        }

        public string GetRiggedUrlOrNull()
        {
            return NullIfEmpty(result?.rigged_character_glb_url);
        }

        public string GetRiggedFbxUrlOrNull()
        {
            return NullIfEmpty(result?.rigged_character_fbx_url);
        }

        public string GetWalkingFbxUrlOrNull()
        {
            return NullIfEmpty(result?.basic_animations?.walking_fbx_url);
        }

        /// <summary>基本アニメーションの GLB（歩き、無ければ走り）。</summary>
        public string GetAnyBasicAnimUrl()
        {
            // Falls back to the running GLB only when the walking GLB is null or empty; if both
            // are missing the result is null.
            return NullIfEmpty(result?.basic_animations?.walking_glb_url) ?? NullIfEmpty(result?.basic_animations?.running_glb_url);
        }

        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    /// <summary>POST /openapi/v1/animations</summary>
    [Serializable]
    public sealed class RM_MeshyAnimationCreateRequest
    {
        public string rig_task_id;
        /// <summary>
        /// action_id is an int, so it is always sent, with 0 when not set.
        /// </summary>
        public int action_id;
    }

    [Serializable]
    public sealed class RM_MeshyAnimationResult
    {
        public string animation_glb_url;
    }

    /// <summary>GET /openapi/v1/animations/{id}</summary>
    [Serializable]
    public sealed class RM_MeshyAnimationStatusResponse
    {
        public string id;
        public string status;
        public float progress;
        public RM_MeshyAnimationResult result;

        /// <summary>
        /// Returns id as is, with no fallback.
        /// </summary>
        public string GetAnyId()
        {
            return id;
        }

        public string GetAnimationUrlOrNull()
        {
            return string.IsNullOrEmpty(result?.animation_glb_url) ? null : result.animation_glb_url;
        }
    }

    /// <summary>POST /openapi/v1/image-to-image</summary>
    [Serializable]
    public sealed class RM_MeshyImageToImageCreateRequest
    {
        /// <summary>
        /// ai_model, prompt and reference_image_urls are left out when null, while
        /// generate_multi_view is always sent and is false by default.
        /// </summary>
        public string ai_model;
        public string prompt;
        public string[] reference_image_urls;
        public bool generate_multi_view;
    }

    /// <summary>GET /openapi/v1/image-to-image/{id}</summary>
    [Serializable]
    public sealed class RM_MeshyImageToImageStatusResponse
    {
        public string status;
        public float progress;
        public string[] image_urls;
        public RM_MeshyTaskError task_error;

        /// <summary>
        /// Gives an empty string when task_error or its message is null.
        /// </summary>
        public string GetErrorMessageOrEmpty()
        {
            return task_error?.message ?? string.Empty;
        }
    }

    /// <summary>Meshy API 用の JSON 変換。未設定(null)のフィールドは送らない（rigging の input_task_id / model_url など）。</summary>
    public static class RM_MeshyJson
    {
        /// <summary>
        /// NullValueHandling.Ignore also makes reading skip JSON nulls, so fields keep their
        /// initializer values.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        public static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public static T FromJson<T>(string json)
        {
            // JSON.NET exceptions for malformed input reach the caller.
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }
    }
}
