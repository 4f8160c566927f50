/*
 * Shows a banner for a signed-in user in the "Entrenador" role whose membership status comes back
 * not active, with a button to renew a trial membership. Status is checked at initialization and
 * again on each authentication change, through a handler that is subscribed there and removed in
 * Dispose. A successful renewal hides the banner and shows a success note. A failed one navigates
 * to the memberships page instead.
 */
using Welrorix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Welrorix.Components.Shared;

public class MembershipAlert : ComponentBase, IDisposable
{
    private bool show;
    private bool renewing;
    private string? message;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (show)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "alert alert-danger membership-expired-alert");
            builder.AddAttribute(2, "role", "alert");
            builder.AddMarkupContent(3, "<span><strong>Tu membresía ha vencido.</strong> Puedes consultar tus datos, pero necesitas renovarla para realizar cambios.</span>");
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "adminator-danger-button");
            builder.AddAttribute(7, "disabled", renewing);
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Renew));
            builder.AddContent(9, renewing ? "Renovando..." : "Renueva aquí");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(message))
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "alert alert-success membership-expired-alert");
            builder.AddAttribute(12, "role", "status");
            builder.AddContent(13, message);
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // The handler is added before the first check and must be removed by Dispose so a disposed
        // component is not kept alive by the provider.
        AuthenticationStateProvider.AuthenticationStateChanged += OnAuthenticationStateChanged;
        await RefreshAsync();
    }

    private void OnAuthenticationStateChanged(Task<AuthenticationState> stateTask)
    {
        // The event can arrive outside the renderer's context, so the work is marshalled through
        // InvokeAsync; a repaint is requested explicitly because this is not a UI event.
        _ = InvokeAsync(async () =>
        {
            try
            {
                await stateTask;
                await RefreshAsync();
            }
            catch
            {
                // A faulted authentication task hides the banner instead of propagating.
                show = false;
            }
            StateHasChanged();
        });
    }

    private async Task RefreshAsync()
    {
        // Resetting first means every early return leaves the banner hidden.
        show = false;
        var state = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        if (state.User.Identity?.IsAuthenticated != true || !state.User.IsInRole("Entrenador"))
            return;

        try
        {
            var status = await Api.GetMembershipStatusAsync();
            show = status is not null && !status.Activa;
        }
        catch
        {
            // Never interrupt the main layout if the membership status cannot be confirmed.
            show = false;
        }
    }

    private async Task Renew()
    {
        // Blocks repeated clicks while a renewal request is in flight.
        if (renewing) return;
        renewing = true;
        try
        {
            try
            {
                await Api.RenewTrialMembershipAsync();
                show = false;
                message = "Tu membresía de prueba fue renovada por un mes.";
            }
            catch
            {
                // Any failure of the renewal call sends the user to the memberships page instead
                // of showing an error.
                Navigation.NavigateTo("/membresias", forceLoad: false);
            }
        }
        finally
        {
            renewing = false;
            // The repaint goes through InvokeAsync so the cleared flag and any new message appear
            // after the awaited call.
            await InvokeAsync(StateHasChanged);
        }
    }

    public void Dispose()
        => AuthenticationStateProvider.AuthenticationStateChanged -= OnAuthenticationStateChanged;

    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private WelrorixApiClient Api { get; set; } = default!;
}
