// An example host for the library: what its ASP.NET Core host does, and no more. The modules of the
// larger program are the stand-ins of stubs/, over a store loaded from the seed (setting "SeedPath",
// stubs/seed.json by default). Sign-in is not rebuilt: the actor is the X-User-Id header, else the
// seed's user.
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseCategory.Business;
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Export.Business;
using GALREVAN.SLibrary.Export.Business.Catalog;
using GALREVAN.SLibrary.Export.Business.Catalog.Model;
using GALREVAN.SLibrary.Export.Business.SerialIssue;
using GALREVAN.SLibrary.Export.Business.SerialIssue.Model;
using GALREVAN.SLibrary.Export.Business.SerialSubscription;
using GALREVAN.SLibrary.ExportImport.Business.UserCard;
using GALREVAN.SLibrary.ExportImport.Business.UserCard.ExcelImport;
using GALREVAN.Stubs;
using Hangfire;
using Microsoft.EntityFrameworkCore;

// The spreadsheet media type that each file result below is sent with.
const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
var builder = WebApplication.CreateBuilder(args);
var store = InMemoryStore.Load(builder.Configuration["SeedPath"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
var appId = store.ApplicationId;

builder.Services.RegisterSLibraryExportComponents();
builder.Services.AddModuleStandIns(store);
// The in-memory provider keeps import batches and rows only for the life of the process.
builder.Services.AddDbContext<SLibraryDbContext>(options => options.UseInMemoryDatabase("SLibrary"));
// Hangfire jobs are stored in memory too, so queued validations and imports are lost when the
// process stops.
builder.Services.AddHangfire(configuration => configuration.UseInMemoryStorage());
// A Hangfire server runs only jobs from the queues it lists, so jobs on the import queue or on
// "default" run in this process.
builder.Services.AddHangfireServer(options => options.Queues = new[] { UserCardExcelImportService.QueueName, "default" });
var app = builder.Build();

// A missing or unparsable X-User-Id header falls back to the seed's user rather than failing the
// request; for example, "abc" gives store.UserId.
RequestUser Actor(HttpContext http) =>
    new() { UserId = Guid.TryParse(http.Request.Headers["X-User-Id"], out var id) ? id : store.UserId };

// Wraps every endpoint. ArgumentException (ArgumentNullException included) and
// InvalidOperationException become a 400 with the exception message as the body, and other
// exceptions pass through unchanged.
app.Use(async (http, next) =>
{
    try { await next(http); }
    catch (Exception error) when (error is ArgumentException or InvalidOperationException)
    {
        http.Response.StatusCode = StatusCodes.Status400BadRequest;
        await http.Response.WriteAsync(error.Message);
    }
});

app.MapGet("/user-cards/import-template", async (IBaseCategoryService categories) =>
{
    // Only the first page of up to 1000 reader types is read and handed to the template.
    var readerTypes = (await categories.GetAllAsync(appId, "reader-type", new BaseCategoryQueryModel { CurrentPage = 1, PageSize = 1000 }))!.Content;
    // The template file is opened beside the binary and disposed when the handler returns, after
    // Create has used it.
    using var template = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "TemplateExcel", "Mau_file_the_ban_doc.xlsx"));
    return Results.File(UserCardImportTemplate.Create(template, readerTypes), Xlsx, "Mau_file_the_ban_doc.xlsx");
});
// libraryId is bound from the query string and file from the multipart form, and the upload is
// copied whole into memory before StartAsync gets it as bytes. DisableAntiforgery removes the
// antiforgery check that ASP.NET Core puts on endpoints binding a form file, so the post needs no
// token.
app.MapPost("/user-cards/imports", async (Guid libraryId, IFormFile file, HttpContext http, IUserCardExcelImportService imports) =>
{
    using var content = new MemoryStream();
    await file.CopyToAsync(content);
    // The client's own file name is passed on as given.
    return await imports.StartAsync(appId, libraryId, file.FileName, content.ToArray(), Actor(http));
}).DisableAntiforgery();
app.MapGet("/user-cards/imports/{id:guid}", (Guid id, HttpContext http, IUserCardExcelImportService imports) =>
    imports.GetAsync(appId, id, Actor(http)));
// Without page or pageSize in the query, the first page of 20 rows is asked for; a missing status
// is passed on as null.
app.MapGet("/user-cards/imports/{id:guid}/rows", (Guid id, string? status, int? page, int? pageSize, HttpContext http, IUserCardExcelImportService imports) =>
    imports.GetRowsAsync(appId, id, status, page ?? 1, pageSize ?? 20, Actor(http)));
app.MapPost("/user-cards/imports/{id:guid}/confirm", (Guid id, HttpContext http, IUserCardExcelImportService imports) =>
    imports.ConfirmAsync(appId, id, Actor(http)));
app.MapGet("/user-cards/imports/{id:guid}/errors", async (Guid id, HttpContext http, IUserCardExcelImportService imports) =>
    Results.File(await imports.ExportErrorsAsync(appId, id, Actor(http)), Xlsx, "BanDocLoi.xlsx"));
// The filter is read from the JSON request body.
app.MapPost("/serial-issues/export", async (SerialIssueExportFilterModel filter, HttpContext http, ISerialIssueExportExcelService export) =>
    Results.File((await export.ExportSerialIssues(appId, filter, Actor(http)))!, Xlsx, "Bao_cao_thong_ke_apdk.xlsx"));
// The template depends on neither the application nor the caller, so no actor is passed.
app.MapGet("/serial-subscriptions/template", async (ISerialSubscriptionExcelTemplateService templates) =>
    Results.File(await templates.DownloadTemplateAsync(), Xlsx, "Mau_nhap_danh_sach_bao.xlsx"));
app.MapPost("/catalog/bibliography", (BibliographyRequest request) =>
{
    // A copy, so the call-number field added below changes this dictionary and not the request's.
    // A request without Fields gives null here, and the copy then throws ArgumentNullException,
    // which the middleware above turns into a 400.
    var fields = new Dictionary<string, string>(request.Fields);
    // A missing list gives an empty string, which skips the TryAdd below; ["A1", "B2"] gives "A1,
    // B2".
    var callNumbers = string.Join(", ", request.CallNumbers ?? new List<string>());
    var byWarehouse = MarcBibliographyFormatter.Format(callNumbers, request.Warehouses ?? new Dictionary<string, string>());
    // The call-number paragraph is filled from the call numbers, unless the record gives the field.
    if (!string.IsNullOrWhiteSpace(callNumbers)) fields.TryAdd(BibliographyMarcFields.CallNumbers, byWarehouse.FormattedCallNumbers);
    // Runs after the TryAdd, so it and each formatter below see the filled call-number field.
    var (categoryNumber, categoryName) = MarcBibliographyFormatter.GetCategory(fields);
    // The anonymous object is written out as JSON. paragraphs keeps the request's order, drops
    // each paragraph that ShouldRemoveParagraph flags against the raw CallNumbers list, and fills
    // the rest from fields. The Where and Select run lazily, when the result is serialised.
    return new
    {
        categoryNumber,
        categoryName,
        mainEntry = MarcBibliographyFormatter.FormatMainEntry(request.Index, fields),
        volume = MarcBibliographyFormatter.FormatVolume(fields),
        classification = MarcBibliographyFormatter.FormatClassification(fields),
        paragraphs = (request.Paragraphs ?? new List<string>())
            .Where(paragraph => !MarcBibliographyFormatter.ShouldRemoveParagraph(paragraph, fields, request.CallNumbers))
            .Select(paragraph => MarcBibliographyFormatter.ReplaceMarcFieldsAndClean(paragraph, fields)),
        callNumbers = MarcBibliographyFormatter.Format(callNumbers),
        callNumbersByWarehouse = byWarehouse
    };
});

// Blocks until the host shuts down.
app.Run();

/// <summary>
/// Bound from the JSON body of the bibliography post. The nullable lists and the warehouse
/// dictionary fall back to empty collections in the handler.
/// </summary>
internal record BibliographyRequest(
    int Index,
    Dictionary<string, string> Fields,
    List<string>? Paragraphs,
    List<string>? CallNumbers,
    Dictionary<string, string>? Warehouses);
