/*
 * Positional records holding login credentials, the login reply (token, user and profile ids,
 * profile-completed flag) and registration data.
 */
namespace Welrorix.Services;

public sealed record LoginRequest(string UserNameOrEmail, string Password, bool RememberMe);

public sealed record LoginResponse(string Token, string UserId, string? ProfileId, bool ProfileCompleted);

public sealed record RegisterRequest(string UserName, string Email, string Password, string Role, string? InvitadoPor);
