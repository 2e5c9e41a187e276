/*
 * Lists ten fixed voice presets, five female and five male, each with an id, label and pitch in
 * hertz. It builds each preset's model zip and preview wav URLs from a base URL that an
 * environment variable can override, and FindIndexByModelUrl maps a stored model URL back to its
 * index in Presets.
 */
using UnityEngine;

public static class RM_VoicePresetCatalog {
    public const string BaseUrl = "https://cdn.voice-presets.example/voice-presets/v1/";
    public const string BaseUrlEnvVar = "ORIGIN_VOICE_PRESET_BASE_URL";
    /// <summary>
    /// A blank variable falls back to BaseUrl; otherwise it is trimmed, all trailing slashes are
    /// removed and one is appended, so "x/y//" becomes "x/y/".
    /// </summary>
    public static string ResolvedBaseUrl { get { string fromEnv=System.Environment.GetEnvironmentVariable(BaseUrlEnvVar); return string.IsNullOrWhiteSpace(fromEnv)?BaseUrl:fromEnv.Trim().TrimEnd('/')+"/"; } }

    public readonly struct Preset {
        public readonly string id, label;
        public readonly int pitchHz;
        public readonly bool isFemale;
        public Preset(string id,bool isFemale,string label,int pitchHz){this.id=id;this.isFemale=isFemale;this.label=label;this.pitchHz=pitchHz;}
        public string ModelUrl => ResolvedBaseUrl+"rvc_preset_"+id+".zip";
        public string PreviewUrl => ResolvedBaseUrl+"preview_"+id+".wav";
    }

    public static readonly Preset[] Presets={
        new Preset("f1",true,"女性1 低め・落ち着き",194),
        new Preset("f2",true,"女性2 やや低め・大人っぽい",249),
        new Preset("f3",true,"女性3 中くらい・やわらか",265),
        new Preset("f4",true,"女性4 高め・明るい",362),
        new Preset("f5",true,"女性5 高音・かわいい",454),
        new Preset("m1",false,"男性1 低音・渋い",101),
        new Preset("m2",false,"男性2 低め・落ち着き",125),
        new Preset("m3",false,"男性3 自然・爽やか",159),
        new Preset("m4",false,"男性4 やや高め・明るい",176),
        new Preset("m5",false,"男性5 高め・中性的",186)
    };

    public static int FindIndexByModelUrl(string url){
        if(string.IsNullOrWhiteSpace(url)) return -1;
        // ModelUrl is resolved on every call, so a URL saved under another base URL yields -1; the
        // input is trimmed and case is ignored.
        for(int i=0;i<Presets.Length;i++) if(string.Equals(Presets[i].ModelUrl,url.Trim(),System.StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }
}
