/*
 * Plain serializable data holder for a failed generation report; field names, underscores
 * included, must match the JSON keys exactly to be filled.
 */
using System;

/// <summary>
/// Mirrors python fail JSON (same shape as success meta + status/error_stage/traceback).
/// </summary>
[Serializable]
public class TarotImageError
{
    public string status;
    public string error_stage;

    /// <summary>
    /// Keys absent from the JSON leave these at zero or false, so those values cannot show whether
    /// a key was missing.
    /// </summary>
    public int seed;
    public int index;
    public string prompt;
    public string negative;
    public string subject;
    public string target_type;

    public string exception_type;
    public string exception_message;
    public string traceback;

    public string python;
    public string torch;
    public bool cuda_available;
    public string device;

    public string ckpt;
    public string lora;
    public string deepneg;
    public bool low_spec;
}
