/*
 * Declares four private immutable records nested in the Entrenamientos component, each compared by
 * value and usable only inside that class.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Welrorix.Services;
using Microsoft.JSInterop;

namespace Welrorix.Components.Pages;

public partial class Entrenamientos : ComponentBase, IAsyncDisposable
{
    private sealed record GroupSummary(string Nombre, int Metros, double Segundos, bool Todos);
    /// <summary>
    /// Start and End are stored as given, without any order or range check.
    /// </summary>
    private sealed record EditorSelection(int Start, int End, string Text);
    private sealed record GroupSuggestion(ApiGroup Group, bool IsPechistas, string Label);
    private sealed record GraphItem(string Nombre, int Metros);
}
