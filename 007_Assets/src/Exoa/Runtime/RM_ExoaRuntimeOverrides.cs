namespace TelreNix.Platform
{
    /// <summary>
    /// Exoa Home Designer の既定の動きを、アプリ側から実行時に差し替えるための設定。
    /// </summary>
    public static class RM_ExoaRuntimeOverrides
    {
        /// <summary>true のあいだ、「新規プロジェクト」で間取り選択ポップアップを出さない。</summary>
        public static bool SuppressNewProjectPopup { get; set; }
    }
}
