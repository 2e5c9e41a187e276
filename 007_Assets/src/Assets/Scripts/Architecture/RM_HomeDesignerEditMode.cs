/// <summary>ホームデザイナーの編集モード（間取り、または家具の配置）。</summary>
public enum RM_HomeDesignerEditMode
{
    /// <summary>
    /// FloorMap is the first member (value 0), so it is the default for an unset field.
    /// </summary>
    FloorMap,
    Interior,
}
