/*
 * Plain data with no logic, mapped by SLibraryDbContext; a row holds its batch's id in BatchId.
 * Birthday, IssueDate and ExpiredDate each pair a non-null text property with a nullable DateTime.
 * The reader type pairs ReaderTypeText with a nullable id, and Status starts as "Valid".
 */
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Entities;

/// <summary>One reader of an uploaded file; a row of [dbo].[ReaderExcelImportRows].</summary>
public class ReaderExcelImportRow
{
    public Guid Id { get; set; }
    public Guid BatchId { get; set; }
    public Guid ApplicationId { get; set; }
    public int RowNumber { get; set; }
    public string Status { get; set; } = "Valid";
    public string? Error { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string BirthdayText { get; set; } = string.Empty;
    public DateTime? Birthday { get; set; }
    public string Street { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string IssueDateText { get; set; } = string.Empty;
    public DateTime? IssueDate { get; set; }
    public string ExpiredDateText { get; set; } = string.Empty;
    public DateTime? ExpiredDate { get; set; }
    public string ReaderTypeText { get; set; } = string.Empty;
    public Guid? ReaderTypeId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? ProtectedPassword { get; set; }
    public Guid ReaderId { get; set; }
    public Guid UserId { get; set; }
    /// <summary>
    /// In a relational database the column is decimal(18,2), with up to 16 digits before the point
    /// and 2 after; the in-memory provider that the example host uses does not apply it.
    /// </summary>
    [Precision(18, 2)]
    public decimal? AccountCreationFee { get; set; }
}
