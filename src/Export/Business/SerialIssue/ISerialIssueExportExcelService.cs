/*
 * Declares the serial issue Excel export contract: given an application id, a filter and the
 * requesting user, it asynchronously returns a stream or null.
 */
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Export.Business.SerialIssue.Model;

namespace GALREVAN.SLibrary.Export.Business.SerialIssue;

public interface ISerialIssueExportExcelService
{
    Task<MemoryStream?> ExportSerialIssues(
        Guid applicationId,
        SerialIssueExportFilterModel filterModel,
        RequestUser actor);
}
