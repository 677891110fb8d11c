/*
 * One export row holding a catalog's Mfn, name, year and issue count.
 */
namespace GALREVAN.SLibrary.Export.Business.SerialIssue.Model;

public class SerialIssueExportResult
{
    public string? Mfn { get; set; }
    public string? Name { get; set; }
    public string? PublishedYear { get; set; }
    public int? NumberVolumn { get; set; }
}
