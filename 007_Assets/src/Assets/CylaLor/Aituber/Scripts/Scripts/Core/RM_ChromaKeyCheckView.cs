/*
 * Plays a looping video on a RawImage through a chroma-key material so that keying values can be
 * previewed live. Attach finds or adds this component on the image's object, then builds a render
 * texture, a material from a hidden shader and a VideoPlayer that draws into that texture; the
 * image shows the texture through the material. Play and the value setters push values into that
 * material through RM_ChromaKeySettings.ApplyToMaterial, so changes appear without restarting the
 * video. OnDestroy unhooks the error handler and frees the texture and material created here.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public sealed class RM_ChromaKeyCheckView : MonoBehaviour
{
    private const int TextureWidth = 960;
    private const int TextureHeight = 540;

    private RawImage _image;
    private VideoPlayer _player;
    private RenderTexture _texture;
    private Material _material;
    /// <summary>
    /// Remembered so that ApplyValues can send the last chosen on/off state along with new values;
    /// it starts switched on.
    /// </summary>
    private bool _useChromaKey = true;
    /// <summary>
    /// Empty while nothing is playing; it is read only by the error log and CurrentUrl.
    /// </summary>
    private string _currentUrl = string.Empty;

    /// <summary>
    /// 確認用RawImageにシェーダー、動画、再生用の出力先を付ける。
    /// </summary>
    public static RM_ChromaKeyCheckView Attach(RawImage image)
    {
        if (image == null)
        {
            return null;
        }

        // Reusing an existing component means repeated Attach calls on the same image do not stack
        // several views.
        var view = image.gameObject.GetComponent<RM_ChromaKeyCheckView>();
        if (view == null)
        {
            view = image.gameObject.AddComponent<RM_ChromaKeyCheckView>();
        }

        view._image = image;
        // If the shader is not found, EnsureResources returns early and leaves the material and
        // player null, so a later Play does nothing.
        view.EnsureResources();
        return view;
    }

    /// <summary>
    /// 指定した動画を、指定したクロマ値で再生する。
    /// </summary>
    public void Play(string videoLocation, RM_ChromaKeySettings.Values values, bool useChromaKey)
    {
        EnsureResources();
        // Both can still be null when the shader lookup failed, because EnsureResources returns
        // before the player is created.
        if (_player == null || _material == null)
        {
            return;
        }

        _useChromaKey = useChromaKey;
        // Values are applied before the URL check, so the material updates even when the video
        // location turns out to be empty.
        ApplyValues(values);

        string url = RM_AituberStreamingUi.PathToVideoPlayerUrl(videoLocation);
        if (string.IsNullOrWhiteSpace(url))
        {
            Debug.LogWarning("[ChromaKeyCheck] 再生できる動画の場所が空でした。");
            return;
        }

        _currentUrl = url;
        // The player is stopped and any clip cleared before it is switched to the URL source and
        // restarted in a loop.
        _player.Stop();
        _player.clip = null;
        _player.source = VideoSource.Url;
        _player.url = url;
        _player.isLooping = true;
        _player.Play();
    }

    /// <summary>
    /// マテリアルの値だけを更新する。再生し直さずに反映する。
    /// </summary>
    public void ApplyValues(RM_ChromaKeySettings.Values values)
    {
        if (_material == null)
        {
            return;
        }

        RM_ChromaKeySettings.ApplyToMaterial(_material, values, _useChromaKey);
    }

    /// <summary>
    /// グリーンバック確認の有効状態を、動画文脈を保ったまま切り替える。
    /// </summary>
    public void SetUseChromaKey(bool useChromaKey, RM_ChromaKeySettings.Values values)
    {
        _useChromaKey = useChromaKey;
        ApplyValues(values);
    }

    /// <summary>
    /// 確認映像を止める。
    /// </summary>
    public void Stop()
    {
        if (_player != null && _player.isPlaying)
        {
            _player.Stop();
        }

        // Cleared even when the player was not playing.
        _currentUrl = string.Empty;
    }

    public bool IsPlaying { get { return _player != null && _player.isPlaying; } }
    public string CurrentUrl { get { return _currentUrl; } }

    /// <summary>
    /// Each resource is made only when missing, so repeat calls are cheap. The texture must exist
    /// before the player, which targets it. Without a RawImage or shader it returns before touching
    /// the image.
    /// </summary>
    private void EnsureResources()
    {
        if (_image == null)
        {
            _image = GetComponent<RawImage>();
            if (_image == null)
            {
                return;
            }
        }

        if (_texture == null)
        {
            // 960x540 colour target with no depth buffer.
            _texture = new RenderTexture(TextureWidth, TextureHeight, 0, RenderTextureFormat.ARGB32)
            {
                name = "ChromaKeyCheckRT",
                antiAliasing = 1
            };
            _texture.Create();
        }

        if (_material == null)
        {
            Shader shader = Shader.Find("Hidden/AITuber/ChromaKeyFromCorner");
            if (shader == null)
            {
                Debug.LogWarning("[ChromaKeyCheck] クロマキーシェーダーが見つかりません: Hidden/AITuber/ChromaKeyFromCorner");
                return;
            }

            _material = new Material(shader)
            {
                name = "ChromaKeyCheckMaterial"
            };
        }

        if (_player == null)
        {
            _player = gameObject.GetComponent<VideoPlayer>();
            if (_player == null)
            {
                _player = gameObject.AddComponent<VideoPlayer>();
            }
            _player.playOnAwake = false;
            _player.renderMode = VideoRenderMode.RenderTexture;
            _player.targetTexture = _texture;
            _player.audioOutputMode = VideoAudioOutputMode.None;
            _player.waitForFirstFrame = true;
            // Removing first keeps a single subscription when an existing VideoPlayer already had
            // this handler attached.
            _player.errorReceived -= HandleErrorReceived;
            _player.errorReceived += HandleErrorReceived;
        }

        // Reassigned on every call so the image keeps showing this texture through this material.
        _image.texture = _texture;
        _image.material = _material;
        _image.color = Color.white;
    }

    private void HandleErrorReceived(VideoPlayer player, string message)
    {
        Debug.LogWarning("[ChromaKeyCheck] 動画再生でエラーが発生しました: " + message + " url=" + _currentUrl);
    }

    private void OnDestroy()
    {
        if (_player != null)
        {
            _player.errorReceived -= HandleErrorReceived;
            _player.Stop();
        }

        if (_image != null)
        {
            _image.texture = null;
            _image.material = null;
        }

        if (_texture != null)
        {
            // Release frees the GPU copy, and Destroy removes the texture object that was made
            // with new in EnsureResources.
            _texture.Release();
            Destroy(_texture);
            _texture = null;
        }

        if (_material != null)
        {
            Destroy(_material);
            _material = null;
        }
    }
}
