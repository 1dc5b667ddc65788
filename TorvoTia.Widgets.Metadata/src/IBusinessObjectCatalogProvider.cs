/*
 * Declares how a BusinessObjectCatalog is built from a connection input and an already loaded
 * metadata catalog.
 */
using Microsoft.Data.SqlClient;
using TorvoTia.Widgets.Connection;
using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Metadata;

public interface IBusinessObjectCatalogProvider
{
    Task<BusinessObjectCatalog> BuildAsync(
        ConnectionInput input,
        TorvoTiaMetadataCatalog metadata,
        CancellationToken cancellationToken = default);
}
