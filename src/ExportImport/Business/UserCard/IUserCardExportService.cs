namespace GALREVAN.SLibrary.ExportImport.Business.UserCard;

/// <summary>Registered by RegisterSLibraryExportComponents; no caller here uses a member of it yet.</summary>
public interface IUserCardExportService
{
}
