using GALREVAN.SLibrary.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.DB;

/// <summary>
/// The reader-card import tables. The host registers the context and picks its provider; the
/// tables are SQL Server's, created by the import service's own script.
/// </summary>
public class SLibraryDbContext(DbContextOptions<SLibraryDbContext> options) : DbContext(options)
{
    public DbSet<ReaderExcelImportBatch> ReaderExcelImportBatches => Set<ReaderExcelImportBatch>();

    public DbSet<ReaderExcelImportRow> ReaderExcelImportRows => Set<ReaderExcelImportRow>();
}
