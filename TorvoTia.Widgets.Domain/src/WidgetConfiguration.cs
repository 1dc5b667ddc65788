/*
 * Enumerations shared by widget configuration, covering filtering, relative periods, presentation,
 * aggregation, lifecycle and connection testing.
 */
namespace TorvoTia.Widgets.Domain;

/// <summary>
/// The shown JSON options add no string enum converter, so these values are stored as numbers and
/// reordering members would change what saved configurations mean.
/// </summary>
public enum WidgetFilterOperator
{
    Equals,
    NotEquals,
    GreaterThan,
    LessThan,
    Contains,
    Between,
    IsNull,
    IsNotNull,
    /// <summary>
    /// Today, CurrentWeek and CurrentMonth are older operators; the JSON compatibility layer maps
    /// them to a relative period of Day, Week or Month.
    /// </summary>
    Today,
    CurrentWeek,
    CurrentMonth
}

// Источник значения для каждого фильтра.
public enum WidgetFilterValueSource
{
    Literal,
    RelativePeriod,
    CurrentUser,
    CurrentUserDepartment,
    CurrentUserCompany,
    ExternalParameter,
    CurrentUserSubordinates
}

public enum WidgetRelativePeriod
{
    /// <summary>
    /// With a RelativePeriod source, None is replaced from a legacy operator; if that also gives
    /// None, the filter falls back to Literal.
    /// </summary>
    None,
    Day,
    Week,
    Month,
    Quarter,
    Year
}

public enum WidgetTextAlignment
{
    Left,
    Center,
    Right
}

public enum WidgetLifecycleState
{
    Available,
    Working,
    Trash
}

public enum WidgetValueCalculationKind
{
    Mathematics,
    SqlFunction,
    LegacyTotal
}

public enum WidgetNumberFormat
{
    Number,
    Currency,
    Percent,
    Custom
}

public enum WidgetTheme
{
    Light,
    Dark,
    Blue,
    Green
}

public enum NumberAggregate
{
    Count,
    Sum,
    Average,
    Minimum,
    Maximum
}

public enum WidgetFilterConnector
{
    And,
    Or
}

public enum ConnectionTestStage
{
    OpenConnection,
    Authentication,
    OpenDatabase,
    TorvoTiaDatabaseValidation,
    Completed
}

public enum SqlAuthenticationMode
{
    Windows,
    SqlServer
}

public enum SystemAttributeKind
{
    CreatedAt,
    ModifiedAt,
    CreatedBy,
    ModifiedBy
}

/// <summary>
/// NoBaseline is chosen whenever no previous value exists, before any comparison is made.
/// </summary>
public enum WidgetDynamicsState
{
    NoBaseline,
    Up,
    Down,
    Stable
}

public enum WidgetType
{
    Number,
    Text,
    Status,
    Chart,
    Dynamics,
    List
}
