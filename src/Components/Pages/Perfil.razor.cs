/*
 * Edits the signed-in user's profile at /perfil. On init it loads the country list and the stored
 * profile from WelrorixApiClient into plain fields. The render tree binds those fields to inputs
 * through onchange binders, and SaveAsync sends them back as an ApiProfile. After a successful
 * save the returned profile Id is written to SecureStorage and the app navigates to the root,
 * replacing the history entry. The saving flag disables the save button during the request and
 * blocks re-entry, while error and message feed the alerts at the top of the form.
 */
using System.Globalization;
using Welrorix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Storage;
namespace Welrorix.Components.Pages;
[Route("/perfil")]
public class Perfil : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private WelrorixApiClient Api { get; set; } = default!;
    private readonly List<ApiCountry> countries = new();
    /// <summary>
    /// Empty until a profile is loaded or saved, and sent as-is in the save request, so a user with
    /// no stored profile sends an empty Id.
    /// </summary>
    private string profileId = "";
    private string name = "", lastName = "", dni = "", phone = "", address = "", city = "", sex = "";
    private int countryId;
    /// <summary>
    /// Fallback birth date, today minus 18 years, kept when the stored profile has no date.
    /// </summary>
    private DateTime birth = DateTime.Today.AddYears(-18);
    private bool saving;
    private string? error, message;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"adminator-welcome\"><div><h1 class=\"adminator-page-title\">Mi perfil</h1>\r\n        <p class=\"adminator-welcome-text\">Completa y actualiza tus datos personales.</p></div></div>");
        AddAlert(builder, 1, "alert alert-danger", error);
        AddAlert(builder, 2, "alert alert-success", message);

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "adminator-card profile-editor");
        builder.AddMarkupContent(5, "<div class=\"adminator-card-heading\">Datos personales</div>\r\n    ");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "catalog-create-form");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "auth-form-grid");
        AddTextField(builder, 10, "Nombre", name, (string value) => name = value);
        AddTextField(builder, 11, "Apellido", lastName, (string value) => lastName = value);
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "auth-form-grid");
        AddTextField(builder, 14, "Documento de identidad", dni, (string value) => dni = value);
        builder.OpenElement(15, "label");
        builder.AddContent(16, "Fecha de nacimiento ");
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "type", "date");
        // Formatted as yyyy-MM-dd with the invariant culture, the format an HTML date input reads
        // and writes; the binder below parses with the same format.
        builder.AddAttribute(19, "value", BindConverter.FormatValue(birth, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => birth = value, birth, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Marks value as the attribute this binder updates, so the renderer keeps the input's
        // value in step with the field after each change.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "auth-form-grid");
        AddTextField(builder, 23, "Celular", phone, (string value) => phone = value);
        builder.OpenElement(24, "label");
        builder.AddContent(25, "País ");
        builder.OpenElement(26, "select");
        // A countryId of 0 selects the placeholder option below, which SaveAsync treats as no
        // country chosen.
        builder.AddAttribute(27, "value", BindConverter.FormatValue(countryId));
        builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => countryId = value, countryId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(29, "option");
        builder.AddAttribute(30, "value", "0");
        builder.AddContent(31, "Seleccione un país");
        builder.CloseElement();
        // Adds one option per country loaded in OnInitializedAsync; the list is empty if that load
        // failed.
        foreach (var country in countries)
        {
            builder.OpenElement(32, "option");
            builder.AddAttribute(33, "value", country.Id);
            builder.AddContent(34, country.Nombre);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "auth-form-grid");
        AddTextField(builder, 37, "Dirección", address, (string value) => address = value);
        AddTextField(builder, 38, "Ciudad", city, (string value) => city = value);
        builder.CloseElement();

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "auth-form-grid");
        builder.OpenElement(41, "label");
        builder.AddContent(42, "Sexo ");
        builder.OpenElement(43, "select");
        // sex holds the value of the chosen option: M, F or the empty placeholder value.
        builder.AddAttribute(44, "value", BindConverter.FormatValue(sex));
        builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => sex = value, sex));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(46, "option");
        builder.AddAttribute(47, "value");
        builder.AddContent(48, "Seleccione");
        builder.CloseElement();
        builder.OpenElement(49, "option");
        builder.AddAttribute(50, "value", "M");
        builder.AddContent(51, "Masculino");
        builder.CloseElement();
        builder.OpenElement(52, "option");
        builder.AddAttribute(53, "value", "F");
        builder.AddContent(54, "Femenino");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "catalog-form-actions");
        builder.OpenElement(57, "button");
        builder.AddAttribute(58, "class", "adminator-primary-button");
        // saving also drives the disabled attribute and the label, so the button shows
        // Guardando... and cannot be clicked while a save is running.
        builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddAttribute(60, "disabled", saving);
        builder.AddContent(61, saving ? "Guardando..." : "Guardar perfil");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Skips blank text entirely. Otherwise it wraps the alert in a region, so its sequence numbers
    /// 0 to 3 live in their own space and the helper can be called at sequences 1 and 2 without
    /// clashing.
    /// </summary>
    private static void AddAlert(RenderTreeBuilder builder, int sequence, string cssClass, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "role", "alert");
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds a labelled text input bound through onchange. The region lets each call reuse
    /// sequences 0 to 4, and setter writes the new value back into whichever field the caller's
    /// lambda targets.
    /// </summary>
    private void AddTextField(RenderTreeBuilder builder, int sequence, string label, string value, Action<string> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, label + " ");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Countries load first; if that call throws, the profile request is skipped and only
            // the error shows.
            countries.AddRange(await Api.GetCountriesAsync());
            var profile = await Api.GetMyProfileAsync();
            // With no stored profile the fields keep their empty defaults and profileId stays
            // empty.
            if (profile is null) return;
            profileId = profile.Id;
            name = profile.Nombre ?? ""; lastName = profile.Apellidos ?? ""; dni = profile.Dni ?? ""; phone = profile.Celular ?? "";
            address = profile.Direccion ?? ""; city = profile.Ciudad ?? ""; sex = profile.Sexo ?? ""; countryId = profile.PaisId;
            // A default DateOnly, 0001-01-01, counts as no date, so the 18-years-ago fallback
            // stays; otherwise the date is taken at midnight.
            birth = profile.Nacimiento == default ? birth : profile.Nacimiento.ToDateTime(TimeOnly.MinValue);
        }
        catch (Exception ex) { error = ex.Message; }
    }

    private async Task SaveAsync()
    {
        // Returns without a request while a save is running or when no country is chosen. Only the
        // second case sets an error; for example, countryId 0 from the placeholder gives
        // "Selecciona un país."
        if (saving || countryId <= 0) { if (countryId <= 0) error = "Selecciona un país."; return; }
        // Clears both alerts so the new outcome replaces the old one.
        saving = true; error = message = null;
        try
        {
            var savedProfile = await Api.SaveMyProfileAsync(new ApiProfile(profileId, name, lastName, dni, DateOnly.FromDateTime(birth), phone, countryId, null, sex, address, city));
            // A null response is thrown so it reaches the same catch as API exceptions and shows
            // as an error.
            if (savedProfile is null) throw new InvalidOperationException("No se pudo guardar el perfil.");
            profileId = savedProfile.Id;
            // The saved Id is stored under welrorix_profile_id before navigating away. If storage
            // throws, navigation does not happen and the error shows instead.
            await SecureStorage.Default.SetAsync("welrorix_profile_id", savedProfile.Id);
            Navigation.NavigateTo("/", replace: true);
        }
        catch (Exception ex) { error = ex.Message; }
        finally { saving = false; }
    }
}
