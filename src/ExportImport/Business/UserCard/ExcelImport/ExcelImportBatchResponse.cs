/*
 * A positional record giving callers a batch's id, file, library, status, counts, checkpoint and
 * error.
 */
namespace GALREVAN.SLibrary.ExportImport.Business.UserCard.ExcelImport;

public record ExcelImportBatchResponse(
    Guid Id,
    string FileName,
    Guid LibraryId,
    string Status,
    int Total,
    int Valid,
    int Invalid,
    int Success,
    int Failed,
    int Checkpoint,
    string? Error);
