/*
 * Turns failed API responses into RM_ApiException values that carry a server error code, an HTTP
 * status and a message, and formats that code for display. ExtractErrorCode reads an errorCode
 * field from the JSON body. ToException fills any gaps with UNKNOWN, status 0 or the fallback
 * message. FormatForUser hides the code when it is UNKNOWN or blank.
 */
using System;
using UnityEngine;

public static class RM_ApiError
{
    public const string UnknownCode = "UNKNOWN";

    /// <summary>
    /// An empty body, a body that fails to parse, or a body without a non-blank errorCode all give
    /// an empty string instead of throwing.
    /// </summary>
    public static string ExtractErrorCode(string rawBody)
    {
        if (string.IsNullOrWhiteSpace(rawBody))
        {
            return string.Empty;
        }

        try
        {
            ErrorEnvelope envelope = JsonUtility.FromJson<ErrorEnvelope>(rawBody);
            return envelope != null && !string.IsNullOrWhiteSpace(envelope.errorCode)
                ? envelope.errorCode.Trim()
                : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    public static RM_ApiException ToException(RM_CloudStreamingApiResult result, string fallbackMessage)
    {
        string code = ExtractErrorCode(result != null ? result.rawBody : null);
        string message = result != null && !string.IsNullOrWhiteSpace(result.errorMessage)
            ? result.errorMessage
            : fallbackMessage;
        return new RM_ApiException(
            string.IsNullOrWhiteSpace(code) ? UnknownCode : code,
            result != null ? result.statusCode : 0,
            message);
    }

    public static string FormatForUser(string message, string errorCode)
    {
        if (string.IsNullOrWhiteSpace(errorCode) || errorCode == UnknownCode)
        {
            return message ?? string.Empty;
        }
        return RM_Loc.T("{0}\n\nエラーコード: {1}", message, errorCode);
    }

    [Serializable]
    private sealed class ErrorEnvelope
    {
        public string errorCode = string.Empty;
    }
}

public sealed class RM_ApiException : Exception
{
    public RM_ApiException(string errorCode, long statusCode, string message) : base(message)
    {
        ErrorCode = errorCode;
        StatusCode = statusCode;
    }

    public string ErrorCode { get; }
    public long StatusCode { get; }
}
