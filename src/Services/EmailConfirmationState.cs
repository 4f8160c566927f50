using System;

namespace Welrorix.Services;

/// <summary>
/// Estado en memoria compartido entre pantallas que indica si el último
/// correo registrado quedó confirmado.
/// </summary>
public static class EmailConfirmationState
{
    /// <summary>
    /// True desde que se marca la confirmación hasta que se consume.
    /// </summary>
    public static bool Pending { get; private set; }

    /// <summary>
    /// Se dispara cada vez que el estado cambia.
    /// </summary>
    public static event Action? Changed;

    /// <summary>Marca como confirmado el último correo registrado.</summary>
    public static void MarkConfirmed()
    {
        Pending = true;
        // Fires on every call, even if Pending did not change; handlers of this static event stay
        // referenced until removed.
        Changed?.Invoke();
    }

    /// <summary>Consume el estado (lo deja en false).</summary>
    public static void Clear()
    {
        Pending = false;
        Changed?.Invoke();
    }
}
