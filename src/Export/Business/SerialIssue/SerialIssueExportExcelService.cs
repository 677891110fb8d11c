/*
 * Builds an Excel summary of serial issues. ExportSerialIssues gets matching records through
 * GetSerialIssuesAsync, counts them per catalog and receive year, and passes the rows to
 * ExportAsync. GetSerialIssuesAsync turns the filter into metadata queries and runs one paged
 * search. It then loads the full nodes by id, keeping the search order. ExportAsync fills a
 * workbook template from the build output and returns it as a MemoryStream positioned at the
 * start, which the caller must dispose.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Export.Business.SerialIssue.Model;
using GALREVAN.SLibrary.Business.SearchServices;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.NodeMng.Business;
using Syncfusion.XlsIO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace GALREVAN.SLibrary.Export.Business.SerialIssue;

public class SerialIssueExportExcelService : ISerialIssueExportExcelService
{
    private readonly INodeService _nodeService;
    private readonly IFlatNodeService _flatNodeService;
    private readonly ILogger<SerialIssueExportExcelService> _logger;
    private readonly ILibrarySearchService _librarySearchService;
    private readonly IWebHostEnvironment _environment;

    public SerialIssueExportExcelService(
        INodeService nodeService,
        ILogger<SerialIssueExportExcelService> logger,
        IWebHostEnvironment environment,
        IFlatNodeService flatNodeService,
        ILibrarySearchService librarySearchService)
    {
        _nodeService = nodeService;
        _logger = logger;
        _environment = environment;
        _flatNodeService = flatNodeService;
        _librarySearchService = librarySearchService;
    }

    /// <summary>
    /// Each output row stands for one CatalogId and receive-year pair. Mfn and Name come from the
    /// first record of that pair, and NumberVolumn counts its records. For example, three issues of
    /// one catalog received in 2022 and one received in 2023 give two rows, with counts 3 and 1.
    /// </summary>
    public async Task<MemoryStream> ExportSerialIssues(Guid applicationId, SerialIssueExportFilterModel filterModel, RequestUser actor)
    {
        ArgumentNullException.ThrowIfNull(filterModel);
        var records = await GetSerialIssuesAsync(applicationId, filterModel);
        var summaries = records
            .Select(x => new
            {
                CatalogId = ListMetaFieldExtensions.GetMetaFieldValue(x.MetadataObj, "CatalogId")?.ToString(),
                Mfn = ListMetaFieldExtensions.GetMetaFieldValue(x.MetadataObj, "Mfn")?.ToString(),
                Name = ListMetaFieldExtensions
                    .GetMetaFieldValue(x.MetadataObj, "CatalogName")?.ToString()
                    ,
                PublishedYear = DateTime.TryParse(
                    ListMetaFieldExtensions.GetMetaFieldValue(x.MetadataObj, "ActualReceiveDate")?.ToString(),
                    out var receiveDate)
                    ? receiveDate.Year.ToString()
                    : string.Empty
            })
            .GroupBy(x => new
            {
                x.CatalogId,
                x.PublishedYear
            })
            .Select(group =>
            {
                // GroupBy keeps the order in which keys first appear, so rows follow the search
                // order restored by LoadRecordsInOrderAsync.
                var first = group.First();
                return new SerialIssueExportResult
                {
                    Mfn = first.Mfn,
                    Name = first.Name,
                    PublishedYear = first.PublishedYear,
                    NumberVolumn = group.Count()
                };
            })
            .ToList();

        return await ExportAsync(summaries);
    }

    /// <summary>
    /// Returns an empty sequence when the search yields nothing.
    /// </summary>
    private async Task<IEnumerable<NodeEntity>> GetSerialIssuesAsync(Guid applicationId, SerialIssueExportFilterModel filterModel)
    {
        var ids = new List<Guid>();
        // This writes into the caller's filter object, so the change stays visible to the caller
        // after the export.
        filterModel.ApplicationId = applicationId;
        var metadataQueries = new List<MetadataFilterQuery>();
        // Guid.Empty is treated the same as an absent value, so it adds no filter.
        if (filterModel.WarehouseId.HasValue && filterModel.WarehouseId.Value != Guid.Empty)
        {
            AddMetadataQuery(metadataQueries, "WarehouseId", filterModel.WarehouseId.Value.ToString());
        }

        if (filterModel.LibraryId.HasValue && filterModel.LibraryId.Value != Guid.Empty)
        {
            AddMetadataQuery(metadataQueries, "LibraryId", filterModel.LibraryId.Value.ToString());
        }
        if (filterModel.PublishDateFrom.HasValue || filterModel.PublishDateTo.HasValue)
        {
            // Dates are sent as yyyy-MM-dd. The range is only added when both bounds are present
            // (see AddDateRangeMetadataQuery).
            AddDateRangeMetadataQuery(
                metadataQueries,
                "ActualReceiveDate",
                filterModel.PublishDateFrom?.ToString("yyyy-MM-dd"),
                filterModel.PublishDateTo?.ToString("yyyy-MM-dd"));
        }

        var request = new FileSearchQueryModel
        {
            ListTextSearch = filterModel.ListTextSearch,
            MetaDataQueries = metadataQueries,
            CurrentPage = filterModel.CurrentPage.GetValueOrDefault(1),
            PageSize = 99,
            Types = filterModel.Types ?? new List<string> { "serial-issue" },
            ListId = filterModel.ListId,
            ApplicationId = applicationId
        };

        var result = await _librarySearchService.FilterAsync(applicationId, request, false);
        
        // A null search result leaves ids empty, and LoadRecordsInOrderAsync then returns an empty
        // array without calling the node service.
        if (result is not  null)
        {
            // Empty ids are dropped. Distinct keeps the first occurrence, so search order is
            // preserved.
            ids = result.Content
                .Select(res => res.Id)
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
            return await LoadRecordsInOrderAsync(applicationId, ids);
        }

        return await LoadRecordsInOrderAsync(applicationId, ids);
    }

    /// <summary>
    /// Fetches nodes in one batch and returns them in the order of ids. Ids the node service does
    /// not return are silently skipped.
    /// </summary>
    private async Task<IReadOnlyList<NodeEntity>> LoadRecordsInOrderAsync(Guid applicationId, IReadOnlyList<Guid> ids)
    {
        if (ids.Count == 0)
        {
            return Array.Empty<NodeEntity>();
        }

        var loaded = await _nodeService.ListByIdsAsync(applicationId, ids);
        // ToDictionary throws ArgumentException if the loaded list holds the same Id twice.
        var recordsById = loaded.ToDictionary(item => item.Id);

        return ids
            .Where(recordsById.ContainsKey)
            .Select(id => recordsById[id])
            .ToList();
    }

    /// <summary>
    /// The template's first sheet is expected to have data rows 2 to 8 (seven slots) and its
    /// summary row at 9. Rows are inserted or deleted so that the summary sits directly under the
    /// last item.
    /// </summary>
    private Task<MemoryStream> ExportAsync(List<SerialIssueExportResult> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        const string fileName = "Mau_bao_cao_thong_ke_apdk.xlsx";
        const string templateFolder = "TemplateExcel";
        // The template is resolved against AppContext.BaseDirectory, so it must be copied to the
        // build output.
        var filePath = Path.Combine(AppContext.BaseDirectory, templateFolder, fileName);

        if (!File.Exists(filePath))
        {
            _logger.LogError("Excel template not found: {Path}", filePath);
            throw new FileNotFoundException("Không tìm thấy file Excel mẫu.", filePath);
        }

        using var excelEngine = new ExcelEngine();
        var excelApplication = excelEngine.Excel;
        excelApplication.DefaultVersion = ExcelVersion.Excel2016;

        // The template is opened read-only with shared read, so concurrent exports can read it at
        // once. The file itself is never changed.
        using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var workbook = excelApplication.Workbooks.Open(fileStream);
        var worksheet = workbook.Worksheets[0];

        // For example, 10 items give 3 extra rows inserted at row 9. This pushes the summary row
        // to 12, exactly below item rows 2 to 11.
        var extraRows = Math.Max(0, items.Count - 7);
        if (extraRows > 0)
        {
            worksheet.InsertRow(9, extraRows);
        }

        for (var index = 0; index < items.Count; index++)
        {
            var rowIndex = 2 + index;
            var item = items[index];

            // Column 1 holds a 1-based running number.
            worksheet.Range[rowIndex, 1].Number = index + 1;
            worksheet.Range[rowIndex, 2].Text = item.Mfn ?? string.Empty;
            worksheet.Range[rowIndex, 3].Text = item.Name ?? string.Empty;
            // The year is written as a number when it parses; otherwise the cell is set to empty
            // text.
            if (int.TryParse(item.PublishedYear, out var publishedYear))
            {
                worksheet.Range[rowIndex, 4].Number = publishedYear;
            }
            else
            {
                worksheet.Range[rowIndex, 4].Text = string.Empty;
            }
            worksheet.Range[rowIndex, 5].Number = item.NumberVolumn ?? 0;
        }

        // With 3 items, extraRows is 0, originalSummaryRow is 9 and summaryRow is 5. Rows 5 to 8
        // are deleted, moving the summary up to row 5. With 0 items, all seven slots are removed
        // and the summary lands on row 2.
        var originalSummaryRow = 9 + extraRows;
        var summaryRow = 2 + items.Count;
        if (summaryRow < originalSummaryRow)
        {
            worksheet.DeleteRow(summaryRow, originalSummaryRow - summaryRow);
        }

        // Summing as long means a large total of int counts cannot overflow.
        var totalVolumn = items.Sum(x => x.NumberVolumn ?? 0L);
        // The total goes in column 2 beside its unit label in column 3. Columns 4 and 5 of the
        // summary row are blanked.
        worksheet.Range[summaryRow, 1].Text = "Tổng số:";
        worksheet.Range[summaryRow, 2].Number = totalVolumn;
        worksheet.Range[summaryRow, 3].Text = "tập";
        worksheet.Range[summaryRow, 4].Text = string.Empty;
        worksheet.Range[summaryRow, 5].Text = string.Empty;

        var memoryStream = new MemoryStream();
        try
        {
            workbook.SaveAs(memoryStream);
            // The position is reset so the caller reads the workbook from its first byte.
            memoryStream.Position = 0;
            _logger.LogInformation(
                "Exported serial packing Excel. Items: {Count}, Total: {Total}",
                items.Count,
                totalVolumn);
            return Task.FromResult(memoryStream);
        }
        catch
        {
            // On a save failure the stream is disposed before rethrowing, since the caller never
            // receives it.
            memoryStream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Adds one equality filter on a TEXT metadata field. A blank or whitespace value adds nothing.
    /// </summary>
    private static void AddMetadataQuery(ICollection<MetadataFilterQuery> queries, string fieldName, string fieldValue)
    {
        if (string.IsNullOrWhiteSpace(fieldValue))
        {
            return;
        }

        queries.Add(new MetadataFilterQuery
        {
            CombineOperators = "OR",
            LinkCombineOperators = "OR",
            Filters = new List<MetadataFilterObject>
            {
                new()
                {
                    FieldName = fieldName,
                    LinkCombineOperators = "AND",
                    Compare = new List<CompareModel>
                    {
                        new()
                        {
                            FieldValues = fieldValue,
                            FieldOperator = "EQ",
                            DataType = "TEXT"
                        }
                    }
                }
            }
        });
    }

    /// <summary>
    /// Adds one filter holding a GE and an LE comparison on a DATE field, so both bounds are
    /// inclusive.
    /// </summary>
    private static void AddDateRangeMetadataQuery(
        ICollection<MetadataFilterQuery> queries,
        string fieldName,
        string? fromFieldValue,
        string? toFieldValue)
    {
        // If either bound is blank, no filter is added at all. A one-sided range therefore does
        // not restrict the search.
        if (string.IsNullOrWhiteSpace(fromFieldValue) || string.IsNullOrWhiteSpace(toFieldValue))
        {
            return;
        }

        queries.Add(new MetadataFilterQuery
        {
            CombineOperators = "OR",
            LinkCombineOperators = "OR",
            Filters = new List<MetadataFilterObject>
            {
                new()
                {
                    FieldName = fieldName,
                    LinkCombineOperators = "AND",
                    Compare = new List<CompareModel>
                    {
                        new()
                        {
                            FieldValues = fromFieldValue,
                            FieldOperator = "GE",
                            DataType = "DATE"
                        },
                        new()
                        {
                            FieldValues = toFieldValue,
                            FieldOperator = "LE",
                            DataType = "DATE"
                        }
                    }
                }
            }
        });
    }
}
