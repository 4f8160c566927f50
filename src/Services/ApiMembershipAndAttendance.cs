/*
 * Immutable positional records that carry membership, enrollment and attendance data, with no
 * logic of their own; equality compares every field and `with` expressions make modified copies.
 */
namespace Welrorix.Services
{
    public sealed record ApiEnrollment(int Id, DateOnly FechaInicio, DateOnly FechaFin, string UsuarioId, bool Renovada, int PagoId, int MembresiaId);
    public sealed record ApiMembership(int Id, string Nombre, decimal Costo, int Meses, int Dias, string RolNombre, bool Activo, decimal Costo6, decimal Costo12);

    public sealed record ApiAttendance(int Id, int DeportistaGrupoId, int SesionId, bool Asistio);
    /// <summary>
    /// Holds the same fields as ApiAttendance except Id, so a request carries no identifier of its
    /// own.
    /// </summary>
    public sealed record ApiAttendanceRequest(int DeportistaGrupoId, int SesionId, bool Asistio);
    public sealed record ApiSwimmerAttendance(int Id, DateTime Fecha, int SesionId, int EquipoId, string Equipo, bool Asistio);
}
