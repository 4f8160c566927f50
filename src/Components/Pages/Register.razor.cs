/*
 * Renders the /register page as a hand-built render tree: a branded card, success and error
 * alerts, an EditForm bound to a private RegisterModel, and a link to login. Edits flow through
 * InputText callbacks into the model, and DataAnnotationsValidator checks its attributes before
 * OnValidSubmit calls SubmitAsync. SubmitAsync compares the passwords, sends a RegisterRequest
 * through AuthService, and then either shows a message and navigates to /login after 15 seconds,
 * or shows an error. The busy flag and two visibility flags are read on every render to set the
 * button label, its disabled state and the password input types.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Welrorix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Welrorix.Components.Pages;

[Route("/register")]
public class Register : ComponentBase
{
    /// <summary>
    /// The same instance is passed to EditForm on every render, so EditForm keeps one EditContext;
    /// assigning a new model would make it build a fresh context and drop the validation state.
    /// </summary>
    private readonly RegisterModel model = new();
    private string? error;
    private string? message;
    private bool busy;
    private bool showPassword;
    private bool showConfirmPassword;

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-page-shell");
        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "auth-card auth-card-wide");
        builder.AddMarkupContent(4, "<div class=\"auth-brand\"><span class=\"adminator-logo-mark\">E</span>\r\n            <span>Welrorix</span></div>\r\n\r\n        ");
        builder.AddMarkupContent(5, "<h1>Crear una cuenta</h1>\r\n        ");
        builder.AddMarkupContent(6, "<p class=\"auth-muted\">Regístrate para organizar tus entrenamientos y progresos.</p>");

        // Each alert gets its own outer sequence number and opens a region, so both can reuse
        // inner sequences starting at 0.
        AddAlert(builder, 7, "alert alert-success", message);
        AddAlert(builder, 8, "alert alert-danger", error);

        builder.OpenComponent<EditForm>(9);
        builder.AddComponentParameter(10, "Model", model);
        // OnValidSubmit fires only when validation passes, so Required, EmailAddress and MinLength
        // are enforced before SubmitAsync runs. Matching passwords are checked inside SubmitAsync
        // instead.
        builder.AddComponentParameter(11, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SubmitAsync));
        // The lambda ignores the EditContext and returns BuildFormContent, which reads the model
        // and flags straight from this component.
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment<EditContext>)(_ => BuildFormContent));
        builder.CloseComponent();

        builder.AddMarkupContent(13, "<p class=\"auth-footer-text\">\r\n            ¿Ya tienes una cuenta?\r\n            <a href=\"login\">Inicia sesión</a></p>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// When text is null or whitespace the region is left empty, so that alert is not rendered at
    /// all. For example, after a failed submit message is null and only the danger alert appears.
    /// </summary>
    private static void AddAlert(RenderTreeBuilder builder, int sequence, string cssClass, string? text)
    {
        builder.OpenRegion(sequence);
        if (!string.IsNullOrWhiteSpace(text))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", cssClass);
            builder.AddAttribute(2, "role", "alert");
            builder.AddContent(3, text);
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "auth-form");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "auth-form-grid");
        AddRoleSelect(builder, 5);
        AddTextField(builder, 6, "Invitado por (opcional)", null, "correo del entrenador",
            model.InvitadoPor, value => model.InvitadoPor = value, () => model.InvitadoPor);
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "auth-form-grid");
        AddTextField(builder, 9, "Nombre de usuario", null, "tu_usuario",
            model.UserName, value => model.UserName = value ?? string.Empty, () => model.UserName);
        AddTextField(builder, 10, "Correo electrónico", "email", "usuario@correo.com",
            model.Email, value => model.Email = value ?? string.Empty, () => model.Email);
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "auth-form-grid");
        AddPasswordField(builder, 13, "Contraseña", showPassword, TogglePasswordVisibility,
            model.Password, value => model.Password = value ?? string.Empty, () => model.Password);
        AddPasswordField(builder, 14, "Confirmar contraseña", showConfirmPassword, ToggleConfirmPasswordVisibility,
            model.ConfirmPassword, value => model.ConfirmPassword = value ?? string.Empty, () => model.ConfirmPassword);
        builder.CloseElement();

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "adminator-primary-button auth-submit");
        builder.AddAttribute(17, "type", "submit");
        // Blazor omits a boolean attribute whose value is false, so the button is disabled only
        // while busy is true.
        builder.AddAttribute(18, "disabled", busy);
        builder.AddContent(19, busy ? "Creando..." : "Crear cuenta");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void AddRoleSelect(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, "Tipo de cuenta");
        builder.OpenElement(2, "select");
        // Two-way binding written by hand: the current Role is formatted into value, and the
        // onchange binder writes the selected option back. Role starts as "Entrenador", so the
        // first option is selected initially.
        builder.AddAttribute(3, "value", BindConverter.FormatValue(model.Role));
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, value => model.Role = value ?? string.Empty, model.Role));
        // Marks value as the attribute that onchange updates, so the renderer tracks the browser's
        // selection and does not fight it on re-render.
        builder.SetUpdatesAttributeName("value");

        builder.OpenElement(5, "option");
        builder.AddAttribute(6, "value", "Entrenador");
        builder.AddContent(7, "Entrenador");
        builder.CloseElement();

        builder.OpenElement(8, "option");
        builder.AddAttribute(9, "value", "Nadador");
        builder.AddContent(10, "Nadador");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddTextField(
        RenderTreeBuilder builder,
        int sequence,
        string label,
        string? type,
        string placeholder,
        string? value,
        Action<string?> setValue,
        Expression<Func<string?>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, label);
        builder.OpenComponent<InputText>(2);
        // type and placeholder are not InputText parameters; they land in its captured extra
        // attributes and are copied onto the rendered input. With null, no type is passed.
        if (type is not null)
        {
            builder.AddComponentParameter(3, "type", type);
        }
        builder.AddComponentParameter(4, "placeholder", placeholder);
        builder.AddComponentParameter(5, "Value", value);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        // InputText uses the expression to identify the model field, which lets validation
        // messages and CSS state attach to the right property.
        builder.AddComponentParameter(7, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddPasswordField(
        RenderTreeBuilder builder,
        int sequence,
        string label,
        bool visible,
        Action toggle,
        string? value,
        Action<string?> setValue,
        Expression<Func<string?>> valueExpression)
    {
        // Used for both title and aria-label, so the tooltip and the screen-reader text always
        // describe the next action.
        var visibilityText = visible ? "Ocultar contraseña" : "Mostrar contraseña";

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, label);
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "password-input-wrapper");

        builder.OpenComponent<InputText>(4);
        // Flipping the flag switches the input between masked and plain text without changing its
        // bound value.
        builder.AddComponentParameter(5, "type", visible ? "text" : "password");
        builder.AddComponentParameter(6, "placeholder", "password");
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(9, "ValueExpression", valueExpression);
        builder.CloseComponent();

        builder.OpenElement(10, "button");
        // type="button" keeps the eye toggle from submitting the enclosing form.
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "password-visibility-button");
        // Because the callback targets this component, a click flips the flag and triggers a
        // re-render, which swaps the input type and the icon.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, toggle));
        builder.AddAttribute(14, "title", visibilityText);
        builder.AddAttribute(15, "aria-label", visibilityText);
        builder.OpenElement(16, "i");
        builder.AddAttribute(17, "class", "fa-solid " + (visible ? "fa-eye-slash" : "fa-eye"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private async Task SubmitAsync()
    {
        // Returns before the service call and before busy is set; once the handler finishes, the
        // component re-renders and shows the error.
        if (model.Password != model.ConfirmPassword)
        {
            error = "Las contraseñas no coinciden.";
            return;
        }

        // These are set before the first await, so the render that happens when the handler yields
        // shows a disabled "Creando..." button and no old alerts.
        busy = true;
        error = null;
        message = null;

        try
        {
            var response = await Auth.RegisterAsync(
                new RegisterRequest(
                    model.UserName,
                    model.Email,
                    model.Password,
                    model.Role,
                    model.InvitadoPor));

            if (response.Success)
            {
                message = "Cuenta creada. Revisa tu correo para confirmarla. Te redireccionaremos al inicio de sesión en 15 segundos.";
                // Forces the success text onto the screen before the 15-second wait. busy is still
                // true during the wait, so the button stays disabled.
                StateHasChanged();
                await Task.Delay(TimeSpan.FromSeconds(15));

                // replace: true swaps the current history entry, so Back does not return to the
                // filled-in form. forceLoad false keeps navigation client-side.
                Navigation.NavigateTo("/login", forceLoad: false, replace: true);
            }
            else
            {
                error = response.ErrorMessage;
            }
        }
        catch (Exception ex)
        {
            // Any failure thrown during registration, including transport errors, is shown to the
            // user through its exception message.
            error = ex.Message;
        }
        finally
        {
            // Runs on every path after the try, including after the delayed navigation, so the
            // button is re-enabled whenever the page is still shown.
            busy = false;
        }
    }

    private void TogglePasswordVisibility()
    {
        showPassword = !showPassword;
    }

    private void ToggleConfirmPasswordVisibility()
    {
        showConfirmPassword = !showConfirmPassword;
    }

    /// <summary>
    /// DataAnnotationsValidator reads these attributes. Role and InvitadoPor carry none, so they
    /// are never validated and InvitadoPor is sent as null if it is left untouched.
    /// </summary>
    private sealed class RegisterModel
    {
        [Required]
        public string UserName { get; set; } = string.Empty;

        [Required]
        [EmailAddress]
        public string Email { get; set; } = string.Empty;

        [Required]
        [MinLength(8)]
        public string Password { get; set; } = string.Empty;

        [Required]
        public string ConfirmPassword { get; set; } = string.Empty;

        public string Role { get; set; } = "Entrenador";
        public string? InvitadoPor { get; set; }
    }
}
