/*
 * Positional record that bundles a read-only list of import row responses with total-record, page
 * and page-size values.
 */
using System.Collections.Generic;

namespace GALREVAN.SLibrary.ExportImport.Business.UserCard.ExcelImport
{
    public record ExcelImportRowsResponse(
        IReadOnlyList<ExcelImportRowResponse> Content, 
        int TotalRecords,
        int CurrentPage, 
        int PageSize);
}
