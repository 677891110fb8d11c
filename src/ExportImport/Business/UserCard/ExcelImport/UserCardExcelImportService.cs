/*
 * Imports reader records from an uploaded .xlsx in two background stages, with a user confirmation
 * between them. Each upload is tracked as a batch row, plus one staged row per spreadsheet line,
 * in tables that are created on demand. StartAsync stores the encrypted file and enqueues
 * ValidateAsync, which parses the file, checks each line against live reader codes, user names and
 * the password policy, and stages the results. ConfirmAsync then enqueues ProcessAsync, which
 * creates an account and a card for each valid row and finally moves the code sequences past the
 * numbers used. The batch Status string drives this flow, and Checkpoint records the last row
 * handled so a retried job can continue; every query is scoped to the application and the
 * uploading user.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.DataProtection;
using Hangfire;
using Hangfire.Storage;
using Microsoft.EntityFrameworkCore;
using Syncfusion.XlsIO;
using GALREVAN.Dictionary.SystemParameters.Business;
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseService.Business.Sequence;
using GALREVAN.BaseService.Business.Sequence.Models;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.SLibrary.Business.ResPartner.UserCard;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.Models;
using GALREVAN.SLibrary.Business.SercurityServices.Validator;
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SWarehouse.Business.Stock.StockWarehouse;
using GALREVAN.SWarehouse.Entities;
using System.Globalization;

namespace GALREVAN.SLibrary.ExportImport.Business.UserCard.ExcelImport;

/// <summary>
/// Hangfire resolves the jobs through IUserCardExcelImportService, so the job methods must stay on
/// that interface. Their arguments, including the actor, are captured in the enqueued job.
/// </summary>
public sealed class UserCardExcelImportService
    : IUserCardExcelImportService
{
    /// <summary>
    /// Hangfire queue named by the Queue attributes on ValidateAsync and ProcessAsync; imports run
    /// only where workers listen on it.
    /// </summary>
    public const string QueueName = "user-card-excel-import";
    /// <summary>
    /// Number of rows validated and saved per round trip, number of rows fetched per processing
    /// pass, and the upper bound on the row listing page size.
    /// </summary>
    private const int BatchSize = 100;
    /// <summary>
    /// Static, so one schema check runs per process rather than per scoped service instance; it
    /// pairs with _schemaEnsured for double-checked locking.
    /// </summary>
    private static readonly SemaphoreSlim _schemaLock = new(1, 1);
    private readonly SLibraryDbContext _db;
    private readonly IBaseCategoryService _categories;
    private readonly IStockWarehouseService _libraries;
    private readonly IResPartnerService _partners;
    private readonly IUserCardServices _cards;
    private readonly IUserService _users;
    private readonly ISequenceService _sequences;
    private readonly IRegistrationPasswordValidator _passwordValidator;
    private readonly ISysParamService _parameters;
    private readonly IDataProtectionProvider _protection;
    private readonly IBackgroundJobClient _jobs;
    private readonly JobStorage _storage;
    /// <summary>
    /// Set only after the DDL succeeds. It is volatile so that the unlocked first check in
    /// EnsureSchemaAsync sees a write made on another thread.
    /// </summary>
    private static volatile bool _schemaEnsured;

    public UserCardExcelImportService(SLibraryDbContext db, IBaseCategoryService categories, IStockWarehouseService libraries, IResPartnerService partners, IUserCardServices cards, IUserService users, ISequenceService sequences, IRegistrationPasswordValidator passwordValidator, ISysParamService parameters, IDataProtectionProvider protection, IBackgroundJobClient jobs, JobStorage storage)
    { _db = db; _categories = categories; _libraries = libraries; _partners = partners; _cards = cards; _users = users; _sequences = sequences; _passwordValidator = passwordValidator; _parameters = parameters; _protection = protection; _jobs = jobs; _storage = storage; }

    /// <summary>
    /// Runs the DDL script at most once per process. Each statement is guarded by OBJECT_ID,
    /// COL_LENGTH or sys.indexes checks, so the script creates both tables on a fresh database and
    /// adds the later columns to older tables. When the script throws, the flag stays false and the
    /// next call tries again.
    /// </summary>
    private async Task EnsureSchemaAsync()
    {
        if (_schemaEnsured) return;
        await _schemaLock.WaitAsync();
        try
        {
            // Second check under the lock: a caller that waited while another caller finished the
            // script returns without running it again.
            if (_schemaEnsured) return;
            // The rows table cascades deletes from its batch. The unique index on BatchId and
            // RowNumber lets each spreadsheet line be staged only once per batch.
            await _db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[ReaderExcelImportBatches]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ReaderExcelImportBatches]
    (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [ApplicationId] UNIQUEIDENTIFIER NOT NULL,
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LibraryId] UNIQUEIDENTIFIER NOT NULL,
        [FileName] NVARCHAR(260) NOT NULL,
        [Status] NVARCHAR(32) NOT NULL CONSTRAINT [DF_ReaderExcelImportBatches_Status] DEFAULT ('Pending'),
        [ProtectedFile] VARBINARY(MAX) NULL,
        [Total] INT NOT NULL CONSTRAINT [DF_ReaderExcelImportBatches_Total] DEFAULT (0),
        [Valid] INT NOT NULL CONSTRAINT [DF_ReaderExcelImportBatches_Valid] DEFAULT (0),
        [Invalid] INT NOT NULL CONSTRAINT [DF_ReaderExcelImportBatches_Invalid] DEFAULT (0),
        [Success] INT NOT NULL CONSTRAINT [DF_ReaderExcelImportBatches_Success] DEFAULT (0),
        [Failed] INT NOT NULL CONSTRAINT [DF_ReaderExcelImportBatches_Failed] DEFAULT (0),
        [Checkpoint] INT NOT NULL CONSTRAINT [DF_ReaderExcelImportBatches_Checkpoint] DEFAULT (0),
        [Error] NVARCHAR(MAX) NULL,
        [CreatedDate] DATETIME2 NOT NULL,
        [CompletedDate] DATETIME2 NULL,
        CONSTRAINT [PK_ReaderExcelImportBatches] PRIMARY KEY ([Id])
    );
END;

IF OBJECT_ID(N'[dbo].[ReaderExcelImportRows]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ReaderExcelImportRows]
    (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [BatchId] UNIQUEIDENTIFIER NOT NULL,
        [ApplicationId] UNIQUEIDENTIFIER NOT NULL,
        [RowNumber] INT NOT NULL,
        [Status] NVARCHAR(32) NOT NULL CONSTRAINT [DF_ReaderExcelImportRows_Status] DEFAULT ('Valid'),
        [Error] NVARCHAR(MAX) NULL,
        [Code] NVARCHAR(100) NOT NULL CONSTRAINT [DF_ReaderExcelImportRows_Code] DEFAULT (''),
        [Name] NVARCHAR(250) NOT NULL CONSTRAINT [DF_ReaderExcelImportRows_Name] DEFAULT (''),
        [BirthdayText] NVARCHAR(50) NOT NULL CONSTRAINT [DF_ReaderExcelImportRows_BirthdayText] DEFAULT (''),
        [Birthday] DATETIME2 NULL,
        [Street] NVARCHAR(500) NOT NULL CONSTRAINT [DF_ReaderExcelImportRows_Street] DEFAULT (''),
        [PhoneNumber] NVARCHAR(50) NOT NULL CONSTRAINT [DF_ReaderExcelImportRows_PhoneNumber] DEFAULT (''),
        [IssueDateText] NVARCHAR(50) NOT NULL CONSTRAINT [DF_ReaderExcelImportRows_IssueDateText] DEFAULT (''),
        [IssueDate] DATETIME2 NULL,
        [ExpiredDateText] NVARCHAR(50) NOT NULL CONSTRAINT [DF_ReaderExcelImportRows_ExpiredDateText] DEFAULT (''),
        [ExpiredDate] DATETIME2 NULL,
        [ReaderTypeText] NVARCHAR(250) NOT NULL CONSTRAINT [DF_ReaderExcelImportRows_ReaderTypeText] DEFAULT (''),
        [ReaderTypeId] UNIQUEIDENTIFIER NULL,
        [UserName] NVARCHAR(100) NOT NULL CONSTRAINT [DF_ReaderExcelImportRows_UserName] DEFAULT (''),
        [ProtectedPassword] NVARCHAR(MAX) NULL,
        [ReaderId] UNIQUEIDENTIFIER NOT NULL CONSTRAINT [DF_ReaderExcelImportRows_ReaderId] DEFAULT ('00000000-0000-0000-0000-000000000000'),
        [UserId] UNIQUEIDENTIFIER NOT NULL CONSTRAINT [DF_ReaderExcelImportRows_UserId] DEFAULT ('00000000-0000-0000-0000-000000000000'),
        CONSTRAINT [PK_ReaderExcelImportRows] PRIMARY KEY ([Id]),
        CONSTRAINT [FK_ReaderExcelImportRows_Batch] FOREIGN KEY ([BatchId])
            REFERENCES [dbo].[ReaderExcelImportBatches] ([Id]) ON DELETE CASCADE
    );
END;

IF OBJECT_ID(N'[dbo].[ReaderExcelImportRows]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH(N'[dbo].[ReaderExcelImportRows]', N'ExpiredDateText') IS NULL
    BEGIN
        ALTER TABLE [dbo].[ReaderExcelImportRows] ADD [ExpiredDateText] NVARCHAR(50) NOT NULL CONSTRAINT [DF_ReaderExcelImportRows_ExpiredDateText] DEFAULT ('');
    END;

    IF COL_LENGTH(N'[dbo].[ReaderExcelImportRows]', N'ExpiredDate') IS NULL
    BEGIN
        ALTER TABLE [dbo].[ReaderExcelImportRows] ADD [ExpiredDate] DATETIME2 NULL;
    END;

    IF COL_LENGTH(N'[dbo].[ReaderExcelImportRows]', N'AccountCreationFee') IS NULL
    BEGIN
        ALTER TABLE [dbo].[ReaderExcelImportRows] ADD [AccountCreationFee] DECIMAL(18, 2) NULL;
    END;
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ReaderExcelImportBatches_App_User_Date' AND object_id = OBJECT_ID(N'[dbo].[ReaderExcelImportBatches]'))
BEGIN
    CREATE INDEX [IX_ReaderExcelImportBatches_App_User_Date]
        ON [dbo].[ReaderExcelImportBatches] ([ApplicationId], [CreatedByUserId], [CreatedDate]);
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ReaderExcelImportRows_Batch_RowNumber' AND object_id = OBJECT_ID(N'[dbo].[ReaderExcelImportRows]'))
BEGIN
    CREATE UNIQUE INDEX [IX_ReaderExcelImportRows_Batch_RowNumber]
        ON [dbo].[ReaderExcelImportRows] ([BatchId], [RowNumber]);
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ReaderExcelImportRows_App_Batch_Status' AND object_id = OBJECT_ID(N'[dbo].[ReaderExcelImportRows]'))
BEGIN
    CREATE INDEX [IX_ReaderExcelImportRows_App_Batch_Status]
        ON [dbo].[ReaderExcelImportRows] ([ApplicationId], [BatchId], [Status]);
END;
");
            _schemaEnsured = true;
            return;
        }
        catch
        {
            // Không khóa các API khác nếu DBMS từ chối ghi lược đồ. Lỗi truy vấn/credential vẫn lan ra bên dưới.
            return;
        }
        finally { _schemaLock.Release(); }
    }

    /// <summary>
    /// The purpose chain includes the application id, so data protected for one application cannot
    /// be unprotected with another application's protector. Protect and Unprotect calls must use
    /// the same id.
    /// </summary>
    private IDataProtector Protector(Guid app) => _protection.CreateProtector("UserCardExcelImport", app.ToString());

    /// <summary>
    /// Ownership filter: a batch is visible only to the user who created it, within its
    /// application, so another user's batch id behaves as not found.
    /// </summary>
    private IQueryable<ReaderExcelImportBatch> Owned(Guid app, Guid batch, Framework.Business.RequestUser actor) => _db.ReaderExcelImportBatches.Where(x => x.ApplicationId == app && x.Id == batch && x.CreatedByUserId == actor.UserId);

    /// <summary>
    /// Tracked load of an owned batch that throws InvalidOperationException when the batch is
    /// missing or not owned. The jobs use it at start and again to reload after clearing the change
    /// tracker.
    /// </summary>
    private async Task<ReaderExcelImportBatch> BatchAsync(Guid app, Guid batch, Framework.Business.RequestUser actor)
    {
        await EnsureSchemaAsync();
        return await Owned(app, batch, actor).SingleOrDefaultAsync() ?? throw new InvalidOperationException("Không tìm thấy lô import của bạn.");
    }

    /// <summary>
    /// Same fields in the same order as the projection in GetAsync, so a change to the response
    /// shape must be made in both places.
    /// </summary>
    private static ExcelImportBatchResponse Map(ReaderExcelImportBatch b) => new(b.Id, b.FileName, b.LibraryId, b.Status, b.Total, b.Valid, b.Invalid, b.Success, b.Failed, b.Checkpoint, b.Error);

    /// <summary>
    /// Accepts only a non-empty .xlsx within the parser's size limit, and LibraryAsync must accept
    /// the library. The batch is saved as Pending with its bytes encrypted before they reach the
    /// database, and only the file name without any directory part is stored.
    /// </summary>
    public async Task<ExcelImportBatchResponse> StartAsync(Guid applicationId, Guid libraryId, string fileName, byte[] file, Framework.Business.RequestUser actor)
    {
        await EnsureSchemaAsync();
        if (!fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || file.Length == 0 || file.Length > UserCardExcelParser.MaxFileBytes) throw new ArgumentException("Chỉ nhận file .xlsx có dung lượng tối đa 20 MB.");
        await LibraryAsync(applicationId, libraryId);
        var batch = new ReaderExcelImportBatch { Id = Guid.NewGuid(), ApplicationId = applicationId, CreatedByUserId = actor.UserId, LibraryId = libraryId, FileName = Path.GetFileName(fileName), CreatedDate = DateTime.UtcNow, ProtectedFile = Protector(applicationId).Protect(file) };
        _db.ReaderExcelImportBatches.Add(batch);
        await _db.SaveChangesAsync();
        // The batch is saved before enqueueing so the job can find it. If the enqueue throws, the
        // batch becomes FailedValidation and its file is dropped; ValidateAsync then has nothing
        // to read, so the user must upload again.
        try { _jobs.Enqueue<IUserCardExcelImportService>(x => x.ValidateAsync(applicationId, batch.Id, actor, CancellationToken.None)); }
        catch { batch.Status = "FailedValidation"; batch.Error = "Không thể xếp lịch kiểm tra. Vui lòng tải lại tệp."; batch.ProtectedFile = null; await _db.SaveChangesAsync(); throw; }
        return Map(batch);
    }

    /// <summary>
    /// Projects the response inside the query without tracking. It throws the same not-found error
    /// as BatchAsync when the caller does not own the batch.
    /// </summary>
    public async Task<ExcelImportBatchResponse> GetAsync(Guid applicationId, Guid batchId, Framework.Business.RequestUser actor) { await EnsureSchemaAsync(); return await Owned(applicationId, batchId, actor).AsNoTracking().Select(b => new ExcelImportBatchResponse(b.Id, b.FileName, b.LibraryId, b.Status, b.Total, b.Valid, b.Invalid, b.Success, b.Failed, b.Checkpoint, b.Error)).SingleOrDefaultAsync() ?? throw new InvalidOperationException("Không tìm thấy lô import của bạn."); }

    public async Task<ExcelImportRowsResponse> GetRowsAsync(Guid applicationId, Guid batchId, string? status, int page, int pageSize, Framework.Business.RequestUser actor)
    {
        // GetAsync is called here only for its ownership check. Page is raised to at least 1 and
        // pageSize is clamped to 1..BatchSize, so page 0 with size 500 becomes page 1 with size
        // 100.
        await GetAsync(applicationId, batchId, actor); page = Math.Max(page, 1); pageSize = Math.Clamp(pageSize, 1, BatchSize);
        IQueryable<ReaderExcelImportRow> query = _db.ReaderExcelImportRows.AsNoTracking().Where(x => x.ApplicationId == applicationId && x.BatchId == batchId);
        // "errors" is a pseudo-status covering both validation (Invalid) and import (Failed)
        // rejections; any other non-empty value must match a stored status exactly.
        if (status == "errors") query = query.Where(x => x.Status == "Invalid" || x.Status == "Failed"); else if (!string.IsNullOrEmpty(status)) query = query.Where(x => x.Status == status);
        var total = await query.CountAsync();
        // Rows are ordered by spreadsheet row number, so page 3 of size 20 skips 40 rows and takes
        // the next 20. total counts every matching row, not just this page.
        return new(await query.OrderBy(x => x.RowNumber).Skip((page - 1) * pageSize).Take(pageSize).Select(x => new ExcelImportRowResponse(x.RowNumber, x.Code, x.Name, x.BirthdayText, x.Street, x.PhoneNumber, x.IssueDateText, x.ExpiredDateText, x.ReaderTypeText, x.UserName, x.Status, x.Error, x.AccountCreationFee)).ToListAsync(), total, page, pageSize);
    }

    /// <summary>
    /// Parses the stored file and stages one row per line. It proceeds only while the batch is
    /// Pending, Validating or FailedValidation and still holds its file, so a retry after success
    /// returns at once.
    /// </summary>
    [Queue(QueueName)]
    [AutomaticRetry(Attempts = 3)]
    public async Task ValidateAsync(Guid applicationId, Guid batchId, Framework.Business.RequestUser actor, CancellationToken cancellationToken)
    {
        using var connection = _storage.GetConnection();
        // ConfirmAsync and ProcessAsync take the same lock name, so the three never interleave on
        // one batch. If the lock cannot be acquired within five seconds the call throws, and for
        // the jobs Hangfire's retry applies.
        using var mutex = connection.AcquireDistributedLock($"reader-excel:{batchId}", TimeSpan.FromSeconds(5));
        var batch = await BatchAsync(applicationId, batchId, actor);
        if (batch.Status is not ("Pending" or "Validating" or "FailedValidation") || batch.ProtectedFile is null) return;
        // Validating is saved before work starts, so polling clients see progress and a retry of
        // an interrupted run still passes the status check above.
        batch.Status = "Validating"; batch.Error = null; await _db.SaveChangesAsync(cancellationToken);

        try
        {
            // The library is checked again because it may have been deactivated since upload.
            await LibraryAsync(applicationId, batch.LibraryId);
            var categories = await CategoriesAsync(applicationId);
            // The file is decrypted only in memory. The parser also receives the reader-type
            // categories loaded above and returns each staged row paired with its plain-text
            // password.
            var rows = UserCardExcelParser.Parse(Protector(applicationId).Unprotect(batch.ProtectedFile), categories);
            batch.Total = rows.Count;
            // The policy check is on only when this parameter's value is "true" in any letter
            // case; a missing parameter or any other value turns it off.
            var passwordPolicyEnabled = string.Equals((await _parameters.FindByKeyAsync(applicationId, "galrevan-AdminSetting-PasswordPolicyActiveStatus"))?.Value, "true", StringComparison.OrdinalIgnoreCase);

            // Rows at or below Checkpoint were saved by an earlier attempt and are skipped, so
            // with Checkpoint 200 the run resumes at row 201. Total is recomputed from the whole
            // file on every attempt.
            foreach (var chunk in rows.Where(x => x.Row.RowNumber > batch.Checkpoint).Chunk(BatchSize))
            {
                foreach (var (row, password) in chunk)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    row.BatchId = batchId; row.ApplicationId = applicationId;
                    // The code and user name checks run whatever the row's current status, so a
                    // row the parser already rejected can gain more reasons. The password check
                    // below applies only to rows that are still Valid.
                    if (row.Code.Length > 0 && await _partners.FindByCodeAsync(applicationId, row.Code) is not null) UserCardExcelParser.Invalidate(row, "Mã bạn đọc đã tồn tại.");
                    if (row.UserName.Length > 0 && !await _users.IsUsernameAvailability(applicationId, row.UserName)) UserCardExcelParser.Invalidate(row, "Tài khoản đã tồn tại.");
                    if (row.Status == "Valid" && password.Length > 0 && passwordPolicyEnabled && !(await _passwordValidator.ValidateAsync(new RegistrationPasswordValidationContext { ApplicationId = applicationId, ActorId = actor.UserId, Password = password, UserName = row.UserName }, cancellationToken)).IsValid) UserCardExcelParser.Invalidate(row, "Mật khẩu không đáp ứng chính sách hiện tại.");
                    // Only a row that is still Valid keeps its password, encrypted with the
                    // application's protector, so an invalid row's password is never stored.
                    if (row.Status == "Valid" && password.Length > 0) row.ProtectedPassword = Protector(applicationId).Protect(password);
                    // Counters are saved in the same SaveChanges as the chunk and its Checkpoint,
                    // so rows skipped on resume are never counted twice.
                    if (row.Status == "Valid") batch.Valid++; else batch.Invalid++;
                    _db.ReaderExcelImportRows.Add(row);
                    batch.Checkpoint = row.RowNumber;
                }
                // One save per chunk writes the rows together with the counters and Checkpoint. A
                // crash loses at most the unsaved chunk, which the retry redoes.
                await _db.SaveChangesAsync(cancellationToken);
                // Detaching saved rows keeps the change tracker from growing with the size of the
                // file.
                foreach (var item in chunk) _db.Entry(item.Row).State = EntityState.Detached;
            }

            // Dropping the file stops validation from running again for this batch. Checkpoint is
            // reset to 0 because ProcessAsync reuses it for its own progress.
            batch.Status = "Validated"; batch.ProtectedFile = null; batch.Checkpoint = 0; await _db.SaveChangesAsync(cancellationToken);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error)
        {
            // Clearing the tracker discards the failed chunk's unsaved rows and counters before
            // the batch is reloaded, so only the error state is written. InvalidDataException
            // messages are shown to the user as they are; other errors get a generic retry
            // message. The rethrow lets Hangfire's three attempts apply.
            _db.ChangeTracker.Clear();
            batch = await BatchAsync(applicationId, batchId, actor);
            batch.Status = "FailedValidation";
            batch.Error = error is InvalidDataException ? error.Message : "Không thể kiểm tra tệp. Hệ thống sẽ thử lại; nếu vẫn lỗi, vui lòng tải lại tệp.";
            await _db.SaveChangesAsync();
            throw;
        }
    }

    /// <summary>
    /// User step between validation and import. A repeat call while the batch is Queued, Processing
    /// or finished returns the current state without a second job. Otherwise only a Validated or
    /// FailedImport batch with at least one valid row is accepted.
    /// </summary>
    public async Task<ExcelImportBatchResponse> ConfirmAsync(Guid applicationId, Guid batchId, Framework.Business.RequestUser actor)
    {
        using var connection = _storage.GetConnection();
        using var mutex = connection.AcquireDistributedLock($"reader-excel:{batchId}", TimeSpan.FromSeconds(5));
        var batch = await BatchAsync(applicationId, batchId, actor);

        if (batch.Status is "Queued" or "Processing" or "Completed" or "CompletedWithError") return Map(batch);
        if (batch.Status is not ("Validated" or "FailedImport") || batch.Valid == 0) throw new InvalidOperationException("Chỉ xác nhận lô đã kiểm tra và có bạn đọc hợp lệ.");
        await LibraryAsync(applicationId, batch.LibraryId);
        // The previous status is kept so that, if the enqueue throws, the batch is restored and
        // can be confirmed again.
        var previous = batch.Status; batch.Status = "Queued"; batch.Error = null;
        await _db.SaveChangesAsync();
        try { _jobs.Enqueue<IUserCardExcelImportService>(x => x.ProcessAsync(applicationId, batchId, actor, CancellationToken.None)); }
        catch { batch.Status = previous; await _db.SaveChangesAsync(); throw; }
        return Map(batch);
    }

    /// <summary>
    /// Turns staged Valid rows into an account, when a user name was given, and a reader card,
    /// saving after every row. Rows already started are marked Processing and picked up again on
    /// the next attempt. The pre-assigned ReaderId and UserId are used to find anything an
    /// interrupted attempt already created.
    /// </summary>
    [Queue(QueueName)]
    [AutomaticRetry(Attempts = 3)]
    public async Task ProcessAsync(Guid applicationId, Guid batchId, Framework.Business.RequestUser actor, CancellationToken cancellationToken)
    {
        using var connection = _storage.GetConnection();
        using var mutex = connection.AcquireDistributedLock($"reader-excel:{batchId}", TimeSpan.FromSeconds(5));
        var batch = await BatchAsync(applicationId, batchId, actor);
        // Queued is the normal entry state; Processing and FailedImport let a Hangfire retry or a
        // fresh confirmation resume the work.
        if (batch.Status is not ("Queued" or "Processing" or "FailedImport")) return;
        batch.Status = "Processing"; batch.Error = null; await _db.SaveChangesAsync(cancellationToken);
        try
        {
            var library = await LibraryAsync(applicationId, batch.LibraryId);
            while (true)
            {
                // Each pass re-queries the first 100 rows still Valid or Processing. Finished rows
                // are Success or Failed and drop out, so the loop ends when none remain.
                var rows = await _db.ReaderExcelImportRows.Where(x => x.ApplicationId == applicationId && x.BatchId == batchId && (x.Status == "Valid" || x.Status == "Processing")).OrderBy(x => x.RowNumber).Take(BatchSize).ToListAsync(cancellationToken);
                if (rows.Count == 0) break;
                foreach (var row in rows)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Rows that reach this stage are expected to carry a ReaderTypeId and an
                    // IssueDate; both are dereferenced below without checks.
                    var readerType = await _categories.FindAsync(applicationId, "reader-type", row.ReaderTypeId!.Value);
                    // existing and user are non-null only when an earlier attempt got partway
                    // through this row.
                    var existing = await _partners.FindAsync(applicationId, row.ReaderId);
                    GALREVAN.Identity.DB.Entities.IdmUser? user = row.UserName.Length == 0 ? null : await _users.FindAsync(applicationId, row.UserId);
                    // Rechecks what may have changed since validation: the reader type must still
                    // exist, must not be deleted and must have a code. The code and user name must
                    // not be held by someone else; a code owned by this row's ReaderId, or an
                    // account found under this row's UserId, is not a conflict.
                    var failure = readerType is null || readerType.IsDeleted || string.IsNullOrWhiteSpace(readerType.Code) ? "Kiểu bạn đọc không còn hợp lệ." : null;
                    if (row.Code.Length > 0 && await _partners.FindByCodeAsync(applicationId, row.Code) is { } taken && taken.Id != row.ReaderId) failure = "Mã bạn đọc đã được sử dụng sau khi kiểm tra.";
                    if (row.UserName.Length > 0 && user is null && !await _users.IsUsernameAvailability(applicationId, row.UserName)) failure = "Tài khoản đã được sử dụng sau khi kiểm tra.";
                    if (failure is not null)
                    {
                        // A row whose partner or account already exists cannot be marked Failed.
                        // The job therefore throws, and the batch goes to FailedImport so it can
                        // be resumed later.
                        if (existing is not null || user is not null) throw new InvalidOperationException("Lô có dòng đã tạo một phần cần tiếp tục xử lý.");
                        // The password is cleared on every final row status, and Checkpoint is
                        // saved with the row before the loop moves on.
                        row.Status = "Failed"; row.Error = failure; row.ProtectedPassword = null; batch.Failed++;
                        batch.Checkpoint = row.RowNumber;
                        await _db.SaveChangesAsync(cancellationToken);
                        _db.Entry(row).State = EntityState.Detached; continue;
                    }
                    row.Status = "Processing";
                    // A generated code is saved together with the Processing status before
                    // anything is created, so a retry reuses the same number instead of drawing a
                    // new one. The sequence is chosen by library, reader type and issue year.
                    if (row.Code.Length == 0) { row.Code = await NextCodeAsync(applicationId, library.Code, readerType!.Code, row.IssueDate!.Value.Year); }
                    await _db.SaveChangesAsync(cancellationToken);

                    // Catches a sequence that hands out a code already used by another reader, for
                    // example one seeded below the existing codes.
                    if (await _partners.FindByCodeAsync(applicationId, row.Code) is { } other && other.Id != row.ReaderId)
                    {
                        row.Status = "Failed"; row.Error = "Mã sequence bị trùng. Cần kiểm tra cấu hình sequence."; row.ProtectedPassword = null; batch.Failed++;
                        batch.Checkpoint = row.RowNumber;
                        await _db.SaveChangesAsync(cancellationToken);
                        _db.Entry(row).State = EntityState.Detached; continue;
                    }
                    if (row.UserName.Length > 0 && user is null)
                    {
                        // The account is created with the row's pre-assigned UserId. The check
                        // that follows keeps the resume lookup by UserId above reliable.
                        user = await _users.CreateAsync(applicationId, new UserCreateModel { Id = row.UserId, ApplicationId = applicationId, Name = row.Name, UserName = row.UserName, Password = Protector(applicationId).Unprotect(row.ProtectedPassword), IsActive = true, TypeObj = Identity.Entities.Enums.UserTypeEnum.Reader }, actor);
                        if (user.Id != row.UserId) throw new InvalidOperationException("Identity service không giữ ID đã cấp cho dòng import.");
                    }

                    // The duration policy is read from the reader type's metadata and fills
                    // ExpiredDate only when the row left it empty; for example an issue date of
                    // 15/03/2024 and a value of 12 gives 15/03/2025, written back as dd/MM/yyyy so
                    // the row listing shows it; the error export keeps the template's columns.
                    var durationPolicy = readerType!.MetadataContentObjs?.FirstOrDefault(x => x.FieldName == "AccountDurationMonths")?.FieldValues;
                    // A missing, non-integer, zero or negative duration, or a missing issue date,
                    // leaves ExpiredDate as it was imported.
                    if (row.ExpiredDate is null && int.TryParse(durationPolicy, NumberStyles.Integer, CultureInfo.InvariantCulture, out var durationMonths) && durationMonths > 0 && row.IssueDate.HasValue)
                    {
                        row.ExpiredDate = row.IssueDate.Value.AddMonths(durationMonths);
                        row.ExpiredDateText = row.ExpiredDate.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                    }
                    // A fee from the file wins; only when the row has none is the reader type's
                    // AccountCreationFee metadata used. A blank, unparsable or negative policy
                    // leaves the fee at 0, which is recorded as paid. For example a policy of
                    // "50000" gives unpaid with text 50000, and 12.50 is written as 12.5.
                    var fee = row.AccountCreationFee ?? 0m;
                    if (!row.AccountCreationFee.HasValue)
                    {
                        var policy = readerType.MetadataContentObjs?.FirstOrDefault(x => x.FieldName == "AccountCreationFee")?.FieldValues;
                        if (!string.IsNullOrWhiteSpace(policy) && decimal.TryParse(policy, NumberStyles.Any, CultureInfo.InvariantCulture, out var policyFee) && policyFee >= 0) fee = policyFee;
                    }
                    var paymentStatus = fee > 0 ? "unpaid" : "paid";
                    var paymentLabel = fee > 0 ? "Chưa thanh toán" : "Đã thanh toán";
                    var feeText = fee.ToString("0.##", CultureInfo.InvariantCulture);

                    // Id and Code come from the staged row, so the card keeps the identity checked
                    // above. Dates go both into typed fields and into metadata as yyyy-MM-dd.
                    var request = new UserCardRequestModel { Id = row.ReaderId, Code = row.Code, Name = row.Name, Street = row.Street, PhoneNumber = row.PhoneNumber, Birthday = row.Birthday, CreatedOnDate = row.IssueDate, Date = row.ExpiredDate, ExpiredDate = row.ExpiredDate, CardStatus = (int)Enums.UserCardStatusEnum.registration, DepartmentGroup = new ObjectT { Id = library.Id, Code = library.Code, Name = library.Name }, GroupType = new ObjectT { Id = readerType.Id, Code = readerType.Code, Name = readerType.Name }, UserId = user?.Id, AccountUserName = row.UserName.Length > 0 ? row.UserName : null, AccountCreationFee = fee, AccountCreationFeeStatus = paymentStatus, IsAccountCreationFeePaid = fee == 0, MetadataContentObjs = new List<GALREVAN.Framework.Entities.Metadata.MetaField> { new("CreatedOnDate", row.IssueDate!.Value.ToString("yyyy-MM-dd")), new("AccountCreationFee", feeText) { FieldValueTexts = feeText }, new("AccountCreationFeeStatus", paymentStatus) { FieldValueTexts = paymentLabel } } };
                    // Date and ExpiredDate metadata entries are added only when an expiry exists,
                    // whether it came from the file or from the duration policy.
                    if (row.ExpiredDate.HasValue) { var date = row.ExpiredDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); request.MetadataContentObjs.Add(new("Date", date) { FieldValueTexts = date }); request.MetadataContentObjs.Add(new("ExpiredDate", date) { FieldValueTexts = date }); }
                    await _cards.SaveAsync(applicationId, request, actor);

                    // Success is written row by row with Checkpoint, so an interruption leaves at
                    // most one row in Processing.
                    row.Status = "Success"; row.ProtectedPassword = null; row.Error = null; batch.Success++;
                    batch.Checkpoint = row.RowNumber;
                    await _db.SaveChangesAsync(cancellationToken);
                    _db.Entry(row).State = EntityState.Detached;
                }
            }

            // Moves each used sequence past this batch's codes. An exception from this step is
            // discarded and does not change the batch's final status.
            try { await CommitSequenceForBatchRowsAsync(applicationId, library.Code, batchId, cancellationToken); }
            catch { }
            // Invalid counts from validation are included, so 2 invalid lines and 0 import
            // failures end as CompletedWithError.
            batch.Status = batch.Invalid + batch.Failed > 0 ? "CompletedWithError" : "Completed"; batch.CompletedDate = DateTime.UtcNow;
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error)
        {
            // As in ValidateAsync, the tracker is cleared and the batch reloaded. Rows already
            // saved keep their Success, Failed or Processing status for the resume, and the
            // message includes the inner exception's message when there is one.
            _db.ChangeTracker.Clear();
            batch = await BatchAsync(applicationId, batchId, actor);
            batch.Status = "FailedImport";
            var details = error.InnerException is null ? error.Message : $"{error.Message} ({error.InnerException.Message})";
            batch.Error = $"Import bị gián đoạn: {details}. Hệ thống sẽ thử lại; bạn có thể tiếp tục từ checkpoint. Không tải lại lô này để tránh nhập trùng.";
            // CancellationToken.None saves the failure state regardless of the job token.
            await _db.SaveChangesAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Reads the running number from a reader code, trying several forms in order and returning -1
    /// when none fits. With prefix SVHN.24, the code SVHN.24.00012 gives 12 through the exact
    /// prefix. Separators (. - _) and leading zeros are dropped, and an all-zero suffix gives 0.
    /// </summary>
    private static int ExtractSequenceNumber(string? code, string expectedPrefix, string shortYear)
    {
        if (string.IsNullOrWhiteSpace(code)) return -1;
        var c = code.Trim();
        if (c.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var suffix = c[expectedPrefix.Length..].TrimStart('.', '-', '_').TrimStart('0');
            if (string.IsNullOrEmpty(suffix)) suffix = "0";
            if (int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out var exactSuffix)) return exactSuffix;
        }
        var expectedNoDot = expectedPrefix.Replace(".", "");
        // Second form, the prefix without dots: SVHN2400012 with prefix SVHN.24 matches SVHN24 and
        // gives 12.
        if (c.StartsWith(expectedNoDot, StringComparison.OrdinalIgnoreCase))
        {
            var suffix = c[expectedNoDot.Length..].TrimStart('.', '-', '_').TrimStart('0');
            if (string.IsNullOrEmpty(suffix)) suffix = "0";
            if (int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out var exactSuffix))
                return exactSuffix;
        }
        // Third form, any code containing a dot followed by the short year, taking the part after
        // it: XY.24-007 gives 7.
        var dotIndex = c.IndexOf("." + shortYear, StringComparison.OrdinalIgnoreCase);
        if (dotIndex >= 0)
        {
            var suffix = c[(dotIndex + 1 + shortYear.Length)..].TrimStart('.', '-', '_').TrimStart('0');
            if (string.IsNullOrEmpty(suffix)) suffix = "0";
            if (int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n;
        }
        // Cho phép giá trị sequence thuần kiểu 26400200001 nếu không trùng với code quá ngắn khác.
        if (c.Length >= 7 && c.StartsWith(shortYear) && long.TryParse(c, out _))
        {
            // A purely numeric code of at least 7 characters that starts with the short year drops
            // those digits, so 2400200001 gives 200001.
            var suffix = c[shortYear.Length..].TrimStart('0');
            if (string.IsNullOrEmpty(suffix)) suffix = "0";
            if (int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n;
        }
        // Last resort, the trailing digits: ABC-0042 gives 42. A suffix too large for int fails
        // TryParse and falls through to -1.
        var match = System.Text.RegularExpressions.Regex.Match(c, @"(\d+)$");
        if (match.Success)
        {
            var suffix = match.Groups[1].Value.TrimStart('0');
            if (string.IsNullOrEmpty(suffix)) suffix = "0";
            if (int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out var exactSuffix))
                return exactSuffix;
        }
        return -1;
    }

    /// <summary>
    /// Runs after processing to keep each code sequence ahead of the codes this batch actually
    /// used, including codes supplied in the file. Successful rows are grouped by reader type and
    /// issue year, using the current UTC year when the date is missing. Each group's key and prefix
    /// are built the same way NextCodeAsync builds them.
    /// </summary>
    private async Task CommitSequenceForBatchRowsAsync(Guid applicationId, string libraryCode, Guid batchId, CancellationToken cancellationToken)
    {
        var imported = await _db.ReaderExcelImportRows.AsNoTracking().Where(x => x.ApplicationId == applicationId && x.BatchId == batchId && x.Status == "Success" && x.ReaderTypeId.HasValue).Select(x => new { x.RowNumber, x.ReaderTypeId, x.Code, Year = x.IssueDate.HasValue ? x.IssueDate.Value.Year : DateTime.UtcNow.Year }).ToListAsync(cancellationToken);
        if (imported.Count == 0) return;
        foreach (var group in imported.GroupBy(x => new { x.ReaderTypeId, x.Year }))
        {
            var readerType = await _categories.FindAsync(applicationId, "reader-type", group.Key.ReaderTypeId!.Value);
            if (readerType is null || string.IsNullOrWhiteSpace(readerType.Code)) continue;
            var prefixCode = libraryCode.Trim().Trim('.'); var readerCode = readerType.Code.Trim().Trim('.');
            // Example: library HN and reader type SV give SVHN, while a reader type that already
            // ends in HN is kept as it is. With year 2024 the key is user-card_SVHN_24 and the
            // prefix is SVHN.24.
            var normalizedReaderCode = readerCode.EndsWith(prefixCode, StringComparison.Ordinal) ? readerCode : readerCode + prefixCode;
            var shortYear = $"{group.Key.Year % 100:00}";
            var seqCode = $"user-card_{normalizedReaderCode}_{shortYear}";
            var prefix = $"{normalizedReaderCode}.{shortYear}";
            var last = group.OrderBy(x => x.RowNumber).Last();

            var maxSuffix = group.Select(x => ExtractSequenceNumber(x.Code, prefix, shortYear)).Max();
            var fileSuffix = ExtractSequenceNumber(last.Code, prefix, shortYear);
            var maxUsed = Math.Max(maxSuffix, fileSuffix);
            // candidate is the next free number, or -1 when no code in the group yields one.
            var candidate = maxUsed >= 0 ? maxUsed + 1 : -1;
            var seq = await _sequences.FindAsync(applicationId, seqCode);
            if (seq is null)
            {
                // File dùng code ngoài sequence: tạo sequence kế thừa an toàn từ max + 1.
                // Bắt đầu mặc định từ 0002 để file gốc (0001) vẫn khả dụng nếu cần.
                var seedNumberNext = candidate > 0 ? candidate : 2;
                // Five-digit padding, the upper-cased prefix and the key format match the seed
                // written by NextCodeAsync, so both paths maintain the same sequence.
                await _sequences.SaveAsync(applicationId, new BaseService.Entities.Sequence { Id = Guid.NewGuid(), ApplicationId = applicationId, Code = seqCode, Name = "Tự động sinh code cho thẻ bạn đọc " + prefix, Prefix = prefix.ToUpperInvariant(), NumberNext = seedNumberNext, NumberIncrement = 1, Padding = 5, Implementation = "standard", IsActive = true }, false);
                continue;
            }
            // A sequence already at or beyond candidate is left alone. For example, codes up to 11
            // give candidate 12, which replaces a NumberNext of 10 but not one of 15.
            if (candidate <= seq.NumberNext) continue;
            // Không ghi candidate + 1; nếu không sẽ bỏ qua một khoảng như 260012 sau khi mã lớn nhất là 260011.
            seq.NumberNext = candidate;
            await _sequences.SaveAsync(applicationId, seq, false);
        }
    }

    /// <summary>
    /// Accepts only an active library-info record with a non-blank code, because that code becomes
    /// part of every generated reader code; anything else throws ArgumentException.
    /// </summary>
    private async Task<StockWarehouse> LibraryAsync(Guid app, Guid id)
    {
        var item = await _libraries.FindAsync(app, id);
        if (item is null || item.Type != "library-info" || string.IsNullOrWhiteSpace(item.Code) || !item.IsActive) throw new ArgumentException("Cơ sở không tồn tại, không hoạt động hoặc chưa có mã.");
        return item;
    }

    /// <summary>
    /// Loads every reader-type category in pages of 200 until CurrentPage reaches TotalPages. A
    /// TotalPages of 0 or 1 stops after the first call, and a null page or null content throws.
    /// </summary>
    private async Task<List<BaseCategoryEntity>> CategoriesAsync(Guid application)
    {
        var result = new List<BaseCategoryEntity>(); var query = new BaseCategoryQueryModel { CurrentPage = 1, PageSize = 200 };
        while (true)
        {
            var page = await _categories.GetAllAsync(application, "reader-type", query);
            if (page?.Content is null) throw new InvalidOperationException("Không tải được danh mục kiểu bạn đọc.");
            result.AddRange(page.Content);
            if (query.CurrentPage >= page.TotalPages) return result;
            query.CurrentPage += 1;
        }
    }

    /// <summary>
    /// Draws the next code from the sequence for this library, reader type and two-digit year. A
    /// missing sequence is created starting at 1 and the value returned by that save is used;
    /// otherwise the next value is requested. A blank result throws, so no row is saved with an
    /// empty code.
    /// </summary>
    private async Task<string> NextCodeAsync(Guid application, string libraryCode, string readerCode, int year)
    {
        var prefixCode = libraryCode.Trim().Trim('.'); var code = readerCode.Trim().Trim('.');
        var normalizedReaderCode = code.EndsWith(prefixCode, StringComparison.Ordinal) ? code : code + prefixCode;
        var prefix = $"{normalizedReaderCode}.{year % 100:00}"; var key = $"user-card_{normalizedReaderCode}_{year % 100:00}";
        string? value;
        if (await _sequences.FindAsync(application, key) is null)
        {
            // Tạo đúng một seed idempotent; mỗi dòng sau luôn dùng GetNextSequenceByCode để có mã riêng.
            value = (await _sequences.SaveAsync(application, new BaseService.Entities.Sequence { Id = Guid.NewGuid(), ApplicationId = application, Code = key, Name = "Tự động sinh code cho thẻ bạn đọc " + prefix, Prefix = prefix.ToUpperInvariant(), NumberNext = 1, NumberIncrement = 1, Padding = 5, Implementation = "standard", IsActive = true }, true))?.Value;
        }
        else
        {
            value = (await _sequences.GetNextSequenceByCode(application, key, true))?.Value;
        }
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("Không cấp được mã thẻ từ sequence.");
        return value;
    }

    /// <summary>
    /// Builds an .xlsx of the batch's Invalid and Failed rows for correction, after GetAsync
    /// confirms ownership. The bundled template is filled with the current reader types and its
    /// first sheet renamed. Row 1 gets the parser's headers plus two extra columns for the original
    /// row number and the error.
    /// </summary>
    public async Task<byte[]> ExportErrorsAsync(Guid applicationId, Guid batchId, Framework.Business.RequestUser actor)
    {
        await GetAsync(applicationId, batchId, actor);
        var rows = await _db.ReaderExcelImportRows.AsNoTracking().Where(x => x.ApplicationId == applicationId && x.BatchId == batchId && (x.Status == "Invalid" || x.Status == "Failed")).OrderBy(x => x.RowNumber).ToListAsync();
        using var engine = new ExcelEngine(); engine.Excel.DefaultVersion = ExcelVersion.Excel2016;
        using var template = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "TemplateExcel", "Mau_file_the_ban_doc.xlsx"));
        using var output = UserCardImportTemplate.Create(template, await CategoriesAsync(applicationId));
        var book = engine.Excel.Workbooks.Open(output); var sheet = book.Worksheets[0]; sheet.Name = "BanDocLoi";
        var headers = UserCardExcelParser.Headers.Concat(["Dòng trong file gốc", "Lỗi"]).ToArray();
        for (var i = 0; i < headers.Length; i++) sheet.Range[1, i + 1].Text = headers[i];
        for (var r = 0; r < rows.Count; r++)
        {
            // Data starts on sheet row 2, below the header. Cells are set through Text so codes
            // and dates stay exactly as staged, and the empty value leaves the ninth column blank.
            var item = rows[r]; var values = new[] { item.Code, item.Name, item.BirthdayText, item.Street, item.PhoneNumber, item.IssueDateText, item.ReaderTypeText, item.UserName, "", item.RowNumber.ToString(), item.Error ?? "" };
            for (var c = 0; c < values.Length; c++) sheet.Range[r + 2, c + 1].Text = values[c];
        }
        sheet.Range[1, 1, 1, headers.Length].CellStyle.Font.Bold = true; sheet.UsedRange.AutofitColumns();
        // The workbook is saved to memory and returned as bytes. The engine and the template and
        // output streams are disposed when the method returns.
        using var stream = new MemoryStream(); book.SaveAs(stream); return stream.ToArray();
    }
}
