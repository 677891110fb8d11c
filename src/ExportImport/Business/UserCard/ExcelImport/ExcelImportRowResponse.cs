/*
 * One imported row as callers see it: raw cell texts, user name, status, error and fee, without
 * the parsed dates or ids.
 */
namespace GALREVAN.SLibrary.ExportImport.Business.UserCard.ExcelImport;

public record ExcelImportRowResponse(
    int RowNumber,
    string Code,
    string Name,
    string BirthdayText,
    string Street,
    string PhoneNumber,
    string IssueDateText,
    string ExpiredDateText,
    string ReaderTypeText,
    string UserName,
    string Status,
    string? Error,
    decimal? AccountCreationFee);
