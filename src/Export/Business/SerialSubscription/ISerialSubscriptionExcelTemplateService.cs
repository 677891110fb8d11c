namespace GALREVAN.SLibrary.Export.Business.SerialSubscription;

public interface ISerialSubscriptionExcelTemplateService
{
    /// <summary>The serial subscription template, rewound; the caller disposes it.</summary>
    Task<MemoryStream> DownloadTemplateAsync();
}
