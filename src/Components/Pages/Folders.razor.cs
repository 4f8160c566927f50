/*
 * Shows the current profile's folders as a list with a create form and delete buttons, using the
 * injected WelrorixApiClient. OnInitializedAsync reads the profile id from MAUI secure storage,
 * loads the folders and then clears the loading flag. ShowCreate opens the form, CreateAsync posts
 * the trimmed name and appends the result, and Cancel closes and resets the form. A folder named
 * "Principal" gets a default badge and is skipped by DeleteAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Storage;
using Welrorix.Services;

namespace Welrorix.Components.Pages;

[Route("/folders")]
public class Folders : ComponentBase
{
    /// <summary>
    /// Mutated in place: filled at start-up, appended by CreateAsync and shrunk by DeleteAsync.
    /// </summary>
    private readonly List<ApiFolder> folders = [];
    private string newName = string.Empty;
    private string userId = string.Empty;
    /// <summary>
    /// Starts true so the first render, which happens before loading finishes, shows the loading
    /// text instead of the empty-state message.
    /// </summary>
    private bool loading = true;
    private bool creating;
    /// <summary>
    /// Guards CreateAsync against a second submit and disables the submit button while a request is
    /// in flight.
    /// </summary>
    private bool saving;
    private string? error;

    [Inject]
    private WelrorixApiClient Api { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "adminator-welcome");
        builder.AddMarkupContent(2, "<div><h1 class=\"adminator-page-title\">Folders</h1><p class=\"adminator-welcome-text\">Organiza tus sesiones y planes en carpetas.</p></div>\n    ");
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "adminator-primary-button");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCreate));
        builder.AddContent(6, "+ Nueva carpeta");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "alert alert-danger");
            builder.AddContent(9, error);
            builder.CloseElement();
        }

        if (creating)
        {
            builder.OpenElement(10, "section");
            builder.AddAttribute(11, "class", "adminator-card catalog-create-card");
            builder.AddMarkupContent(12, "<div class=\"adminator-card-heading\">Nueva carpeta</div>\n        ");
            builder.OpenElement(13, "form");
            builder.AddAttribute(14, "class", "catalog-create-form");
            builder.AddAttribute(15, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, CreateAsync));
            // Stops the browser's own form submission so that only CreateAsync handles the submit.
            builder.AddEventPreventDefaultAttribute(16, "onsubmit", true);
            builder.OpenElement(17, "label");
            builder.AddContent(18, "Nombre ");
            builder.OpenElement(19, "input");
            builder.AddAttribute(20, "maxlength", "80");
            // Maxlength and required are enforced by the browser only; CreateAsync repeats the
            // blank check itself.
            builder.AddAttribute(21, "required");
            builder.AddAttribute(22, "placeholder", "Ejemplo: Competencia");
            builder.AddAttribute(23, "value", BindConverter.FormatValue(newName));
            builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => newName = value, newName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n            ");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "catalog-form-actions");
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", "adminator-secondary-button");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(32, "Cancelar");
            builder.CloseElement();
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "type", "submit");
            builder.AddAttribute(35, "class", "adminator-primary-button");
            builder.AddAttribute(36, "disabled", saving);
            builder.AddContent(37, saving ? "Guardando..." : "Guardar");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(38, "section");
        builder.AddAttribute(39, "class", "adminator-card catalog-card");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "adminator-card-heading catalog-heading");
        builder.AddMarkupContent(42, "<span>Mis carpetas</span>");
        builder.OpenElement(43, "span");
        builder.AddAttribute(44, "class", "catalog-count");
        // Shows folders.Count even while loading, so the badge reads 0 until the list arrives.
        builder.AddContent(45, folders.Count);
        builder.CloseElement();
        builder.CloseElement();

        if (loading)
        {
            builder.AddMarkupContent(46, "<div class=\"catalog-loading\">Cargando carpetas...</div>");
        }
        else if (folders.Count == 0)
        {
            builder.AddMarkupContent(47, "<div class=\"catalog-empty\"><p>No tienes carpetas todavía.</p></div>");
        }
        else
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "catalog-list");
            foreach (var folder in folders)
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "catalog-item");
                builder.AddMarkupContent(52, "<span class=\"catalog-item-icon\">▣</span>");
                builder.OpenElement(53, "span");
                builder.AddAttribute(54, "class", "catalog-item-name");
                builder.AddContent(55, folder.Nombre);
                builder.CloseElement();
                // The default folder is identified by its exact name, "Principal"; DeleteAsync
                // uses the same test.
                if (folder.Nombre == "Principal")
                {
                    builder.AddMarkupContent(56, "<span class=\"catalog-default-badge\">Por defecto</span>");
                }
                builder.OpenElement(57, "button");
                builder.AddAttribute(58, "class", "catalog-more");
                // Each row's lambda captures its own folder, because the foreach variable is fresh
                // on each iteration.
                builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(folder)));
                builder.AddMarkupContent(60, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // A missing id becomes an empty string, and the method then returns early with no
            // error.
            userId = await SecureStorage.Default.GetAsync("welrorix_profile_id") ?? string.Empty;
            if (string.IsNullOrWhiteSpace(userId)) return;
            folders.AddRange(await Api.GetFoldersAsync(userId));
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            // Runs on every path, including the early return and a failure, so the loading text
            // never stays on screen.
            loading = false;
        }
    }

    private void ShowCreate() => creating = true;

    private void Cancel()
    {
        creating = false;
        newName = string.Empty;
    }

    private async Task CreateAsync()
    {
        // Ignores a blank name and any submit while a save is pending.
        if (saving || string.IsNullOrWhiteSpace(newName)) return;
        saving = true;
        try
        {
            // The name is trimmed before sending, e.g. "  Competencia " is sent as "Competencia".
            var folder = await Api.CreateFolderAsync(newName.Trim());
            if (folder is not null) folders.Add(folder);
            // Closes and resets the form even when the API returns null, in which case no folder
            // is added.
            Cancel();
        }
        catch (Exception ex)
        {
            // On failure the form stays open with the typed name; the error alert remains until
            // the page is reloaded.
            error = ex.Message;
        }
        finally
        {
            // Cleared on success and on failure alike, so the submit button is re-enabled.
            saving = false;
        }
    }

    private async Task DeleteAsync(ApiFolder folder)
    {
        // The default folder is never sent for deletion, and its × button does nothing.
        if (folder.Nombre == "Principal") return;
        // The folder is removed from the list only when the API reports success.
        if (await Api.DeleteFolderAsync(folder.Id)) folders.Remove(folder);
    }
}
