namespace GALREVAN.SLibrary.Export.Business.Catalog;

/// <summary>Registered by RegisterSLibraryExportComponents; no caller here uses a member of it yet.</summary>
public interface ICatalogExportService
{
}
