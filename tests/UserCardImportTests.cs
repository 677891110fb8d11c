/*
 * Drives the reader-card Excel import over a TestHost. Each test fills the import template, starts
 * a batch, validates, confirms and processes it. It then checks batch counts, row errors, the
 * error workbook, and the cards, users and sequence values left in the store. Processing is run
 * directly rather than through the Hangfire job that starting enqueues. Confirming a batch that
 * failed validation throws.
 */
using ClosedXML.Excel;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseService.Business.Sequence;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.ExportImport.Business.UserCard;
using GALREVAN.SLibrary.ExportImport.Business.UserCard.ExcelImport;
using GALREVAN.SWarehouse.Entities;
using Hangfire;

namespace GALREVAN.SLibrary.Export.Tests;

public sealed class UserCardImportTests : IDisposable
{
    private static readonly Guid App = Guid.NewGuid(), Library = Guid.NewGuid();
    /// <summary>
    /// Two reader types share code TT and name, with fixed Ids, so a row can pick one by writing
    /// its Id in brackets.
    /// </summary>
    private static readonly Guid Intern1 = new("00000000-0000-0000-0000-00000000000a"), Intern2 = new("00000000-0000-0000-0000-00000000000b");
    /// <summary>
    /// xUnit makes a new instance of this class for each test and calls Dispose after it, so every
    /// test gets its own host and database.
    /// </summary>
    private readonly TestHost _host = new();
    private readonly RequestUser _actor = new() { UserId = Guid.NewGuid() };

    public UserCardImportTests()
    {
        // Only SV carries a 12-month duration and a 50000 fee. KH has neither, so its cards get
        // fee 0, "paid" and no expiry date.
        _host.Store.Categories["reader-type"] = new List<BaseCategoryEntity>
        {
            new() { Id = Guid.NewGuid(), Code = "SV", Name = "Sinh viên", MetadataContentObjs = new List<MetaField> { new("AccountDurationMonths", "12"), new("AccountCreationFee", "50000") } },
            new() { Id = Guid.NewGuid(), Code = "KH", Name = "Khách" },
            new() { Id = Intern1, Code = "TT", Name = "Thực tập" },
            new() { Id = Intern2, Code = "TT", Name = "Thực tập" }
        };
        // Library code A1 becomes part of generated codes, such as KHA1.24.00001 for a KH card
        // issued in 2024.
        _host.Store.Libraries.Add(new StockWarehouse { Id = Library, Code = "A1", Name = "Cơ sở 1", Type = "library-info", IsActive = true });
        // With the password policy active, "abc" is refused.
        _host.Store.Parameters["galrevan-AdminSetting-PasswordPolicyActiveStatus"] = "true";
    }

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Each use resolves the service in a new scope, as a background job would, while the in-memory
    /// database stays shared across scopes.
    /// </summary>
    private IUserCardExcelImportService Service => _host.InNewScope<IUserCardExcelImportService>();

    /// <summary>The downloaded template, filled in as a user would: text, or a real date cell for a DateTime.</summary>
    private byte[] Workbook(params object[][] rows)
    {
        using var template = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "TemplateExcel", "Mau_file_the_ban_doc.xlsx"));
        using var book = new XLWorkbook(UserCardImportTemplate.Create(template, _host.Store.Categories["reader-type"]));
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                book.Worksheet(1).Cell(r + 2, c + 1).Value = rows[r][c] is DateTime date ? date : rows[r][c].ToString();
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();
    }

    private async Task<ExcelImportBatchResponse> UploadAsync(byte[] file)
    {
        var batch = await Service.StartAsync(App, Library, "uploads/readers.xlsx", file, _actor);
        await Service.ValidateAsync(App, batch.Id, _actor, CancellationToken.None);
        return await Service.GetAsync(App, batch.Id, _actor);
    }

    private async Task<ExcelImportBatchResponse> ImportAsync(Guid batchId)
    {
        // Confirm must report Queued before ProcessAsync is run directly here.
        Assert.Equal("Queued", (await Service.ConfirmAsync(App, batchId, _actor)).Status);
        await Service.ProcessAsync(App, batchId, _actor, CancellationToken.None);
        return await Service.GetAsync(App, batchId, _actor);
    }

    private async Task<List<ExcelImportRowResponse>> RowsAsync(Guid batchId, string? status = null) =>
        (await Service.GetRowsAsync(App, batchId, status, 1, 100, _actor)).Content.ToList();

    /// <summary>
    /// Columns A to I: code, name, birthday, address, phone, issue date, reader type (column G, the
    /// one with the drop-down), user name and password.
    /// </summary>
    private static object[] Reader(string code, string name, object issued, string type, string user = "", string password = "", string birthday = "") =>
        new[] { code, name, birthday, "Hà Nội", "0901", issued, type, user, password };

    [Fact]
    public async Task Upload_validate_confirm_import_and_export_errors()
    {
        // These fill file rows 2 to 4. Row 4 has neither code nor issue date, so it is the one
        // invalid row and carries both messages.
        var file = Workbook(
            Reader("SVA1.24.00007", "Nguyễn An", new DateTime(2024, 3, 15), "SV - Sinh viên", "an.nguyen", "Matkhau123", "01/02/2000"),
            Reader("TMP", "Trần Bình", "15/01/2024", "KH"),
            Reader("", "Lê Cường", "", "KH"));
        // The SV sequence for A1 and 2024 starts at 3. Yet after the card coded 00007 is imported,
        // the next value read is 00008, so the sequence moves past an imported code.
        _host.Store.Sequences.Add(new Sequence { Id = Guid.NewGuid(), ApplicationId = App, Code = "user-card_SVA1_24", Prefix = "SVA1.24", NumberNext = 3, NumberIncrement = 1, Padding = 5 });

        var started = await Service.StartAsync(App, Library, "uploads/readers.xlsx", file, _actor);
        Assert.Equal(("readers.xlsx", "Pending"), (started.FileName, started.Status));
        // Starting the batch only enqueues one job on the "default" queue; the test validates by
        // itself next.
        Assert.Equal(1, _host.Get<JobStorage>().GetMonitoringApi().EnqueuedCount("default"));

        await Service.ValidateAsync(App, started.Id, _actor, CancellationToken.None);
        var validated = await Service.GetAsync(App, started.Id, _actor);
        Assert.Equal(("Validated", 3, 2, 1), (validated.Status, validated.Total, validated.Valid, validated.Invalid));
        var error = Assert.Single(await RowsAsync(started.Id, "errors"));
        Assert.Equal(4, error.RowNumber);
        Assert.Contains("Mã bạn đọc không được để trống.", error.Error);
        Assert.Contains("Ngày cấp thẻ phải là ngày hợp lệ", error.Error);
        // Page 2 of size 1 among the two valid rows is file row 3.
        var page = await Service.GetRowsAsync(App, started.Id, "Valid", 2, 1, _actor);
        Assert.Equal((2, 3), (page.TotalRecords, Assert.Single(page.Content).RowNumber));
        var student = (await RowsAsync(started.Id)).First();
        // Issued 15/03/2024 plus SV's 12 months gives 15/03/2025; the fee comes from SV's
        // metadata.
        Assert.Equal(("15/03/2025", 50000m), (student.ExpiredDateText, student.AccountCreationFee));

        // A row stored without a code gets one from the reader type's sequence at import.
        var db = _host.Get<SLibraryDbContext>();
        // Clearing the stored code after validation makes the import generate one. No KH sequence
        // exists yet, so it starts at KHA1.24.00001.
        db.ReaderExcelImportRows.Single(x => x.BatchId == started.Id && x.RowNumber == 3).Code = "";
        await db.SaveChangesAsync();

        var imported = await ImportAsync(started.Id);
        // Both valid rows import, yet the batch still reports an error because file row 4 failed
        // validation.
        Assert.Equal(("CompletedWithError", 2, 0), (imported.Status, imported.Success, imported.Failed));
        var card = _host.Store.Cards.Single(x => x.Code == "SVA1.24.00007");
        Assert.Equal((50000m, "unpaid", false, new DateTime(2025, 3, 15)), (card.AccountCreationFee, card.AccountCreationFeeStatus, card.IsAccountCreationFeePaid, card.ExpiredDate));
        // The card's department group is the library and its group type the reader type.
        Assert.Equal(("A1", "SV"), (card.DepartmentGroup!.Code, card.GroupType!.Code));
        Assert.Equal(card.UserId, _host.Store.Users.Single().Id);
        // Upper-case "AN.NGUYEN" is reported taken, and the lower-case code below finds the card,
        // so both lookups ignore case.
        Assert.False(await _host.Get<IUserService>().IsUsernameAvailability(App, "AN.NGUYEN"));
        Assert.Equal(card.Id, (await _host.Get<IResPartnerService>().FindByCodeAsync(App, "sva1.24.00007"))!.Id);
        var guest = _host.Store.Cards.Single(x => x.Name == "Trần Bình");
        Assert.Equal(("KHA1.24.00001", 0m, "paid", true, null), (guest.Code, guest.AccountCreationFee, guest.AccountCreationFeeStatus, guest.IsAccountCreationFeePaid, guest.ExpiredDate));
        var sequences = _host.Get<ISequenceService>();
        Assert.Equal("SVA1.24.00008", (await sequences.GetNextSequenceByCode(App, "user-card_SVA1_24", false))!.Value);
        Assert.Equal("KHA1.24.00002", (await sequences.GetNextSequenceByCode(App, "user-card_KHA1_24", false))!.Value);
        // Confirming a finished batch again queues nothing and returns its final status.
        Assert.Equal("CompletedWithError", (await Service.ConfirmAsync(App, started.Id, _actor)).Status);

        using var errors = new XLWorkbook(new MemoryStream(await Service.ExportErrorsAsync(App, started.Id, _actor)));
        var sheet = errors.Worksheet(1);
        Assert.Equal("BanDocLoi", sheet.Name);
        // The error sheet repeats the nine template headers and adds the original row number and
        // the error, 11 columns in all, with one row per invalid row.
        Assert.Equal(UserCardExcelParser.Headers.Concat(new[] { "Dòng trong file gốc", "Lỗi" }), sheet.Row(1).Cells(1, 11).Select(x => x.GetString()));
        Assert.Equal(("Lê Cường", "4", error.Error), (sheet.Cell(2, 2).GetString(), sheet.Cell(2, 10).GetString(), sheet.Cell(2, 11).GetString()));
        Assert.True(sheet.Cell(1, 1).Style.Font.Bold);
        Assert.Equal(2, sheet.LastRowUsed()!.RowNumber());
    }

    [Fact]
    public async Task Row_rules_mark_each_row_with_its_error()
    {
        // An existing partner code OLD1 and user name "taken" are in place before upload.
        _host.Store.Partners.Add(new ResPartnerModel { Id = Guid.NewGuid(), Code = "OLD1" });
        _host.Store.Users.Add(new UserCreateModel { Id = Guid.NewGuid(), UserName = "taken" });
        // D1/d1 and dup/DUP clash regardless of case, so both rows fail. C3 gives a user name
        // without a password, and C4's birthday 31/02 does not exist. C5's ISO date passes but its
        // password does not. C6 picks Intern2 by Id, while C7's label matches two types and is
        // refused. OLD1 clashes with the store, and C9 uses the bare code SV: 2 valid, 7 invalid.
        var batch = await UploadAsync(Workbook(
            Reader("D1", "A", "01/01/2024", "KH", "dup", "Matkhau123"),
            Reader("d1", "B", "01/01/2024", "KH", "DUP", "Matkhau456"),
            Reader("C3", "C", "01/01/2024", "KH", "solo"),
            Reader("C4", "D", "5/3/2024", "SV - Sinh viên", birthday: "31/02/2000"),
            Reader("C5", "E", "2024-03-05", "SV", "weak", "abc"),
            Reader("C6", "F", "01/01/2024", $"TT - Thực tập [{Intern2}]"),
            Reader("C7", "G", "01/01/2024", "TT - Thực tập"),
            Reader("OLD1", "H", "01/01/2024", "KH", "taken", "Matkhau789"),
            Reader("C9", "I", "05/03/2024", "SV", "ok.user", "Matkhau000")));

        Assert.Equal((9, 2, 7), (batch.Total, batch.Valid, batch.Invalid));
        var rows = (await RowsAsync(batch.Id)).ToDictionary(x => x.Code);
        Assert.Contains("Mã bạn đọc trùng trong file. Tài khoản trùng trong file.", rows["D1"].Error);
        Assert.Contains("Mã bạn đọc trùng trong file. Tài khoản trùng trong file.", rows["d1"].Error);
        Assert.Contains("Nhập cả tài khoản và mật khẩu", rows["C3"].Error);
        Assert.Equal("Ngày sinh phải là ngày hợp lệ (dd/MM/yyyy).", rows["C4"].Error);
        Assert.Equal("Mật khẩu không đáp ứng chính sách hiện tại.", rows["C5"].Error);
        Assert.Equal("Valid", rows["C6"].Status);
        Assert.StartsWith("Kiểu bạn đọc không tồn tại", rows["C7"].Error);
        Assert.Equal("Mã bạn đọc đã tồn tại. Tài khoản đã tồn tại.", rows["OLD1"].Error);
        Assert.Equal(("Valid", "05/03/2025", 50000m), (rows["C9"].Status, rows["C9"].ExpiredDateText, rows["C9"].AccountCreationFee));
        // The bracketed Id, not the shared label, decides the stored reader type.
        Assert.Equal(Intern2, _host.Get<SLibraryDbContext>().ReaderExcelImportRows.Single(x => x.Code == "C6").ReaderTypeId);
    }

    [Fact]
    public async Task Files_libraries_and_batches_are_refused_where_they_do_not_fit()
    {
        // Only an .xlsx name is accepted, and an inactive library is refused before the file is
        // read.
        await Assert.ThrowsAsync<ArgumentException>(() => Service.StartAsync(App, Library, "readers.xls", new byte[] { 1 }, _actor));
        _host.Store.Libraries.Add(new StockWarehouse { Id = Guid.NewGuid(), Code = "B2", Type = "library-info", IsActive = false });
        // Index 1 is the inactive library just added after the constructor's one.
        await Assert.ThrowsAsync<ArgumentException>(() => Service.StartAsync(App, _host.Store.Libraries[1].Id, "readers.xlsx", new byte[] { 1 }, _actor));

        using var book = new XLWorkbook(new MemoryStream(Workbook(Reader("C1", "A", "01/01/2024", "KH"))));
        book.Worksheet(1).Cell(1, 9).Value = "Password";
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        var batch = await Service.StartAsync(App, Library, "readers.xlsx", stream.ToArray(), _actor);
        await Assert.ThrowsAsync<InvalidDataException>(() => Service.ValidateAsync(App, batch.Id, _actor, CancellationToken.None));
        var failed = await Service.GetAsync(App, batch.Id, _actor);
        Assert.Equal(("FailedValidation", "Tiêu đề không đúng mẫu A:I. Vui lòng tải lại file mẫu."), (failed.Status, failed.Error));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service.ConfirmAsync(App, batch.Id, _actor));

        // Another user gets none of the batch, its rows or its error export.
        var stranger = new RequestUser { UserId = Guid.NewGuid() };
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service.GetAsync(App, batch.Id, stranger));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service.GetRowsAsync(App, batch.Id, null, 1, 10, stranger));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service.ExportErrorsAsync(App, batch.Id, stranger));
    }

    [Fact]
    public async Task Codes_and_user_names_taken_after_validation_fail_their_rows_at_import()
    {
        // All three rows validate. Only afterwards are the code (as late1, lower case) and the
        // user name taken elsewhere.
        var batch = await UploadAsync(Workbook(
            Reader("LATE1", "A", "01/01/2024", "KH"),
            Reader("C2", "B", "01/01/2024", "KH", "late.user", "Matkhau123"),
            Reader("C3", "C", "01/01/2024", "KH")));
        _host.Store.Partners.Add(new ResPartnerModel { Id = Guid.NewGuid(), Code = "late1" });
        _host.Store.Users.Add(new UserCreateModel { Id = Guid.NewGuid(), UserName = "late.user" });

        var imported = await ImportAsync(batch.Id);

        // Import checks code and user name again, so the first two rows fail with the "after the
        // check" messages and only C3 becomes a card.
        Assert.Equal(("CompletedWithError", 1, 2), (imported.Status, imported.Success, imported.Failed));
        var failed = await RowsAsync(batch.Id, "Failed");
        Assert.Equal(new[] { "Mã bạn đọc đã được sử dụng sau khi kiểm tra.", "Tài khoản đã được sử dụng sau khi kiểm tra." }, failed.Select(x => x.Error));
        Assert.Equal("C3", Assert.Single(_host.Store.Cards).Code);
    }
}
