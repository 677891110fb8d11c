namespace GALREVAN.SLibrary.ExcelFlow.Business;

/// <summary>Registered by RegisterSLibraryExportComponents; no caller here uses a member of it yet.</summary>
public interface IReaderCardService
{
}
