/*
 * Renders a two-column catalog screen: items shared by the application on one side and the
 * signed-in user's own items on the other, with a form to add a user item and a dialog to confirm
 * deleting one. The parameter lists seed both columns at initialization. When both an endpoint and
 * a user id are available, one API fetch replaces both lists, split on the Custom flag. Create and
 * delete go through the injected API client and then change the local lists in place, with no
 * refetch afterwards. All view state lives in private fields that BuildRenderTree reads on each
 * render, and the event handlers only change those fields.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Welrorix.Services;

namespace Welrorix.Components.Shared;

public class CatalogPage : ComponentBase
{
    /// <summary>
    /// Route segment placed into the fetch URL as api/{ApiEndpoint}/All/user/{userId} and passed
    /// as-is to create and delete; when it is blank, initialization skips the fetch and create and
    /// delete return without calling the API.
    /// </summary>
    [Parameter] public string ApiEndpoint { get; set; } = string.Empty;
    [Parameter] public string Title { get; set; } = string.Empty;
    [Parameter] public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Shown in front of every item in both columns.
    /// </summary>
    [Parameter] public string Icon { get; set; } = "◆";
    /// <summary>
    /// Copied only once, in OnInitializedAsync, so later changes to this parameter or to UserItems
    /// do not reach the rendered lists.
    /// </summary>
    [Parameter] public IEnumerable<CatalogItem> DefaultItems { get; set; } = Array.Empty<CatalogItem>();
    [Parameter] public IEnumerable<CatalogItem> UserItems { get; set; } = Array.Empty<CatalogItem>();

    private bool showCreateForm;
    private bool loading;
    private bool saving;
    private string error = string.Empty;
    /// <summary>
    /// Non-null while the delete dialog is open; holds the item that confirming will remove.
    /// </summary>
    private CatalogItem? pendingDelete;
    /// <summary>
    /// Readonly and changed only in place: filled at initialization, appended to on create, shrunk
    /// on delete.
    /// </summary>
    private readonly List<CatalogItem> userItems = [];
    /// <summary>
    /// Replaced as a whole when the fetch succeeds, unlike userItems.
    /// </summary>
    private List<CatalogItem> defaultItems = [];
    /// <summary>
    /// Both form values are held here through the input binders and are reset by CancelCreate.
    /// </summary>
    private string newName = string.Empty;
    private string newCode = string.Empty;

    /// <summary>
    /// Sequence numbers are fixed per source position, including inside the loops, as Blazor's diff
    /// expects; list rows carry no keys, so rows are matched by position between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "adminator-welcome");
        builder.OpenElement(2, "div");
        builder.OpenElement(3, "h1");
        builder.AddAttribute(4, "class", "adminator-page-title");
        builder.AddContent(5, Title);
        builder.CloseElement();
        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "adminator-welcome-text");
        builder.AddContent(8, Description);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "adminator-primary-button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCreateForm));
        builder.AddContent(13, "+ Nuevo registro");
        builder.CloseElement();
        builder.CloseElement();

        // Any nonblank error stays visible until CancelCreate clears it, so a failed load or a
        // duplicate code keeps showing while the user works.
        if (!string.IsNullOrWhiteSpace(error)) {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "alert alert-danger");
            builder.AddAttribute(16, "role", "alert");
            builder.AddContent(17, error);
            builder.CloseElement();
        }

        // The dialog is driven only by pendingDelete: AskDelete opens it, and CancelDelete or
        // ConfirmDelete close it.
        if (pendingDelete is not null) {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "adminator-dialog-backdrop");
            builder.AddAttribute(20, "role", "presentation");
            builder.OpenElement(21, "section");
            builder.AddAttribute(22, "class", "adminator-dialog");
            builder.AddAttribute(23, "role", "alertdialog");
            builder.AddAttribute(24, "aria-modal", "true");
            builder.AddMarkupContent(25, "<h2>Eliminar registro</h2>");
            builder.OpenElement(26, "p");
            builder.AddMarkupContent(27, "¿Realmente deseas borrar “");
            builder.OpenElement(28, "strong");
            builder.AddContent(29, pendingDelete.Name);
            builder.CloseElement();
            builder.AddMarkupContent(30, "”?");
            builder.CloseElement();
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "adminator-dialog-actions");
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "adminator-secondary-button");
            builder.AddAttribute(35, "type", "button");
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
            builder.AddContent(37, "Cancelar");
            builder.CloseElement();
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "class", "adminator-danger-button");
            builder.AddAttribute(40, "type", "button");
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            builder.AddContent(42, "Borrar");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (showCreateForm) {
            builder.OpenElement(43, "section");
            builder.AddAttribute(44, "class", "adminator-card catalog-create-card");
            builder.AddMarkupContent(45, "<div class=\"adminator-card-heading\">Nuevo registro</div>");
            builder.OpenElement(46, "form");
            builder.AddAttribute(47, "class", "catalog-create-form");
            builder.AddAttribute(48, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, CreateItemAsync));
            // Stops the browser's own form submission so that only CreateItemAsync handles the
            // submit.
            builder.AddEventPreventDefaultAttribute(49, "onsubmit", true);

            builder.OpenElement(50, "label");
            builder.AddContent(51, "Nombre");
            builder.OpenElement(52, "input");
            builder.AddAttribute(53, "required");
            builder.AddAttribute(54, "maxlength", "80");
            builder.AddAttribute(55, "placeholder", "Ejemplo: Submarino");
            builder.AddAttribute(56, "value", BindConverter.FormatValue(newName));
            // The binder writes the typed text back into newName on change, not on each keystroke;
            // SetUpdatesAttributeName tells the renderer that this event updates the value
            // attribute.
            builder.AddAttribute(57, "onchange", EventCallback.Factory.CreateBinder(this, value => newName = value, newName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(58, "label");
            builder.AddContent(59, "Siglas");
            builder.OpenElement(60, "input");
            builder.AddAttribute(61, "required");
            // The browser enforces 1 to 3 characters of any kind, while CreateItemAsync further
            // keeps only letters.
            builder.AddAttribute(62, "maxlength", "3");
            builder.AddAttribute(63, "minlength", "1");
            builder.AddAttribute(64, "placeholder", "Ejemplo: sub");
            builder.AddAttribute(65, "value", BindConverter.FormatValue(newCode));
            builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, value => newCode = value, newCode));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(67, "<div class=\"catalog-form-help\">Las siglas deben tener entre 1 y 3 letras.</div>");
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "catalog-form-actions");
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "class", "adminator-secondary-button");
            builder.AddAttribute(72, "type", "button");
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelCreate));
            builder.AddContent(74, "Cancelar");
            builder.CloseElement();
            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "class", "adminator-primary-button");
            builder.AddAttribute(77, "type", "submit");
            // Blazor omits a false boolean attribute, so the button is disabled only while a save
            // is in flight.
            builder.AddAttribute(78, "disabled", saving);
            builder.AddContent(79, saving ? "Guardando..." : "Guardar registro");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // While loading, the header, the error banner, the dialog and the form still render, but
        // both columns are skipped.
        if (loading) {
            builder.AddMarkupContent(80, "<section class=\"adminator-card catalog-loading\">Cargando datos...</section>");
            return;
        }

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "catalog-columns");

        builder.OpenElement(83, "section");
        builder.AddAttribute(84, "class", "adminator-card catalog-card");
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "adminator-card-heading catalog-heading");
        builder.AddMarkupContent(87, "<span><span class=\"catalog-heading-icon catalog-default-icon\">★</span> Datos de la aplicación</span>");
        builder.OpenElement(88, "span");
        builder.AddAttribute(89, "class", "catalog-count");
        // The count reflects whatever defaultItems holds at render time, whether it came from the
        // parameter or from the fetch.
        builder.AddContent(90, defaultItems.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(91, "<div class=\"catalog-description\">Elementos disponibles para todos los usuarios.</div>");
        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "catalog-list");
        foreach (var entry in defaultItems) {
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "catalog-item");
            builder.OpenElement(96, "span");
            builder.AddAttribute(97, "class", "catalog-item-icon");
            builder.AddContent(98, Icon);
            builder.CloseElement();
            builder.OpenElement(99, "span");
            builder.AddAttribute(100, "class", "catalog-item-name");
            builder.AddContent(101, entry.Name);
            builder.CloseElement();
            builder.OpenElement(102, "span");
            builder.AddAttribute(103, "class", "catalog-code catalog-code-default");
            builder.AddContent(104, entry.Code);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(105, "section");
        builder.AddAttribute(106, "class", "adminator-card catalog-card");
        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "adminator-card-heading catalog-heading");
        builder.AddMarkupContent(109, "<span><span class=\"catalog-heading-icon catalog-user-icon\">✦</span> Mis datos</span>");
        builder.OpenElement(110, "span");
        builder.AddAttribute(111, "class", "catalog-count catalog-user-count");
        builder.AddContent(112, userItems.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(113, "<div class=\"catalog-description\">Elementos creados y personalizados por ti.</div>");
        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "catalog-list");
        // An empty user list shows a second button that opens the same create form as the header
        // button.
        if (userItems.Count == 0) {
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "catalog-empty");
            builder.AddMarkupContent(118, "<span>＋</span>");
            builder.AddMarkupContent(119, "<p>Aún no tienes registros personalizados.</p>");
            builder.OpenElement(120, "button");
            builder.AddAttribute(121, "class", "adminator-primary-button");
            builder.AddAttribute(122, "type", "button");
            builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCreateForm));
            builder.AddContent(124, "Crear el primero");
            builder.CloseElement();
            builder.CloseElement();
        } else {
            foreach (var item in userItems) {
                builder.OpenElement(125, "div");
                builder.AddAttribute(126, "class", "catalog-item");
                builder.OpenElement(127, "span");
                builder.AddAttribute(128, "class", "catalog-item-icon catalog-custom-icon");
                builder.AddContent(129, Icon);
                builder.CloseElement();
                builder.OpenElement(130, "span");
                builder.AddAttribute(131, "class", "catalog-item-name");
                builder.AddContent(132, item.Name);
                builder.CloseElement();
                builder.OpenElement(133, "span");
                builder.AddAttribute(134, "class", "catalog-code catalog-code-custom");
                builder.AddContent(135, item.Code);
                builder.CloseElement();
                builder.OpenElement(136, "button");
                builder.AddAttribute(137, "class", "catalog-more");
                builder.AddAttribute(138, "type", "button");
                builder.AddAttribute(139, "aria-label", "Eliminar " + item.Name);
                // Each iteration's item is captured separately by the lambda, so each row's button
                // asks about its own record.
                builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskDelete(item)));
                builder.AddContent(141, "⋮");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The supplied lists are shown first; if the fetch below is skipped or fails, they remain
        // what the page displays.
        defaultItems = DefaultItems.ToList();
        userItems.AddRange(UserItems);

        if (string.IsNullOrWhiteSpace(ApiEndpoint)) {
            return;
        }

        // No authenticated id means no fetch, and the seeded lists stay.
        var userId = await GetCurrentUserIdAsync();
        if (string.IsNullOrWhiteSpace(userId)) {
            return;
        }

        // The flag is cleared in finally, so a failed fetch still brings the columns back.
        loading = true;
        try {
            var data = await ApiClient.GetCatalogAsync($"api/{ApiEndpoint}/All/user/{userId}");
            // One response feeds both columns: entries with Custom false become application items,
            // and entries with Custom true become the user's items.
            defaultItems = data.Where(x => !x.Custom).Select(ToCatalogItem).ToList();
            userItems.Clear();
            userItems.AddRange(data.Where(x => x.Custom).Select(ToCatalogItem));
        } catch {
            // The exception is swallowed and replaced by a fixed message.
            error = "No se pudieron cargar los datos del catálogo.";
        } finally {
            loading = false;
        }
    }

    /// <summary>
    /// Uses Nombre, falling back to Detalle and then to an empty string; a missing Abreviatura
    /// becomes empty, and the API Id is kept so the item can be deleted later.
    /// </summary>
    private static CatalogItem ToCatalogItem(ApiCatalogItem item)
        => new(item.Nombre ?? item.Detalle ?? string.Empty, item.Abreviatura ?? string.Empty, item.Id);

    private void ShowCreateForm() => showCreateForm = true;
    /// <summary>
    /// Also runs after a successful save, closing the form and clearing both inputs and any earlier
    /// error.
    /// </summary>
    private void CancelCreate()
    {
        showCreateForm = false;
        newName = string.Empty;
        newCode = string.Empty;
        error = string.Empty;
    }

    private async Task CreateItemAsync() {
        // Trims, keeps only letters, takes the first three and lowercases them; for example " S-u
        // b2x" becomes "Sub" and then "sub".
        var resultCode = new string(
            newCode.Trim()
                   .Where(char.IsLetter)
                   .Take(3)
                   .ToArray()
        ); resultCode = resultCode.ToLowerInvariant();
        var name = newName.Trim();
        // A blank name or a code with no letters returns silently with no message; the saving
        // check blocks a second submit while one is pending.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(resultCode) || saving) {
            return;
        }

        // The code must be unique across both columns, compared case-insensitively.
        if (defaultItems.Any(x => string.Equals(x.Code, resultCode, StringComparison.OrdinalIgnoreCase))
            || userItems.Any(x => string.Equals(x.Code, resultCode, StringComparison.OrdinalIgnoreCase))) {
            error = $"La abreviatura “{resultCode}” ya está registrada.";
            return;
        }

        saving = true;
        try {
            var userId = await GetCurrentUserIdAsync();
            // Returning here or on a null result still runs finally, so saving resets, but the
            // form stays open with its input kept and no error shown.
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(ApiEndpoint)) {
                return;
            }
            var result = await ApiClient.CreateCatalogItemAsync(ApiEndpoint, name, resultCode, userId);
            if (result is null) {
                return;
            }

            // The new item is appended locally from the API response rather than by reloading the
            // list.
            userItems.Add(ToCatalogItem(result));
            CancelCreate();
        } catch (Exception ex) {
            // The exception text is shown to the user as-is.
            error = ex.Message;
        } finally {
            saving = false;
        }
    }

    private void AskDelete(CatalogItem item) => pendingDelete = item;
    private void CancelDelete() => pendingDelete = null;

    private async Task ConfirmDelete()
    {
        // Clearing pendingDelete before the await closes the dialog even while the delete request
        // is still pending.
        var item = pendingDelete;
        pendingDelete = null;
        // Items with Id 0 or less, such as supplied items created with the record's default Id,
        // are never sent for deletion.
        if (item is null || string.IsNullOrWhiteSpace(ApiEndpoint) || item.Id <= 0) {
            return;
        }

        var deleted = await ApiClient.DeleteCatalogItemAsync(ApiEndpoint, item.Id);
        if (deleted) {
            // Records compare by value, so Remove drops the first entry equal to the confirmed
            // item; if the API reports failure, the item stays and no error is shown.
            userItems.Remove(item);
        }
    }

    /// <summary>
    /// Returns the NameIdentifier claim, falling back to the "sub" claim, and an empty string when
    /// neither exists, so callers only need a blank check.
    /// </summary>
    private async Task<string?> GetCurrentUserIdAsync()
    {
        var auth = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        return auth.User.FindFirst(ClaimTypes.NameIdentifier)?.Value
            ?? auth.User.FindFirst("sub")?.Value
            ?? string.Empty;
    }

    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
    [Inject] private WelrorixApiClient ApiClient { get; set; } = default!;

    /// <summary>
    /// Id defaults to 0, which ConfirmDelete treats as not deletable through the API.
    /// </summary>
    public sealed record CatalogItem(string Name, string Code, int Id = 0);
}
