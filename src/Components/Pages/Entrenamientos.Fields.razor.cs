/*
 * Holds the private state of the Entrenamientos Blazor component. It keeps the ids of the chosen
 * team, folder, course, session and saved work, and flags for editing, writing, saving, view-only
 * and observing. It also holds the loaded session detail and active configuration with their
 * edited intensity, type, style and work ids, the editor element and its .NET reference, messages
 * and popups, session date filters, and the sessions that actions target.
 */
using Welrorix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Security.Cryptography;
using System.Text.Json;

namespace Welrorix.Components.Pages;

public partial class Entrenamientos : ComponentBase, IAsyncDisposable
{
    private bool showModelSeriesMenu;
    private int teamId;
    private int folderId;
    private int courseId;
    private int sessionId;
    private int selectedSavedWorkId;
    private bool editing;
    private bool writingMode;
    private bool saving;
    private bool viewOnly;
    private bool observingMode;
    private bool useDefaultTrainingFont;
    private bool loadingDetail;
    private ApiSessionDetail? selectedDetail;
    private ApiConfiguration? activeConfiguration;
    private int configurationIntensityId;
    private int configurationTypeId;
    private int configurationStyleId;
    private int configurationWorkId;
    private double configurationStep = 0.25;
    private bool showConfigurationEditor;
    private bool savingConfiguration;
    private float SerieDistancia = 1f;
    private double duracionSerie = 15;
    private ElementReference editor;
    /// <summary>
    /// Null until a reference is created; a DotNetObjectReference keeps this component reachable
    /// from JavaScript until it is disposed.
    /// </summary>
    private DotNetObjectReference<Entrenamientos>? editorReference;
    private bool showWorkSuggestions;
    private bool showGroupSuggestions;
    private string? error;
    private string? message;
    private bool showSaveSuccessPopup;
    private bool showSessionFilters;
    private DateTime? sessionFilterFrom;
    private DateTime? sessionFilterTo;
    private string? activeReportView;
    private ApiSession? sessionPendingDeletion;
    private ApiSession? sessionActionTarget;
}
