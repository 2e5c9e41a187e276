/// <summary>リギング結果の FBX を Editor で取り込む場所（Assets 配下のフォルダ）。</summary>
public static class RM_RiggingJobs
{
    public const string FbxImportSubFolder = "MeshyRigged";
}
