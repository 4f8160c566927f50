// Sustituto del backend de Welrorix (no es el backend real): cuentas, token, membresía, versión y perfil.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using Welrorix.Services;

namespace Welrorix.Backend;

internal sealed record LoginRequest(string UserNameOrEmail, string Password, bool RememberMe);
internal sealed record LoginResponse(string Token, string UserId, string? ProfileId, bool ProfileCompleted);
internal sealed record RegisterRequest(string UserName, string Email, string Password, string Role, string? InvitadoPor);

internal static class AuthRoutes
{
    public static void Map(RouteGroupBuilder root, RouteGroupBuilder api)
    {
        root.MapPost("api/auth/register", (RegisterRequest r, HttpRequest http, BackendStore s) =>
        {
            if (string.IsNullOrWhiteSpace(r.UserName) || string.IsNullOrWhiteSpace(r.Email) || string.IsNullOrWhiteSpace(r.Password))
                return Errors.Bad("Completa el usuario, el correo y la contraseña.");
            if (r.Role is not ("Entrenador" or "Nadador")) return Errors.Bad("El tipo de cuenta debe ser Entrenador o Nadador.");
            if (s.Users.Any(u => BackendStore.Same(u.UserName, r.UserName))) return Errors.Bad("El nombre de usuario ya está en uso.");
            if (s.Users.Any(u => BackendStore.Same(u.Email, r.Email))) return Errors.Bad("El correo electrónico ya está registrado.");
            var salt = RandomNumberGenerator.GetBytes(16);
            var user = new User
            {
                UserName = r.UserName.Trim(), Email = r.Email.Trim(), Role = r.Role, Salt = salt,
                PasswordHash = BackendStore.Hash(r.Password, salt),
                InvitadoPor = string.IsNullOrWhiteSpace(r.InvitadoPor) ? null : r.InvitadoPor.Trim()
            };
            s.Users.Add(user);
            var folderId = s.NextId();
            s.Folders[folderId] = new ApiFolder(folderId, "Principal", user.Id, true);
            // En lugar de enviar un correo, el enlace de confirmación se escribe en la consola.
            Console.WriteLine($"Confirmación de {user.Email}: {http.Scheme}://{http.Host}{http.PathBase}/api/auth/confirm?user={user.Id}");
            return Results.Ok();
        });

        root.MapGet("api/auth/confirm", (string user, BackendStore s, IConfiguration config) =>
        {
            if (s.UserById(user) is not { } u) return Errors.NotFound("No existe el usuario.");
            u.Confirmed = true;
            return Results.Redirect($"{config["App:Url"]}email-confirmado");
        });

        root.MapPost("api/auth/login", (LoginRequest r, BackendStore s) =>
        {
            var u = s.Users.FirstOrDefault(x => BackendStore.Same(x.UserName, r.UserNameOrEmail) || BackendStore.Same(x.Email, r.UserNameOrEmail));
            if (u is null || !CryptographicOperations.FixedTimeEquals(u.PasswordHash, BackendStore.Hash(r.Password ?? "", u.Salt)))
                return Errors.Bad("Usuario o contraseña incorrectos.");
            var done = u.Profile is not null;
            return Results.Ok(new LoginResponse(IssueToken(s, u, r.RememberMe), u.Id, done ? u.Id : null, done));
        });

        root.MapGet("api/health", () => new ApiHealth("ok", "ok"));
        root.MapGet("api/countries", (BackendStore s) => s.Countries.ToList());
        root.MapGet("api/app/version", (IConfiguration c) => new
        {
            latestVersion = c["App:LatestVersion"] ?? "1.0.0",
            releaseNotes = c["App:ReleaseNotes"] ?? "",
            downloadUrl = c["App:DownloadUrl"] ?? "",
            publishedAt = DateTimeOffset.TryParse(c["App:PublishedAt"], out var at) ? at : (DateTimeOffset?)null
        });

        // Membresía: sustituto de cobros, siempre sin pagar (solo una prueba en proceso la activa).
        api.MapGet("memberships/status", (Caller c) => new ApiMembershipStatus(c.User.Paid, c.User.Role, null,
            c.User.Paid ? null : "No tienes una membresía activa."));
        api.MapPost("memberships/trial/renew", () => Errors.Text(402, "La renovación no está disponible."));

        api.MapGet("profiles/me", (Caller c) =>
            c.User.Profile is { } p ? Results.Ok(p) : Errors.NotFound("Aún no has completado tu perfil."));

        api.MapPut("profiles/me", (ApiProfile p, Caller c) =>
        {
            var s = c.Store;
            var saved = p with { Id = c.Id, UserId = c.Id };
            c.User.Profile = saved;
            // Un nadador invitado por un entrenador pide enlace con los deportistas de ese entrenador con su DNI.
            var coach = s.Users.FirstOrDefault(u => u.Role == "Entrenador" && BackendStore.Same(u.Email, c.User.InvitadoPor));
            if (c.User.Role == "Nadador" && coach is not null && !string.IsNullOrWhiteSpace(saved.Dni))
            {
                var matches = s.Athletes.Values.Where(a => a.Visible && BackendStore.Same(a.Dni, saved.Dni)
                    && s.Teams.TryGetValue(a.EquipoId, out var t) && t.Visible && t.UsuarioId == coach.Id).ToList();
                foreach (var a in matches.Where(a => !s.Links.Values.Any(l => l.DeportistaId == a.Id && l.UsuarioId == c.Id)))
                {
                    var id = s.NextId();
                    s.Links[id] = new Link(id, a.EquipoId, a.Id, c.Id, "PENDIENTE");
                }
            }
            return Results.Ok(saved);
        });
    }

    /// <summary>JWT con los claims bajo sus URIs completas (sin mapa de salida).</summary>
    private static string IssueToken(BackendStore s, User u, bool remember)
    {
        var handler = new JwtSecurityTokenHandler { OutboundClaimTypeMap = new Dictionary<string, string>() };
        var token = handler.CreateJwtSecurityToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, u.Id), new Claim(ClaimTypes.Name, u.UserName),
                new Claim(ClaimTypes.Email, u.Email), new Claim(ClaimTypes.Role, u.Role)]),
            Expires = DateTime.UtcNow.AddDays(remember ? 30 : 1),
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(s.TokenKey), SecurityAlgorithms.HmacSha256)
        });
        return handler.WriteToken(token);
    }

    /// <summary>Usuario que nombra el token "Bearer", o null si no es válido o no se conoce.</summary>
    public static User? ReadToken(BackendStore s, string header)
    {
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var principal = new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(header[7..].Trim(),
                new TokenValidationParameters { ValidateIssuer = false, ValidateAudience = false, IssuerSigningKey = new SymmetricSecurityKey(s.TokenKey) },
                out _);
            return s.UserById(principal.FindFirst(ClaimTypes.NameIdentifier)?.Value);
        }
        catch (Exception) { return null; }
    }
}
