using GALREVAN.Framework.Business;

namespace GALREVAN.SLibrary.ExportImport.Business.UserCard.ExcelImport;

/// <summary>
/// Imports reader cards from an Excel file: upload, background validation, confirmation and
/// background import. Hangfire enqueues ValidateAsync and ProcessAsync through this interface.
/// </summary>
public interface IUserCardExcelImportService
{
    Task<ExcelImportBatchResponse> StartAsync(Guid applicationId, Guid libraryId, string fileName, byte[] file, RequestUser actor);

    Task<ExcelImportBatchResponse> GetAsync(Guid applicationId, Guid batchId, RequestUser actor);

    Task<ExcelImportRowsResponse> GetRowsAsync(Guid applicationId, Guid batchId, string? status, int page, int pageSize, RequestUser actor);

    Task ValidateAsync(Guid applicationId, Guid batchId, RequestUser actor, CancellationToken cancellationToken);

    Task<ExcelImportBatchResponse> ConfirmAsync(Guid applicationId, Guid batchId, RequestUser actor);

    Task ProcessAsync(Guid applicationId, Guid batchId, RequestUser actor, CancellationToken cancellationToken);

    Task<byte[]> ExportErrorsAsync(Guid applicationId, Guid batchId, RequestUser actor);
}
