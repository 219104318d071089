/*
 * Immutable record of an access and refresh token pair, the account email and optional expiry
 * times.
 */
namespace ScreenLensAI.Core;

public sealed record AuthTokenSet(
    string AccessToken,
    string RefreshToken,
    string Email,
    DateTimeOffset? AccessExpiresAt = null,
    DateTimeOffset? RefreshExpiresAt = null);
