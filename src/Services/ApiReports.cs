/*
 * Immutable positional records that shape report data: a dashboard summary that nests per-day
 * totals with their work breakdowns, plus recent sessions, and a daily report that groups label
 * and quantity metrics into five categories.
 */
namespace Welrorix.Services;

public sealed record ApiDashboard(
    int SessionsMonth,
    int ActiveStudents,
    double WeeklyDistance,
    double MonthlyDistance,
    double AttendancePercent,
    IReadOnlyList<ApiDashboardDay> Days,
    IReadOnlyList<ApiDashboardRecentSession> RecentSessions);

/// <summary>
/// TotalMeters is stored on its own, and nothing here ties it to the sum of Works.
/// </summary>
public sealed record ApiDashboardDay(
    DateTime Date,
    double TotalMeters,
    IReadOnlyList<ApiDashboardWork> Works);

public sealed record ApiDashboardWork(
    string Label,
    double Meters);

public sealed record ApiDashboardRecentSession(
    int Id,
    string Team,
    DateTime Date,
    double Meters);

/// <summary>
/// A label and quantity pair used by all five metric lists in ApiDailyReport.
/// </summary>
public sealed record ApiReportMetric(
    string Label,
    double Quantity);

public sealed record ApiDailyReport(
    DateTime Date,
    double Total,
    IReadOnlyList<ApiReportMetric> Styles,
    IReadOnlyList<ApiReportMetric> Equipment,
    IReadOnlyList<ApiReportMetric> Intensities,
    IReadOnlyList<ApiReportMetric> SeriesTypes,
    IReadOnlyList<ApiReportMetric> Works);
