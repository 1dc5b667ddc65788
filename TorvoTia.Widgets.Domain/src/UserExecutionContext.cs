/*
 * Describes the user a widget query runs for, with a SQL login, employee, department, company and
 * subordinate ids, and a UTC evaluation time.
 */
namespace TorvoTia.Widgets.Domain;

public sealed record UserExecutionContext
{
    public string SqlLogin { get; init; } = string.Empty;

    public IReadOnlyList<int> EmployeeIds { get; init; } = Array.Empty<int>();

    public IReadOnlyList<int> DepartmentIds { get; init; } = Array.Empty<int>();

    public IReadOnlyList<int> CompanyIds { get; init; } = Array.Empty<int>();

    public IReadOnlyList<int> SubordinateEmployeeIds { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Taken when the record is created unless an initializer sets it.
    /// </summary>
    public DateTime EvaluatedAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Each Has flag is true only when its list holds an id, so all are false with the default
    /// empty lists.
    /// </summary>
    public bool HasEmployee => EmployeeIds.Count > 0;

    public bool HasDepartments => DepartmentIds.Count > 0;

    public bool HasCompanies => CompanyIds.Count > 0;
}
