using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Export.Business;
using GALREVAN.Stubs;
using Hangfire;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.SLibrary.Export.Tests;

/// <summary>The library joined as a host joins it, over stand-ins that share one store.</summary>
public sealed class TestHost : IDisposable
{
    private readonly WebApplication _app;
    private readonly IServiceScope _scope;

    public TestHost()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Services.RegisterSLibraryExportComponents();
        // Store is set by its property initializer before this constructor body runs, so it is not
        // null here.
        builder.Services.AddModuleStandIns(Store);
        var database = Guid.NewGuid().ToString();
        builder.Services.AddDbContext<SLibraryDbContext>(options => options.UseInMemoryDatabase(database));
        builder.Services.AddHangfire(configuration => configuration.UseInMemoryStorage());
        _app = builder.Build();
        _scope = _app.Services.CreateScope();
    }

    public InMemoryStore Store { get; } = new();

    public IServiceProvider Services => _scope.ServiceProvider;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>A new scope, as a background job or another request gets.</summary>
    public T InNewScope<T>() where T : notnull => _app.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public void Dispose()
    {
        _scope.Dispose();
        ((IDisposable)_app).Dispose();
    }
}
