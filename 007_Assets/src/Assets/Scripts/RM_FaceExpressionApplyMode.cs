/// <summary>表情の見せ方。顔パッチ（頭に貼る板）か、体のテクスチャの顔の部分へ焼き込むか。</summary>
public enum RM_FaceExpressionApplyMode
{
    /// <summary>
    /// FacePatch has value 0, so an unset field defaults to patch mode.
    /// </summary>
    FacePatch,
    ProjectToTexture,
}
