/*
 * Declares how a UserExecutionContext is resolved from a connection input and a previously built
 * BusinessObjectCatalog.
 */
using Microsoft.Data.SqlClient;
using TorvoTia.Widgets.Connection;
using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Metadata;

public interface IUserExecutionContextResolver
{
    Task<UserExecutionContext> ResolveAsync(
        ConnectionInput input, BusinessObjectCatalog catalog, CancellationToken cancellationToken = default);
}
