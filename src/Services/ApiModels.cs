/*
 * Four immutable positional records that only carry data, with value-based equality and no
 * behavior; none of them refers to another by type.
 */
namespace Welrorix.Services;

/// <summary>
/// Record equality compares the four list properties by reference, so two instances with equal list
/// contents but different list objects are not equal.
/// </summary>
public sealed record ApiSeriesDetail(
	int Id,
	int Cantidad,
	double Paso,
	double TiempoSegundos,
	double TiempoExtraSegundos,
	string LoQueEscribio,
	string Intensidad,
	string IntensidadAbreviatura,
	string Tipo,
	string TipoAbreviatura,
	string Trabajo,
	IReadOnlyList<string> Estilos,
	IReadOnlyList<string> Equipamientos,
	IReadOnlyList<string> Grupos,
	IReadOnlyList<string> Notas
);

public sealed record ApiCourse(
	int Id,
	string Nombre,
	string UsuarioId,
	bool Custom,
	bool Visible
);

public sealed record ApiProfile(
	string Id,
	string Nombre,
	string Apellidos,
	string Dni,
	DateOnly Nacimiento,
	string Celular,
	int PaisId,
	string UserId,
	string Sexo,
	string Direccion,
	string Ciudad
);

public sealed record ApiCountry(
	int Id,
	string Nombre,
	string Siglas
);
