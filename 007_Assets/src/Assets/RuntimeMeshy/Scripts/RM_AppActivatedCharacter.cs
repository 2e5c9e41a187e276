/// <summary>
/// キャラクターがアプリで使える状態になったことを知らせるテレメトリイベントの名前と値。
/// </summary>
public static class RM_AppActivatedCharacter
{
    /// <summary>
    /// As const fields, these strings are compiled into each caller, so changing one needs those
    /// callers rebuilt.
    /// </summary>
    public const string EventName = "app.character.activated";
    public const string Pending = "pending";
    public const string OutcomeCreated = "created";
}
