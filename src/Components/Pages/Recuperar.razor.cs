/*
 * Renders a static password-recovery card at /recuperar with an email field, a submit button and a
 * link back to login. The email input is plain markup with no binding, and the component has no
 * fields, injected services or handlers, so nothing here reads the entered address.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace Welrorix.Components.Pages;
[Route("/recuperar")]
public class Recuperar : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-page-shell");
        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "auth-card");
        builder.AddMarkupContent(4, "<div class=\"auth-brand\"><span class=\"adminator-logo-mark\">E</span>\r\n            <span>Welrorix</span></div>\r\n        ");
        builder.AddMarkupContent(5, "<h1>Recuperar contraseña</h1>\r\n        ");
        builder.AddMarkupContent(6, "<p class=\"auth-muted\">Te enviaremos instrucciones para recuperar el acceso a tu cuenta.</p>\r\n        ");
        builder.OpenElement(7, "form");
        builder.AddAttribute(8, "class", "auth-form");
        // Suppresses the browser's default form submission, so pressing the button or Enter does
        // not reload or navigate the page.
        builder.AddEventPreventDefaultAttribute(9, "onsubmit", true);
        builder.AddMarkupContent(10, "<label>\r\n                Correo electrónico\r\n                <input type=\"email\" placeholder=\"usuario@correo.example\"></label>\r\n            ");
        builder.AddMarkupContent(11, "<button class=\"adminator-primary-button auth-submit\" type=\"submit\">\r\n                Enviar instrucciones\r\n            </button>");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n        ");
        // The relative href login resolves against the document's base URI.
        builder.AddMarkupContent(13, "<p class=\"auth-footer-text\"><a href=\"login\">Volver al inicio de sesión</a></p>");
        builder.CloseElement();
        builder.CloseElement();
    }
}
