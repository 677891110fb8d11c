/*
 * Plain data with no logic, mapped by SLibraryDbContext to a table of import batches. It holds
 * ids, a file name, a status string, optional file bytes, five int counts, a checkpoint, an error
 * and two dates. Status starts as "Pending" and FileName as empty.
 */
namespace GALREVAN.SLibrary.Entities;

/// <summary>One uploaded reader-card file; a row of [dbo].[ReaderExcelImportBatches].</summary>
public class ReaderExcelImportBatch
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public Guid LibraryId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string Status { get; set; } = "Pending";
    public byte[]? ProtectedFile { get; set; }
    public int Total { get; set; }
    public int Valid { get; set; }
    public int Invalid { get; set; }
    public int Success { get; set; }
    public int Failed { get; set; }
    public int Checkpoint { get; set; }
    public string? Error { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? CompletedDate { get; set; }
}
