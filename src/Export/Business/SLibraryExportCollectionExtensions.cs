/*
 * Registers the library's reader-card, user-card export and import, serial subscription template,
 * serial issue export and catalog export services in the dependency injection container, and
 * returns the same collection so calls can be chained. Every service is scoped, so one instance is
 * shared within a request. The Syncfusion license is registered first.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.SLibrary.Export.Business.Catalog;
using GALREVAN.SLibrary.Export.Business.SerialIssue;
using GALREVAN.SLibrary.Export.Business.SerialSubscription;
using GALREVAN.SLibrary.ExcelFlow.Business;
using GALREVAN.SLibrary.ExportImport.Business.UserCard;
using GALREVAN.SLibrary.ExportImport.Business.UserCard.ExcelImport;
using Syncfusion.Licensing;

namespace GALREVAN.SLibrary.Export.Business
{
    public static class SLibraryExportCollectionExtensions
    {
        private const string SyncfusionLicenseKey =
            "YOUR_SYNCFUSION_LICENSE_KEY";
        /// <summary>
        /// Meant to run once at startup. Calling it again registers the license again and adds
        /// duplicate scoped registrations, and a single resolve then returns the last one added.
        /// </summary>
        public static IServiceCollection RegisterSLibraryExportComponents(this IServiceCollection services)
        {
            // Register Syncfusion license once before any generator type initialization.
            SyncfusionLicenseProvider.RegisterLicense(SyncfusionLicenseKey);
            services.AddScoped<IReaderCardService, ReaderCardService>();
            services.AddScoped<IUserCardExportService, UserCardExportService>();
            services.AddDataProtection();
            services.AddScoped<IUserCardExcelImportService, UserCardExcelImportService>();
            services.AddScoped<ISerialSubscriptionExcelTemplateService, SerialSubscriptionExcelTemplateService>();
            services.AddScoped<ISerialIssueExportExcelService, SerialIssueExportExcelService>();
            services.AddScoped<ICatalogExportService, CatalogExportService>();

            return services;
        }
    }
}
