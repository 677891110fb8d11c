/*
 * Filter criteria for the serial issue export: pagination plus warehouse, library, receive-date
 * range and record types.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.SLibrary.Export.Business.SerialIssue.Model;

public class SerialIssueExportFilterModel : PaginationRequest
{
    public Guid? WarehouseId { get; set; }

    public DateTime? PublishDateFrom { get; set; }

    public DateTime? PublishDateTo { get; set; }

    public Guid? LibraryId { get; set; }

    public List<string>? Types { get; set; } = null;
}
