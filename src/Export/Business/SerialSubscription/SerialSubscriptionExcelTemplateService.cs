/*
 * Returns the serial subscription Excel import template as an in-memory stream. It checks that the
 * workbook exists, copies it asynchronously into a MemoryStream and rewinds that stream. On
 * success it hands ownership of the stream to the caller.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace GALREVAN.SLibrary.Export.Business.SerialSubscription
{
    public class SerialSubscriptionExcelTemplateService : ISerialSubscriptionExcelTemplateService
    {
        private readonly IWebHostEnvironment _environment;
        private readonly ILogger<SerialSubscriptionExcelTemplateService> _logger;

        public SerialSubscriptionExcelTemplateService(IWebHostEnvironment environment, ILogger<SerialSubscriptionExcelTemplateService> logger)
        {
            _environment = environment;
            _logger = logger;
        }

        public async Task<MemoryStream> DownloadTemplateAsync()
        {
            // The path is built from AppContext.BaseDirectory, so the TemplateExcel folder must be
            // deployed next to the application binaries.
            var filePath = Path.Combine(AppContext.BaseDirectory, "TemplateExcel", "Mau_nhap_danh_sach_bao.xlsx");
            if (!File.Exists(filePath))
            {
                _logger.LogError("Excel template not found: {FilePath}", filePath);
                throw new FileNotFoundException("Không tìm thấy file Excel mẫu.", "Mau_nhap_danh_sach_bao.xlsx");
            }

            var memoryStream = new MemoryStream();
            try
            {
                // FileShare.Read with asynchronous I/O and an 81920-byte buffer lets concurrent
                // downloads read the same file.
                await using var fileStream = new FileStream(filePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read, 81920, true);
                await fileStream.CopyToAsync(memoryStream);
                // Rewinds the stream so the caller reads from the first byte. The caller must
                // dispose the returned stream.
                memoryStream.Position = 0;
                return memoryStream;
            }
            catch
            {
                // The stream is disposed only on failure, so a partly filled buffer does not leak
                // before the exception propagates.
                await memoryStream.DisposeAsync();
                throw;
            }
        }
    }
}
