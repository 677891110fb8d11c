/*
 * Implements ICatalogExportService, which declares no members, and adds none.
 */
namespace GALREVAN.SLibrary.Export.Business.Catalog;

public class CatalogExportService : ICatalogExportService
{
}
