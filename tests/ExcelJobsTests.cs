/*
 * Runs the Excel exports through a TestHost. It checks the serial-issue report, built from the
 * store's "serial-issue" nodes filtered by warehouse, dates and text, counted per title and year,
 * and closed by a total row. It checks that the subscription template is handed back byte for
 * byte, rewound. Finally, UserCardImportTemplate must list reader types on a hidden sheet, under a
 * defined name, behind a list validation. Templates are read from the TemplateExcel folder beside
 * the test binaries.
 */
using ClosedXML.Excel;
using GALREVAN.BaseService.Entities;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SLibrary.Export.Business.SerialIssue;
using GALREVAN.SLibrary.Export.Business.SerialIssue.Model;
using GALREVAN.SLibrary.Export.Business.SerialSubscription;
using GALREVAN.SLibrary.ExportImport.Business.UserCard;

namespace GALREVAN.SLibrary.Export.Tests;

public class ExcelJobsTests
{
    /// <summary>
    /// Main and Other are two warehouses, so the warehouse filter has an issue to drop.
    /// </summary>
    private static readonly Guid App = Guid.NewGuid(), Main = Guid.NewGuid(), Other = Guid.NewGuid();

    private static string Template(string name) => Path.Combine(AppContext.BaseDirectory, "TemplateExcel", name);

    /// <summary>
    /// Mfn and catalog name are built from the catalog code, so each report row shows which title
    /// it counts.
    /// </summary>
    private static NodeEntity Issue(string catalog, string date, Guid warehouse) => new()
    {
        Id = Guid.NewGuid(),
        MetadataObj = new List<MetaField>
        {
            new("CatalogId", catalog), new("Mfn", "M-" + catalog), new("CatalogName", "Báo " + catalog),
            new("ActualReceiveDate", date), new("WarehouseId", warehouse.ToString())
        }
    };

    private static async Task<IXLWorksheet> ExportAsync(TestHost host, SerialIssueExportFilterModel filter)
    {
        var stream = await host.Get<ISerialIssueExportExcelService>().ExportSerialIssues(App, filter, new RequestUser());
        return new XLWorkbook(stream!).Worksheet(1);
    }

    /// <summary>
    /// Cells are read as displayed text, so counts and years compare as strings.
    /// </summary>
    private static object[] Row(IXLWorksheet sheet, int row) =>
        Enumerable.Range(1, 5).Select(column => (object)sheet.Cell(row, column).GetFormattedString()).ToArray();

    [Fact]
    public async Task Serial_issue_report_counts_per_title_and_year_within_the_filter()
    {
        using var host = new TestHost();
        // Within Main and 2023-01-01 to 2024-12-31, A has two 2023 issues (count 2) and B one 2024
        // issue. The A issue at 2024-12-31 08:00 still counts, so the upper bound covers the whole
        // last day. The issue in Other and B's 2022-12-31 issue fall out, giving a total of 4.
        host.Store.Nodes["serial-issue"] = new List<NodeEntity>
        {
            Issue("A", "2023-02-01", Main), Issue("A", "2023-05-01", Main), Issue("B", "2024-01-10", Main),
            Issue("A", "2024-12-31T08:00:00", Main), Issue("A", "2023-03-01", Other), Issue("B", "2022-12-31", Main)
        };
        // A node in the "serial" list is not an issue and is not counted.
        host.Store.Nodes["serial"] = new List<NodeEntity> { Issue("C", "2023-03-01", Main) };

        var sheet = await ExportAsync(host, new SerialIssueExportFilterModel
        {
            WarehouseId = Main, PublishDateFrom = new DateTime(2023, 1, 1), PublishDateTo = new DateTime(2024, 12, 31)
        });

        Assert.Equal(new object[] { "1", "M-A", "Báo A", "2023", "2" }, Row(sheet, 2));
        Assert.Equal(new object[] { "2", "M-B", "Báo B", "2024", "1" }, Row(sheet, 3));
        Assert.Equal(new object[] { "3", "M-A", "Báo A", "2024", "1" }, Row(sheet, 4));
        Assert.Equal(new object[] { "Tổng số:", "4", "tập", "", "" }, Row(sheet, 5));
        Assert.Equal(5, sheet.LastRowUsed()!.RowNumber());
    }

    [Fact]
    public async Task Serial_issue_report_inserts_rows_beyond_the_seven_template_rows()
    {
        using var host = new TestHost();
        // Ten titles need more rows than the template holds. The lower-case "báo t" still matches
        // every "Báo T…" name, so the tenth title lands on row 11 and the total on row 12.
        host.Store.Nodes["serial-issue"] = Enumerable.Range(1, 10).Select(i => Issue("T" + i, "2024-01-01", Main)).ToList();

        var sheet = await ExportAsync(host, new SerialIssueExportFilterModel { ListTextSearch = new List<string> { "báo t" } });

        Assert.Equal(new object[] { "10", "M-T10", "Báo T10", "2024", "1" }, Row(sheet, 11));
        Assert.Equal(new object[] { "Tổng số:", "10", "tập", "", "" }, Row(sheet, 12));
        Assert.Equal(12, sheet.LastRowUsed()!.RowNumber());
    }

    [Fact]
    public async Task Serial_subscription_template_is_the_file_from_the_start()
    {
        using var host = new TestHost();
        // The service returns the template unchanged and at position 0, so a caller can read it
        // without seeking.
        using var stream = await host.Get<ISerialSubscriptionExcelTemplateService>().DownloadTemplateAsync();
        Assert.Equal(0, stream.Position);
        Assert.Equal(File.ReadAllBytes(Template("Mau_nhap_danh_sach_bao.xlsx")), stream.ToArray());
    }

    [Fact]
    public void Reader_import_template_lists_reader_types_in_a_hidden_sheet_behind_the_drop_down()
    {
        var first = new Guid("00000000-0000-0000-0000-000000000001");
        var second = new Guid("00000000-0000-0000-0000-000000000002");
        // Two types share the label "SV - Sinh viên" with different Ids. The expected list shows
        // those two labels made distinct by their Id in brackets and ordered by Id, first before
        // second. GV, whose label is unique, keeps the plain form and sorts first.
        var readerTypes = new List<BaseCategoryEntity>
        {
            new() { Id = second, Code = "SV", Name = "Sinh viên" },
            new() { Id = Guid.NewGuid(), Code = "GV", Name = "Giảng viên" },
            new() { Id = first, Code = "SV", Name = "Sinh viên" }
        };
        using var template = File.OpenRead(Template("Mau_file_the_ban_doc.xlsx"));

        using var book = new XLWorkbook(UserCardImportTemplate.Create(template, readerTypes));

        var lookup = book.Worksheet("ReaderTypes");
        Assert.Equal(XLWorksheetVisibility.Hidden, lookup.Visibility);
        Assert.Equal(new[] { "GV - Giảng viên", $"SV - Sinh viên [{first}]", $"SV - Sinh viên [{second}]" },
            Enumerable.Range(2, 3).Select(row => lookup.Cell(row, 1).GetString()));
        Assert.Equal(first.ToString(), lookup.Cell(3, 2).GetString());
        // The name covers the three labels in A2:A4. The single validation spans column G from row
        // 2 to 1048576, the last row of an .xlsx sheet.
        Assert.Equal("ReaderTypes!$A$2:$A$4", book.DefinedName("ReaderTypeOptions").RefersTo);
        var validation = Assert.Single(book.Worksheet(1).DataValidations);
        Assert.Equal("G2:G1048576", Assert.Single(validation.Ranges).RangeAddress.ToString());
        Assert.Equal(XLAllowedValues.List, validation.AllowedValues);

        Assert.Throws<InvalidOperationException>(() => UserCardImportTemplate.Create(template, new List<BaseCategoryEntity>()));
    }
}
