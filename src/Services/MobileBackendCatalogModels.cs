/*
 * Immutable positional records carrying backend data: API and database health, catalog, lookup and
 * work items, and teams; record equality compares every field.
 */
namespace Welrorix.Services;

public sealed record ApiHealth(string Api, string Database);
/// <summary>
/// Detalle defaults to null, so callers may omit it.
/// </summary>
public sealed record ApiCatalogItem(int Id, string Nombre, string Abreviatura, bool Custom, string? Detalle = null);
public sealed record ApiLookupItem(int Id, string Nombre, string Abreviatura);
public sealed record ApiWorkItem(int Id, string Detalle);
public sealed record ApiWorkCatalogItem(int Id, string Detalle, string? UsuarioId, bool Custom, bool Visible);
public sealed record ApiTeam(int Id, string Nombre, string? UsuarioId, bool Visible);
