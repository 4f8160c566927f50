/*
 * Renders the sign-in form, bound to a private LoginModel, inside an EditForm with DataAnnotations
 * validation. A valid submit builds a LoginRequest and passes it to AuthService.LoginAsync, which
 * returns success, a message and an optional response. On failure the message is shown above the
 * form. On success the user goes to the home page if the profile is complete, otherwise to the
 * profile page. The busy flag disables the submit button and changes its caption while the call
 * runs.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Welrorix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace Welrorix.Components.Pages;

[Route("/login")]
public class Login : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;

    /// <summary>
    /// A single instance for the component's lifetime; EditForm validates it, and the ValueChanged
    /// callbacks write into it.
    /// </summary>
    private readonly LoginModel model = new();
    private string? error;
    private bool busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-page-shell");
        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "auth-card");
        builder.AddMarkupContent(4,
            "<div class=\"auth-brand\">" +
            "<img class=\"auth-brand-logo\" src=\"images/logochico.png\" alt=\"Logo de Welrorix\">\n" +
            "<span>Welrorix</span>" +
            "</div>\n");
        builder.AddMarkupContent(5, "<h1>Bienvenido de nuevo</h1>\n");
        builder.AddMarkupContent(6, "<p class=\"auth-muted\">Inicia sesión para continuar.</p>");

        if (!string.IsNullOrWhiteSpace(error))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "alert alert-danger");
            builder.AddAttribute(9, "role", "alert");
            builder.AddContent(10, error);
            builder.CloseElement();
        }

        builder.OpenComponent<EditForm>(11);
        builder.AddAttribute(12, "Model", model);
        // Fires only after the validator finds no errors, so SubmitAsync never runs with an empty
        // required field.
        builder.AddAttribute(13, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SubmitAsync));
        // The fragment ignores the EditContext it is given and renders the fields from the
        // component's own model.
        builder.AddAttribute(14, "ChildContent", (RenderFragment<EditContext>)(_ => RenderFormFields));
        builder.CloseComponent();

        builder.AddMarkupContent(15,
            "\n<p class=\"auth-footer-text\">\n" +
            "¿Aún no tienes una cuenta?\n" +
            "<a href=\"register\">Regístrate</a></p>");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFormFields(RenderTreeBuilder builder)
    {
        // Hooks the [Required] attributes on LoginModel into the form's validation.
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "auth-form");

        builder.OpenElement(3, "label");
        builder.AddContent(4, "\nUsuario o correo electrónico\n");
        builder.OpenComponent<InputText>(5);
        builder.AddAttribute(6, "Value", model.UserNameOrEmail);
        builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { model.UserNameOrEmail = value; }));
        // ValueExpression names the bound field so the InputText and the matching
        // ValidationMessage report errors for the same property.
        builder.AddAttribute(8, "ValueExpression", (Expression<Func<string>>)(() => model.UserNameOrEmail));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<ValidationMessage<string>>(9);
        builder.AddAttribute(10, "For", (Expression<Func<string>>)(() => model.UserNameOrEmail));
        builder.CloseComponent();

        builder.OpenElement(11, "label");
        builder.AddContent(12, "\nContraseña\n");
        builder.OpenComponent<InputText>(13);
        // InputText passes unknown attributes through to its input element, which turns this field
        // into a password box.
        builder.AddAttribute(14, "type", "password");
        builder.AddAttribute(15, "Value", model.Password);
        builder.AddAttribute(16, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { model.Password = value; }));
        builder.AddAttribute(17, "ValueExpression", (Expression<Func<string>>)(() => model.Password));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<ValidationMessage<string>>(18);
        builder.AddAttribute(19, "For", (Expression<Func<string>>)(() => model.Password));
        builder.CloseComponent();

        builder.OpenElement(20, "label");
        builder.AddAttribute(21, "class", "auth-check");
        builder.OpenComponent<InputCheckbox>(22);
        builder.AddAttribute(23, "Value", model.RememberMe);
        builder.AddAttribute(24, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { model.RememberMe = value; }));
        builder.AddAttribute(25, "ValueExpression", (Expression<Func<bool>>)(() => model.RememberMe));
        builder.CloseComponent();
        builder.AddContent(26, "\nMantener la sesión iniciada en este dispositivo\n");
        builder.CloseElement();

        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", "adminator-primary-button auth-submit");
        builder.AddAttribute(29, "type", "submit");
        // Disables the button while the login call is pending, so a second submit cannot start.
        builder.AddAttribute(30, "disabled", busy);
        builder.AddContent(31, busy ? "Ingresando..." : "Iniciar sesión");
        builder.CloseElement();

        builder.CloseElement();
    }

    private async Task SubmitAsync()
    {
        // Set before the await; the component re-renders during the call, so the disabled button
        // and the "Ingresando..." caption show at once.
        busy = true;
        error = null;

        try
        {
            var loginRequest = new LoginRequest(
                UserNameOrEmail: model.UserNameOrEmail,
                Password: model.Password,
                RememberMe: model.RememberMe);

            var (success, message, loginResponse) = await Auth.LoginAsync(loginRequest);

            if (!success)
            {
                error = message;
                return;
            }

            // A null response or a ProfileCompleted of false both send the user to /perfil. The
            // NavigateTo arguments are forceLoad false and replace false.
            var destination = loginResponse?.ProfileCompleted == true ? "/" : "/perfil";
            Navigation.NavigateTo(destination, false, false);
        }
        catch (Exception ex)
        {
            // The raw exception message is shown in the alert.
            error = ex.Message;
        }
        finally
        {
            // Reset on every path, including after a successful navigation.
            busy = false;
        }
    }

    private sealed class LoginModel
    {
        /// <summary>
        /// RequiredAttribute rejects empty and whitespace-only strings, so the empty-string default
        /// fails validation until the user types something.
        /// </summary>
        [Required]
        public string UserNameOrEmail { get; set; } = string.Empty;

        [Required]
        public string Password { get; set; } = string.Empty;

        public bool RememberMe { get; set; }
    }
}
