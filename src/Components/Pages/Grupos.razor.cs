/*
 * A Blazor page for a chosen team: it lists the team's groups, creates, renames and deletes them,
 * assigns the team's athletes to a group, and manages an optional Pechistas subgroup inside the
 * selected group. On start it reads a profile id from SecureStorage, loads that profile's teams,
 * and accepts the route's team id only when it matches a loaded team. Group and membership changes
 * call the API and then run LoadData, which refetches groups, athletes and memberships and then
 * re-runs SelectGroup to rebuild the selected group's athletes. Subgroup changes only re-run
 * LoadPechista. BuildRenderTree draws straight from these fields, and failures land in the single
 * error string shown above the layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Welrorix.Services;
using Microsoft.Maui.Storage;

namespace Welrorix.Components.Pages;

/// <summary>
/// The second route binds the team id into SelectedTeamId, which is read only in
/// OnInitializedAsync; after that, team changes go through the select and ApplySelectedTeam.
/// </summary>
[Route("/grupos")]
[Route("/grupos/{SelectedTeamId:int}")]
public class Grupos : ComponentBase
{
	[Parameter] public int SelectedTeamId { get; set; }
	[Inject] private NavigationManager Navigation { get; set; } = null!;
	[Inject] private WelrorixApiClient Api { get; set; } = null!;

	private readonly List<ApiTeam> teams = [];
	private readonly List<ApiGroup> groups = [];
	private readonly List<ApiAthlete> allAthletes = [];
	/// <summary>
	/// Holds every athlete-group relation of the current team. It is used both to derive
	/// groupAthletes and to find the relation id that RemoveFromGroup must delete.
	/// </summary>
	private readonly List<ApiAthleteGroup> groupMemberships = [];
	/// <summary>
	/// Not readonly because SelectGroup replaces it with a fresh filtered list instead of refilling
	/// it.
	/// </summary>
	private List<ApiAthlete> groupAthletes = [];
	private readonly List<ApiPechistaAthlete> pechistaAthletes = [];
	private string profileId = string.Empty;
	/// <summary>
	/// Zero acts as "none" for all three: no team selected, a new group when saving, and the
	/// placeholder option in the add-athlete select.
	/// </summary>
	private int teamId, editId, selectedAthleteId;
	/// <summary>
	/// String twin of teamId for the team select. "0" matches the placeholder option, and
	/// ApplySelectedTeam parses it back into teamId.
	/// </summary>
	private string selectedTeamValue = "0";
	private string editName = "";
	private bool editing;
	/// <summary>
	/// After a reload this object can belong to the previous group list, so LoadData looks its Id
	/// up in the new list and selects that instance.
	/// </summary>
	private ApiGroup? selectedGroup;
	private ApiPechista? selectedPechista;
	private string? error;

	/// <summary>
	/// Sequence numbers are constants tied to each call site and repeat inside loops, which is what
	/// the Blazor diff expects; computing them at runtime or shuffling them would degrade diffing
	/// of the rows.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "adminator-welcome");
		builder.AddMarkupContent(2, "<div><h1 class=\"adminator-page-title\">Grupos</h1><p class=\"adminator-welcome-text\">Organiza los deportistas de cada equipo.</p></div>");
		builder.OpenElement(3, "button");
		builder.AddAttribute(4, "class", "adminator-primary-button");
		builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewGroup));
		builder.AddContent(6, "+ Nuevo grupo");
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(7, "div");
		builder.AddAttribute(8, "class", "catalog-create-form");
		builder.OpenElement(9, "label");
		builder.AddContent(10, "Equipo");
		builder.OpenElement(11, "select");
		builder.AddAttribute(12, "value", BindConverter.FormatValue(selectedTeamValue));
		// The binder first stores the raw option value, then ApplySelectedTeam parses it and
		// reloads. SetUpdatesAttributeName tells the renderer that this event already updates the
		// value attribute.
		builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) => { selectedTeamValue = value; await ApplySelectedTeam(); }, selectedTeamValue));
		builder.SetUpdatesAttributeName("value");
		builder.OpenElement(14, "option");
		builder.AddAttribute(15, "value", "0");
		builder.AddContent(16, "Seleccione un equipo");
		builder.CloseElement();
		foreach (var team in teams)
		{
			builder.OpenElement(17, "option");
			builder.AddAttribute(18, "value", team.Id);
			builder.AddContent(19, team.Nombre);
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		if (!string.IsNullOrWhiteSpace(error))
		{
			builder.OpenElement(20, "div");
			builder.AddAttribute(21, "class", "alert alert-danger");
			builder.AddAttribute(22, "role", "alert");
			builder.AddContent(23, error);
			builder.CloseElement();
		}

		builder.OpenElement(24, "div");
		builder.AddAttribute(25, "class", "group-layout");

		builder.OpenElement(26, "section");
		builder.AddAttribute(27, "class", "adminator-card");
		builder.OpenElement(28, "div");
		builder.AddAttribute(29, "class", "adminator-card-heading");
		builder.AddContent(30, "Grupos del equipo");
		builder.OpenElement(31, "span");
		builder.AddAttribute(32, "class", "catalog-count");
		builder.AddContent(33, groups.Count);
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(34, "div");
		builder.AddAttribute(35, "class", "adminator-table-wrap group-table-wrap");
		builder.OpenElement(36, "table");
		builder.AddAttribute(37, "class", "adminator-table group-table");
		builder.AddMarkupContent(38, "<thead><tr><th></th><th></th></tr></thead>");
		builder.OpenElement(39, "tbody");
		// Each foreach iteration has its own group variable, so the three lambdas below act on the
		// row they are drawn in.
		foreach (var group in groups)
		{
			builder.OpenElement(40, "tr");
			builder.OpenElement(41, "td");
			builder.OpenElement(42, "strong");
			builder.AddContent(43, group.Nombre);
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(44, "td");
			builder.OpenElement(45, "details");
			builder.AddAttribute(46, "class", "athlete-actions-menu");
			// Giving every row's details element the same name groups them, so browsers that
			// support this keep only one actions menu open at a time.
			builder.AddAttribute(47, "name", "row-actions");
			builder.AddMarkupContent(48, "<summary class=\"catalog-more\">Quiero</summary>");
			builder.OpenElement(49, "div");
			builder.AddAttribute(50, "class", "athlete-actions-menu-panel");
			builder.OpenElement(51, "button");
			builder.AddAttribute(52, "type", "button");
			builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectGroup(group)));
			builder.AddContent(54, "Ver deportistas");
			builder.CloseElement();
			builder.OpenElement(55, "button");
			builder.AddAttribute(56, "type", "button");
			builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditGroup(group)));
			builder.AddContent(58, "Editar");
			builder.CloseElement();
			builder.OpenElement(59, "button");
			builder.AddAttribute(60, "type", "button");
			builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteGroup(group)));
			builder.AddContent(62, "Borrar");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(63, "section");
		builder.AddAttribute(64, "class", "adminator-card");
		builder.AddMarkupContent(65, "<div class=\"adminator-card-heading\">Deportistas del grupo</div>");
		builder.OpenElement(66, "div");
		builder.AddAttribute(67, "class", "adminator-card-heading");
		// Without a selected group the right card shows only a prompt, so no membership or
		// subgroup controls exist yet.
		if (selectedGroup is null)
		{
			builder.AddMarkupContent(68, "<p>Selecciona un grupo para ver sus deportistas.</p>");
		}
		else
		{
			builder.OpenElement(69, "p");
			builder.OpenElement(70, "strong");
			builder.AddContent(71, selectedGroup.Nombre);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(72, "div");
			builder.AddAttribute(73, "class", "group-athletes");
			foreach (var member in groupAthletes)
			{
				builder.OpenElement(74, "div");
				builder.AddAttribute(75, "class", "group-athlete-row");
				builder.AddContent(76, member.Apellido);
				builder.AddContent(77, " ");
				builder.AddContent(78, member.Nombre);
				builder.OpenElement(79, "button");
				builder.AddAttribute(80, "class", "catalog-more");
				builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFromGroup(member)));
				builder.AddContent(82, "Quitar");
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();

			builder.OpenElement(83, "div");
			builder.AddAttribute(84, "class", "catalog-create-form");
			builder.OpenElement(85, "label");
			builder.AddContent(86, "Agregar deportista");
			builder.OpenElement(87, "select");
			builder.AddAttribute(88, "value", BindConverter.FormatValue(selectedAthleteId));
			// The placeholder option binds to 0, which AddToGroup treats as nothing chosen.
			builder.AddAttribute(89, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => { selectedAthleteId = value; }, selectedAthleteId));
			builder.SetUpdatesAttributeName("value");
			builder.OpenElement(90, "option");
			builder.AddAttribute(91, "value", "0");
			builder.AddContent(92, "Seleccione");
			builder.CloseElement();
			// Offers athletes with no membership in the selected group; membership in other groups
			// does not exclude them. Example: athletes 1, 2, 3 and one relation (group 5, athlete
			// 2) give options 1 and 3 when group 5 is selected.
			foreach (var candidate in allAthletes.Where(x => !groupMemberships.Any(m => m.GrupoId == selectedGroup.Id && m.DeportistaId == x.Id)))
			{
				builder.OpenElement(93, "option");
				builder.AddAttribute(94, "value", candidate.Id);
				builder.AddContent(95, candidate.Apellido);
				builder.AddContent(96, " ");
				builder.AddContent(97, candidate.Nombre);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(98, "button");
			builder.AddAttribute(99, "class", "adminator-primary-button");
			builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddToGroup));
			builder.AddContent(101, "Agregar al grupo");
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(102, "div");
			builder.AddAttribute(103, "class", "group-subgroup");
			builder.OpenElement(104, "div");
			builder.AddAttribute(105, "class", "group-subgroup-heading");
			builder.AddMarkupContent(106, "<div><strong>Subgrupo Pechistas</strong><small>Selecciona los nadadores que harán una carga diferenciada.</small></div>");
			// The delete button appears only when the subgroup exists, and the create button below
			// only when it does not.
			if (selectedPechista is not null)
			{
				builder.OpenElement(107, "button");
				builder.AddAttribute(108, "class", "catalog-more");
				builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeletePechista));
				builder.AddContent(110, "Eliminar subgrupo");
				builder.CloseElement();
			}
			builder.CloseElement();
			if (selectedPechista is null)
			{
				builder.OpenElement(111, "button");
				builder.AddAttribute(112, "class", "adminator-secondary-button");
				builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreatePechista));
				builder.AddContent(114, "Crear subgrupo Pechistas");
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(115, "div");
				builder.AddAttribute(116, "class", "group-athletes");
				// Group athletes not yet in the subgroup get an Agregar row; the loop below lists
				// current members with Quitar. Example: group athletes 1, 2, 3 and relations for 2
				// and 9 give Agregar rows for 1 and 3 and a Quitar row for 2.
				foreach (var athlete in groupAthletes.Where(x => pechistaAthletes.All(p => p.DeportistaId != x.Id)))
				{
					builder.OpenElement(117, "div");
					builder.AddAttribute(118, "class", "group-athlete-row");
					builder.OpenElement(119, "span");
					builder.AddContent(120, athlete.Apellido);
					builder.AddContent(121, " ");
					builder.AddContent(122, athlete.Nombre);
					builder.CloseElement();
					builder.OpenElement(123, "button");
					builder.AddAttribute(124, "class", "catalog-more");
					builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddPechistaAthlete(athlete)));
					builder.AddContent(126, "Agregar");
					builder.CloseElement();
					builder.CloseElement();
				}
				foreach (var relation in pechistaAthletes)
				{
					var athlete = groupAthletes.FirstOrDefault(x => x.Id == relation.DeportistaId);
					// A relation whose athlete is not in groupAthletes, such as 9 in the example
					// above, is skipped and not drawn.
					if (athlete is null) continue;
					builder.OpenElement(127, "div");
					builder.AddAttribute(128, "class", "group-athlete-row pechista-athlete-row");
					builder.OpenElement(129, "span");
					builder.AddContent(130, athlete.Apellido);
					builder.AddContent(131, " ");
					builder.AddContent(132, athlete.Nombre);
					builder.CloseElement();
					builder.OpenElement(133, "button");
					builder.AddAttribute(134, "class", "catalog-more");
					builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemovePechistaAthlete(athlete)));
					builder.AddContent(136, "Quitar");
					builder.CloseElement();
					builder.CloseElement();
				}
				builder.CloseElement();
			}
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		if (editing)
		{
			builder.OpenElement(137, "section");
			builder.AddAttribute(138, "class", "adminator-card athlete-editor");
			builder.OpenElement(139, "div");
			builder.AddAttribute(140, "class", "adminator-card-heading");
			// editId is 0 only when the panel was opened by NewGroup.
			builder.AddContent(141, editId == 0 ? "Nuevo grupo" : "Editar grupo");
			builder.CloseElement();
			builder.OpenElement(142, "div");
			builder.AddAttribute(143, "class", "catalog-create-form");
			builder.OpenElement(144, "label");
			builder.AddContent(145, "Nombre");
			builder.OpenElement(146, "input");
			// The 100-character limit is applied by the browser input.
			builder.AddAttribute(147, "maxlength", "100");
			builder.AddAttribute(148, "value", BindConverter.FormatValue(editName));
			// onchange fires when the field loses focus, so editName holds the last committed
			// text, not each keystroke.
			builder.AddAttribute(149, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { editName = value; }, editName));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(150, "div");
			builder.AddAttribute(151, "class", "catalog-form-actions");
			builder.OpenElement(152, "button");
			builder.AddAttribute(153, "class", "adminator-secondary-button");
			builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
			builder.AddContent(155, "Cancelar");
			builder.CloseElement();
			builder.OpenElement(156, "button");
			builder.AddAttribute(157, "class", "adminator-primary-button");
			builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveGroup));
			builder.AddContent(159, "Guardar");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}
	}

	/// <summary>
	/// Without a stored profile id it returns early, leaving no teams and teamId 0. Example:
	/// /grupos/7 with loaded teams 3 and 7 selects 7; with only team 3 it falls back to 0 and the
	/// placeholder.
	/// </summary>
	protected override async Task OnInitializedAsync()
	{
		try
		{
			profileId = await SecureStorage.Default.GetAsync("welrorix_profile_id") ?? string.Empty;
			if (string.IsNullOrWhiteSpace(profileId)) return;
			teams.AddRange(await Api.GetTeamsAsync(profileId));
			teamId = SelectedTeamId > 0 && teams.Any(x => x.Id == SelectedTeamId) ? SelectedTeamId : 0;
			selectedTeamValue = teamId.ToString();
			await LoadData();
		}
		catch (Exception exception) { error = exception.Message; }
	}

	/// <summary>
	/// Exceptions propagate to the caller; OnInitializedAsync and ApplySelectedTeam catch them into
	/// error. With teamId 0 every list and selection is cleared so nothing from a previous team
	/// remains.
	/// </summary>
	private async Task LoadData()
	{
		if (teamId == 0)
		{
			groups.Clear();
			allAthletes.Clear();
			groupMemberships.Clear();
			groupAthletes.Clear();
			pechistaAthletes.Clear();
			selectedPechista = null;
			selectedGroup = null;
			return;
		}

		// error is cleared only after the groups request succeeds.
		groups.Clear();
		groups.AddRange(await Api.GetGroupsAsync(teamId));
		error = null;
		allAthletes.Clear();
		allAthletes.AddRange(await Api.GetAthletesAsync(teamId));
		groupMemberships.Clear();
		groupMemberships.AddRange(await Api.GetAthleteGroupsAsync(teamId));
		// Athletes and memberships must be refreshed before this line because SelectGroup filters
		// them. Re-selecting by Id also reloads the subgroup; a group that no longer exists drops
		// the selection.
		if (selectedGroup is not null && groups.Any(x => x.Id == selectedGroup.Id)) await SelectGroup(groups.First(x => x.Id == selectedGroup.Id));
		else { selectedGroup = null; groupAthletes.Clear(); pechistaAthletes.Clear(); selectedPechista = null; }
	}

	/// <summary>
	/// A value that does not parse becomes 0, which clears the page. Switching teams also closes
	/// the editor.
	/// </summary>
	private async Task ApplySelectedTeam() { teamId = int.TryParse(selectedTeamValue, out var selected) ? selected : 0; editing = false; error = null; try { await LoadData(); } catch (Exception exception) { error = exception.Message; } }
	/// <summary>
	/// Opens the editor in create mode only when a team is chosen, resetting editId to 0 and
	/// clearing the name.
	/// </summary>
	private void NewGroup() { if (teamId == 0) { error = "Seleccione un equipo antes de crear un grupo."; editing = false; return; } error = null; editId = 0; editName = ""; editing = true; }
	/// <summary>
	/// A null group name opens the editor with an empty field.
	/// </summary>
	private void EditGroup(ApiGroup g) { editId = g.Id; editName = g.Nombre ?? ""; editing = true; }
	/// <summary>
	/// The name is trimmed before sending, and editId decides between create (0) and update. On a
	/// null result the editor stays open with an error so the user can retry; the two boolean
	/// arguments are passed as fixed values.
	/// </summary>
	private async Task SaveGroup()
	{
		if (teamId == 0) { error = "Seleccione un equipo antes de guardar el grupo."; return; }
		if (string.IsNullOrWhiteSpace(editName)) { error = "Ingrese el nombre del grupo."; return; }
		error = null;
		var savedGroup = await Api.SaveGroupAsync(new(editId, editName.Trim(), teamId, true, false));
		if (savedGroup is null) { error = "No se pudo guardar el grupo. Verifique la conexión y los permisos del equipo."; return; }
		editing = false;
		await LoadData();
	}
	/// <summary>
	/// The page reloads only when the API reports success; a deleted selected group is then dropped
	/// by LoadData because its Id is gone.
	/// </summary>
	private async Task DeleteGroup(ApiGroup g) { if (await Api.DeleteGroupAsync(g.Id)) await LoadData(); }
	/// <summary>
	/// Builds a set of athlete ids from this group's relations and filters allAthletes by it,
	/// keeping allAthletes' order. Example: relations for group 5 with athletes 4 and 2, and
	/// athletes [1, 2, 3, 4], give [2, 4].
	/// </summary>
	private async Task SelectGroup(ApiGroup g)
	{
		selectedGroup = g;
		var ids = groupMemberships.Where(x => x.GrupoId == g.Id).Select(x => x.DeportistaId).ToHashSet();
		groupAthletes = allAthletes.Where(x => ids.Contains(x.Id)).ToList();
		await LoadPechista();
	}
	/// <summary>
	/// Athlete relations are fetched only when the subgroup exists. On any failure both the
	/// subgroup and its members are reset, and the exception message is kept in error.
	/// </summary>
	private async Task LoadPechista()
	{
		try
		{
			selectedPechista = selectedGroup is null ? null : await Api.GetPechistaAsync(selectedGroup.Id);
			pechistaAthletes.Clear();
			if (selectedGroup is not null && selectedPechista is not null) pechistaAthletes.AddRange(await Api.GetPechistaAthletesAsync(selectedGroup.Id));
		}
		catch (Exception ex)
		{
			selectedPechista = null;
			pechistaAthletes.Clear();
			error = "No se pudo cargar el subgrupo Pechistas. Verifique que la migración de BD esté aplicada. Detalle: " + ex.Message;
		}
	}
	/// <summary>
	/// The created subgroup is assigned at once, then LoadPechista refetches it and its members
	/// from the server.
	/// </summary>
	private async Task CreatePechista() { if (selectedGroup is null) return; selectedPechista = await Api.CreatePechistaAsync(selectedGroup.Id); await LoadPechista(); }
	/// <summary>
	/// The subgroup is reloaded only when the delete call reports success.
	/// </summary>
	private async Task DeletePechista() { if (selectedGroup is null) return; if (await Api.DeletePechistaAsync(selectedGroup.Id)) await LoadPechista(); }
	/// <summary>
	/// Requires an existing subgroup; the reload shows the server's state whatever the call
	/// returned.
	/// </summary>
	private async Task AddPechistaAthlete(ApiAthlete athlete) { if (selectedPechista is null) return; await Api.AddPechistaAthleteAsync(selectedPechista.Id, athlete.Id); await LoadPechista(); }
	/// <summary>
	/// Same flow as AddPechistaAthlete, removing the athlete's relation instead.
	/// </summary>
	private async Task RemovePechistaAthlete(ApiAthlete athlete) { if (selectedPechista is null) return; await Api.RemovePechistaAthleteAsync(selectedPechista.Id, athlete.Id); await LoadPechista(); }
	/// <summary>
	/// Resets the select to its placeholder and runs a full LoadData, because memberships drive the
	/// member list, the candidate options and the subgroup rows.
	/// </summary>
	private async Task AddToGroup() { if (selectedGroup is null || selectedAthleteId == 0) return; await Api.SaveAthleteGroupAsync(selectedAthleteId, selectedGroup.Id); selectedAthleteId = 0; await LoadData(); }
	/// <summary>
	/// Finds the relation id by group and athlete. When no relation matches, no delete is sent but
	/// the page still reloads.
	/// </summary>
	private async Task RemoveFromGroup(ApiAthlete a) { var relation = groupMemberships.FirstOrDefault(x => x.GrupoId == selectedGroup?.Id && x.DeportistaId == a.Id); if (relation is not null) await Api.DeleteAthleteGroupAsync(relation.Id); await LoadData(); }
	/// <summary>
	/// Leaves editId and editName as they are; NewGroup and EditGroup set both before the editor
	/// opens again.
	/// </summary>
	private void Cancel() => editing = false;
}
