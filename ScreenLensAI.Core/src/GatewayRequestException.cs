namespace ScreenLensAI.Core;

/// <summary>
/// Represents an error raised by gateway request handling.
/// </summary>
public sealed class GatewayRequestException : Exception
{
    /// <summary>
    /// Initializes a new gateway request exception.
    /// </summary>
    public GatewayRequestException(
        string code,
        string safeMessage,
        bool retryable,
        bool canDirectFallback,
        string requestId = "",
        string userAction = "",
        Exception? inner = null)
        : base(safeMessage, inner)
    {
        // RequestId and UserAction are empty strings when omitted. The Technical factory always
        // leaves them empty and always marks the error as retryable with direct fallback allowed.
        Code = code;
        // Holds the same text passed to the base Message, so either one shows the same sanitized
        // wording.
        SafeMessage = safeMessage;
        Retryable = retryable;
        CanDirectFallback = canDirectFallback;
        RequestId = requestId;
        UserAction = userAction;
    }

    /// <summary>
    /// Gets the machine-readable error code.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// Gets the sanitized error message safe to show.
    /// </summary>
    public string SafeMessage { get; }

    /// <summary>
    /// Gets a value indicating whether the caller may retry the failed request.
    /// </summary>
    public bool Retryable { get; }

    /// <summary>
    /// Gets a value indicating whether direct fallback is allowed.
    /// </summary>
    public bool CanDirectFallback { get; }

    /// <summary>
    /// Gets the request correlation identifier.
    /// </summary>
    public string RequestId { get; }

    /// <summary>
    /// Gets the recommended user action.
    /// </summary>
    public string UserAction { get; }

    /// <summary>
    /// Creates an exception for structured technical failures.
    /// </summary>
    public static GatewayRequestException Technical(string code, string safeMessage, Exception? inner = null)
        => new(
            code: code,
            safeMessage: safeMessage,
            retryable: true,
            canDirectFallback: true,
            inner: inner);
}
