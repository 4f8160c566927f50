// Sustituto del backend de Welrorix (no es el backend real): API mínima que guarda todo en memoria.
using Welrorix.Backend;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton(_ => new BackendStore());
builder.Services.AddScoped<Caller>();
var app = builder.Build();

// Cada petición usa el almacén bajo su cerrojo; las respuestas se materializan antes de soltarlo.
var root = app.MapGroup("").AddEndpointFilter(async (ctx, next) =>
{
    var store = ctx.HttpContext.RequestServices.GetRequiredService<BackendStore>();
    await store.Gate.WaitAsync();
    try { return await next(ctx); }
    finally { store.Gate.Release(); }
});

// Rutas con token: sin un token conocido, 401.
var api = root.MapGroup("api").AddEndpointFilter(async (ctx, next) =>
{
    var caller = ctx.HttpContext.RequestServices.GetRequiredService<Caller>();
    var user = AuthRoutes.ReadToken(caller.Store, ctx.HttpContext.Request.Headers.Authorization.ToString());
    if (user is null) return Errors.Text(401, "Sesión no válida o vencida. Inicia sesión de nuevo.");
    caller.User = user;
    return await next(ctx);
});

AuthRoutes.Map(root, api);
CatalogRoutes.Map(api);
TeamRoutes.Map(api);
SessionRoutes.Map(api);
ReportRoutes.Map(root, api);

app.Run();
