using System;

/// <summary>
/// Corresponds to the JSON output by (updated) tarot_sd15_lora.py.
/// Nullable fields use string so that "" / null works in JsonUtility.
/// </summary>
[Serializable]
public class TarotImageMetadata
{
    public string image_path;
    public string variant; // base / lp / hq / s-NN etc
    public int seed;
    public int index;
    public string prompt;
    public string negative;

    // subject info
    public string subject;      // light_of_zion_male etc
    public string target_type;  // deity/human/animal_* etc

    // Tarot parameters
    public string frame;
    public string palette;
    public string title;
    public string numeral;

    // --subject_mode and parts
    public string subject_mode;  // direct / lz_male / lz_female / other
    public string[] adjectives;
    public string noun;
    public string[] tails;

    // image & generation params
    public int size_w;
    public int size_h;
    public int steps;
    public float cfg;
    public float upscale;
    public float denoise;

    // Model info
    public string ckpt;
    public string lora;
    public float lora_scale;
    public string deepneg;
    public bool low_spec;
    public string device;
}
