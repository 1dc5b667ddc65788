/*
 * Works out which employees, departments, companies and subordinate employees belong to the SQL
 * login of a connection. It first picks the org-structure classes and reference attributes from
 * the business-object catalog by name markers. It then opens a connection, reads ORIGINAL_LOGIN()
 * and runs one generated query of chained CTEs that returns (Kind, Id) rows. The rows are sorted
 * into four sets by kind and returned as ascending arrays, together with the login and the UTC
 * evaluation time.
 */
using Microsoft.Data.SqlClient; using TorvoTia.Widgets.Connection; using TorvoTia.Widgets.Domain; using System.Text; namespace TorvoTia.Widgets.Metadata;
public sealed class SqlUserExecutionContextResolver:IUserExecutionContextResolver
{
 private readonly SqlServerConnectionStringFactory _connectionStringFactory;
 public SqlUserExecutionContextResolver(SqlServerConnectionStringFactory connectionStringFactory)=>_connectionStringFactory=connectionStringFactory;
 public async Task<UserExecutionContext> ResolveAsync(ConnectionInput input,BusinessObjectCatalog catalog,CancellationToken cancellationToken=default)
 {
  // The mapping is built before the connection is created, so a catalog without the required
  // classes or references throws InvalidOperationException without touching the database.
  var mapping=OrganizationStructureMapping.Create(catalog); await using var connection=new SqlConnection(_connectionStringFactory.Create(input));
  // The login is read by a separate query only so it can be returned; the main query resolves the
  // same login itself through ORIGINAL_LOGIN() in SQL.
  await connection.OpenAsync(cancellationToken); var login=await ReadOriginalLoginAsync(connection,cancellationToken);
  await using var command=new SqlCommand(BuildSql(mapping),connection){CommandTimeout=30}; await using var reader=await command.ExecuteReaderAsync(cancellationToken);
  var employees=new HashSet<int>();var departments=new HashSet<int>();var companies=new HashSet<int>();var subordinates=new HashSet<int>();
  // Column 0 is the kind label and column 1 the id. Rows with a null id are skipped, and unknown
  // kinds are ignored. Convert.ToInt32 accepts whatever numeric type the mapped column yields, and
  // the sets drop any repeated id.
  while(await reader.ReadAsync(cancellationToken)){if(reader.IsDBNull(1))continue;int id=Convert.ToInt32(reader.GetValue(1));switch(reader.GetString(0)){case "Employee":employees.Add(id);break;case "Department":departments.Add(id);break;case "Company":companies.Add(id);break;case "Subordinate":subordinates.Add(id);break;}}
  // Order() sorts each set ascending, so ids 7 and 3 become [3, 7].
  return new UserExecutionContext{SqlLogin=login,EmployeeIds=employees.Order().ToArray(),DepartmentIds=departments.Order().ToArray(),CompanyIds=companies.Order().ToArray(),SubordinateEmployeeIds=subordinates.Order().ToArray(),EvaluatedAtUtc=DateTime.UtcNow};
 }
 /// <summary>
 /// Convert.ToString turns a null scalar into an empty string, so the login is never null.
 /// </summary>
 private static async Task<string> ReadOriginalLoginAsync(SqlConnection connection,CancellationToken cancellationToken){await using var command=new SqlCommand("SELECT CONVERT(nvarchar(256), ORIGINAL_LOGIN());",connection);return Convert.ToString(await command.ExecuteScalarAsync(cancellationToken))??string.Empty;}
 private static string BuildSql(OrganizationStructureMapping map)
 {
  // EmployeeIds holds the non-null EmployeeID values of the _STUsers rows whose Name equals the
  // current login. Every later CTE builds on it.
  var sql=new StringBuilder("WITH EmployeeIds AS\n(\n    SELECT DISTINCT U.[EmployeeID] AS [Id]\n    FROM [dbo].[_STUsers] AS U\n    WHERE U.[Name] = ORIGINAL_LOGIN()\n      AND U.[EmployeeID] IS NOT NULL\n),\nDepartmentIds AS\n(");
  // DepartmentIds takes the departments of positions held by those employees and unions in the
  // departments they manage. The position's employee and department attributes are joined on
  // ObjectID, so they may sit in different physical tables.
  sql.Append("\n    SELECT DISTINCT posDept.").Append(Column(map.PositionDepartment)).Append(" AS [Id]\n    FROM ").Append(Table(map.PositionEmployee)).Append(" AS posEmp\n")
   .Append("    INNER JOIN ").Append(Table(map.PositionDepartment)).Append(" AS posDept ON posDept.[ObjectID] = posEmp.[ObjectID]\n")
   .Append("    INNER JOIN EmployeeIds AS e ON e.[Id] = posEmp.").Append(Column(map.PositionEmployee)).Append("\n")
   .Append("    WHERE posDept.").Append(Column(map.PositionDepartment)).Append(" IS NOT NULL\n")
   .Append("    UNION\n    SELECT DISTINCT deptManager.[ObjectID] AS [Id]\n    FROM ").Append(Table(map.DepartmentManager)).Append(" AS deptManager\n")
   .Append("    INNER JOIN EmployeeIds AS e ON e.[Id] = deptManager.").Append(Column(map.DepartmentManager)).Append("\n")
   .Append("),\nCompanyIds AS\n(\n");
  // Both company sources are optional because the company class and its references are only looked
  // for with TryFind methods.
  var companyParts=new List<string>();
  if(map.DepartmentCompany is {} departmentCompany)companyParts.Add($"SELECT DISTINCT deptCompany.{Column(departmentCompany)} AS [Id] FROM {Table(departmentCompany)} AS deptCompany INNER JOIN DepartmentIds AS d ON d.[Id] = deptCompany.[ObjectID] WHERE deptCompany.{Column(departmentCompany)} IS NOT NULL");
  if(map.CompanyManager is {} companyManager)companyParts.Add("SELECT DISTINCT companyManager.[ObjectID] AS [Id] FROM "+Table(companyManager)+" AS companyManager INNER JOIN EmployeeIds AS e ON e.[Id] = companyManager."+Column(companyManager));
  // With no company references, a SELECT that returns no rows keeps the CompanyIds CTE valid for
  // the final UNION ALL.
  sql.Append(companyParts.Count==0?"SELECT CAST(NULL AS int) AS [Id] WHERE 1 = 0":string.Join("\nUNION\n",companyParts));
  // ManagedDepartments are the departments whose manager is the user. SubordinateIds are the
  // employees on positions in those departments, minus the user. For example, if the user is
  // employee 3 and manages department 5, and department 5 has positions held by 3 and 8, the
  // subordinates are {8}.
  sql.Append("\n),\nManagedDepartments AS\n(\n    SELECT DISTINCT manager.[ObjectID] AS [Id]\n    FROM ").Append(Table(map.DepartmentManager)).Append(" AS manager\n")
   .Append("    INNER JOIN EmployeeIds AS me ON me.[Id] = manager.").Append(Column(map.DepartmentManager)).Append("\n),\nSubordinateIds AS\n(\n    SELECT DISTINCT positionEmployee.").Append(Column(map.PositionEmployee)).Append(" AS [Id]\n    FROM ").Append(Table(map.PositionEmployee)).Append(" AS positionEmployee\n")
   .Append("    INNER JOIN ").Append(Table(map.PositionDepartment)).Append(" AS positionDepartment ON positionDepartment.[ObjectID] = positionEmployee.[ObjectID]\n")
   .Append("    INNER JOIN ManagedDepartments AS managed ON managed.[Id] = positionDepartment.").Append(Column(map.PositionDepartment)).Append("\n")
   .Append("    WHERE positionEmployee.").Append(Column(map.PositionEmployee)).Append(" IS NOT NULL AND NOT EXISTS (SELECT 1 FROM EmployeeIds AS me WHERE me.[Id] = positionEmployee.").Append(Column(map.PositionEmployee)).Append(")\n")
   .Append(")\nSELECT N'Employee' AS [Kind], [Id] FROM EmployeeIds\nUNION ALL\nSELECT N'Department', [Id] FROM DepartmentIds\nUNION ALL\nSELECT N'Company', [Id] FROM CompanyIds\nUNION ALL\nSELECT N'Subordinate', [Id] FROM SubordinateIds;");
  return sql.ToString();
 }
 /// <summary>
 /// The schema and the table name are bracket-quoted separately, so a dot inside either one stays
 /// part of that name.
 /// </summary>
 private static string Table(BusinessAttributeDefinition attribute)=>Quote(attribute.PhysicalTable.Schema)+"."+Quote(attribute.PhysicalTable.Name);
 private static string Column(BusinessAttributeDefinition attribute)=>Quote(attribute.PhysicalColumn.Name);
 /// <summary>
 /// A closing bracket is doubled inside the quotes, so a]b becomes [a]]b].
 /// </summary>
 private static string Quote(string identifier)=>"["+identifier.Replace("]","]]",StringComparison.Ordinal)+"]";
 /// <summary>
 /// Holds the chosen reference attributes. The first three are required, and the company ones are
 /// null when the company class or its reference was not found.
 /// </summary>
 private sealed record OrganizationStructureMapping(BusinessAttributeDefinition PositionEmployee,BusinessAttributeDefinition PositionDepartment,BusinessAttributeDefinition DepartmentManager,BusinessAttributeDefinition? DepartmentCompany,BusinessAttributeDefinition? CompanyManager)
 {
  public static OrganizationStructureMapping Create(BusinessObjectCatalog catalog){
   // The markers are case-insensitive substrings matched against metadata names. Company is looked
   // up with TryFindClass, so a catalog without a company class still resolves.
   var employee=FindClass(catalog,"сотрудник","employee");var department=FindClass(catalog,"подраздел","department","division");var company=TryFindClass(catalog,"фирм","компан","company","organization","organisation");var position=FindClass(catalog,"должност","position","post");
   return new OrganizationStructureMapping(
    FindReference(position,employee,"сотрудник","employee","работник"),
    FindReference(position,department,"подраздел","department","division"),
    FindReference(department,employee,"руковод","началь","manager","chief"),
    company is null?null:TryFindReference(department,company,"фирм","компан","company","organization"),
    company is null?null:TryFindReference(company,employee,"руковод","директор","manager","chief"));
  }
  private static BusinessObjectDefinition FindClass(BusinessObjectCatalog catalog,params string[] markers)=>TryFindClass(catalog,markers)??throw new InvalidOperationException("Не удалось определить класс оргструктуры: "+string.Join(" / ",markers)+".");
  /// <summary>
  /// Only mapped objects are scored, one point per marker found in the name. The highest score
  /// wins, and ties go to the lowest Id. A name that contains both "department" and "division"
  /// scores 2 and beats a name that contains only one of them.
  /// </summary>
  private static BusinessObjectDefinition? TryFindClass(BusinessObjectCatalog catalog,params string[] markers)=>catalog.Objects.Where(static item=>item.IsMapped).Select(item=>new{item,score=markers.Count(marker=>Contains(item.Metadata.Name,marker))}).Where(static item=>item.score>0).OrderByDescending(static item=>item.score).ThenBy(static item=>item.item.Metadata.Id).Select(static item=>item.item).FirstOrDefault();
  /// <summary>
  /// The candidates are the mapped attributes that reference the target class. Markers only rank
  /// them, so an attribute that matches no marker is still returned if it is the only reference.
  /// </summary>
  private static BusinessAttributeDefinition? TryFindReference(BusinessObjectDefinition source,BusinessObjectDefinition target,params string[] markers)=>source.Attributes.Where(item=>item.IsMapped&&item.Metadata.ReferenceClassId==target.Metadata.Id).OrderByDescending(item=>markers.Count(marker=>Contains(item.Metadata.Name,marker))).ThenBy(item=>item.Metadata.Id).FirstOrDefault();
  /// <summary>
  /// Same ranking as TryFindReference, but it throws when the source has no mapped attribute that
  /// references the target.
  /// </summary>
  private static BusinessAttributeDefinition FindReference(BusinessObjectDefinition source,BusinessObjectDefinition target,params string[] preferredMarkers)=>source.Attributes.Where(item=>item.IsMapped&&item.Metadata.ReferenceClassId==target.Metadata.Id).Select(item=>new{item,score=preferredMarkers.Count(marker=>Contains(item.Metadata.Name,marker))}).OrderByDescending(item=>item.score).ThenBy(item=>item.item.Metadata.Id).Select(item=>item.item).FirstOrDefault()??throw new InvalidOperationException($"Не найдено ссылочное поле «{source.Metadata.Name}» → «{target.Metadata.Name}» в метаданных TorvoTia.");
  /// <summary>
  /// Uses an ordinal comparison that ignores case.
  /// </summary>
  private static bool Contains(string value,string marker)=>value.Contains(marker,StringComparison.OrdinalIgnoreCase);
 }
}
