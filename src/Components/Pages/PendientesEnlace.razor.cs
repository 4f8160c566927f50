/*
 * Lists pending swimmer link requests at /pendientes-enlace and lets the user accept, reject or
 * delete each one through WelrorixApiClient. OnInitializedAsync loads the list once. Every button
 * handler calls the API, turns a false result into an exception, sets a message and reloads the
 * list through LoadAsync. Render state lives in the items list, the loading flag and the error and
 * success texts. While loading is true only the header and alerts render; otherwise the page shows
 * an empty-state card or one table row per request.
 */
using Welrorix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace Welrorix.Components.Pages;
[Route("/pendientes-enlace")]
public class PendientesEnlace : ComponentBase
{
    [Inject] private WelrorixApiClient Api { get; set; } = default!;
    /// <summary>
    /// Readonly and reused: LoadAsync clears and refills it rather than replacing it, so a failed
    /// load leaves it empty.
    /// </summary>
    private readonly List<ApiSwimmerAccess> items = new();
    /// <summary>
    /// loading starts true so the first render, before the API call completes, shows the loading
    /// card instead of the empty-state card.
    /// </summary>
    private bool loading = true; private string? error, message;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"adminator-welcome\"><div><h1 class=\"adminator-page-title\">Pendientes de enlazar</h1>\n        <p class=\"adminator-welcome-text\">Aprueba o rechaza solicitudes de acceso a tus entrenamientos.</p></div></div>");
        // Alerts render before the loading and empty checks, so after a failed load the error text
        // shows above the empty-state card.
        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "alert alert-danger");
            builder.AddContent(3, error);
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(message))
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "alert alert-success");
            builder.AddContent(6, message);
            builder.CloseElement();
        }
        if (loading)
        {
            builder.AddMarkupContent(7, "<section class=\"adminator-card catalog-loading\">Cargando solicitudes...</section>");
            return;
        }
        if (items.Count == 0)
        {
            builder.AddMarkupContent(8, "<section class=\"adminator-card module-empty-card\"><h2>No hay solicitudes pendientes</h2>\n        <p>Las nuevas solicitudes aparecerán aquí.</p></section>");
            return;
        }
        builder.OpenElement(9, "section");
        builder.AddAttribute(10, "class", "adminator-card");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "adminator-table-wrap");
        builder.OpenElement(13, "table");
        builder.AddAttribute(14, "class", "adminator-table");
        builder.AddMarkupContent(15, "<thead><tr><th>Equipo</th>\n<th>Nadador</th>\n<th>Documento</th>\n<th></th></tr></thead>\n");
        builder.OpenElement(16, "tbody");
        // Each iteration captures its own item, so each row's buttons act on that row's request
        // Id.
        foreach (var item in items)
        {
            builder.OpenElement(17, "tr");
            builder.OpenElement(18, "td");
            builder.AddContent(19, item.Equipo);
            builder.CloseElement();
            builder.OpenElement(20, "td");
            builder.AddContent(21, FullName(item));
            builder.CloseElement();
            builder.OpenElement(22, "td");
            builder.AddContent(23, item.Dni);
            builder.CloseElement();
            builder.OpenElement(24, "td");
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "adminator-primary-button");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Approve(item)));
            builder.AddContent(28, "Aceptar");
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n");
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "class", "adminator-danger-button");
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reject(item)));
            builder.AddContent(33, "Rechazar");
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n");
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "class", "catalog-more");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(item)));
            builder.AddContent(38, "Borrar");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync() { await LoadAsync(); }
    /// <summary>
    /// Sets loading before the call and clears it in finally, so the table or empty card comes back
    /// even when the API throws; the exception text goes to error.
    /// </summary>
    private async Task LoadAsync() { loading = true; try { items.Clear(); items.AddRange(await Api.GetPendingSwimmerLinksAsync()); } catch (Exception ex) { error = ex.Message; } finally { loading = false; } }
    private async Task Approve(ApiSwimmerAccess item) => await Decide(item, true);
    private async Task Reject(ApiSwimmerAccess item) => await Decide(item, false);
    /// <summary>
    /// Follows the same pattern as Decide, but uses the delete call and its own failure and success
    /// texts.
    /// </summary>
    private async Task Remove(ApiSwimmerAccess item) { try { if (!await Api.RemoveSwimmerLinkAsync(item.Id)) throw new InvalidOperationException("No se pudo borrar la solicitud."); message = "Solicitud borrada."; await LoadAsync(); } catch (Exception ex) { error = ex.Message; } }
    /// <summary>
    /// Approve and Reject share this path. A false result from the API is thrown as
    /// InvalidOperationException, so it lands in the same catch as transport errors. The success
    /// message is set before the reload, so it shows once the new list renders.
    /// </summary>
    private async Task Decide(ApiSwimmerAccess item, bool approve) { try { var ok = approve ? await Api.ApproveSwimmerLinkAsync(item.Id) : await Api.RejectSwimmerLinkAsync(item.Id); if (!ok) throw new InvalidOperationException("No se pudo actualizar la solicitud."); message = approve ? "Solicitud aprobada." : "Solicitud rechazada."; await LoadAsync(); } catch (Exception ex) { error = ex.Message; } }
    /// <summary>
    /// Joins the non-blank name parts in Apellido, Materno, Nombre order with single spaces; for
    /// example "Ruiz", null, "Ana" gives "Ruiz Ana", and all blank parts give an empty string.
    /// </summary>
    private static string FullName(ApiSwimmerAccess x) => string.Join(" ", new[] { x.Apellido, x.Materno, x.Nombre }.Where(s => !string.IsNullOrWhiteSpace(s)));
}
