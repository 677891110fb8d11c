// Part of the stand-ins for the larger program's other modules (see README.md): the one in-memory
// store that they share, in place of those modules' own databases and search server, and the call
// that registers them in a host. A host or a test fills the store; seed.json is the example's.
using System.Text.Json;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseService.Business.Sequence;
using GALREVAN.BaseService.Entities;
using GALREVAN.Dictionary.SystemParameters.Business;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.NodeMng.Business;
using GALREVAN.SLibrary.Business.ResPartner.UserCard;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.Models;
using GALREVAN.SLibrary.Business.SearchServices;
using GALREVAN.SLibrary.Business.SercurityServices.Validator;
using GALREVAN.SWarehouse.Business.Stock.StockWarehouse;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.Stubs;

public class InMemoryStore
{
    /// <summary>The seed's application and user, for a host that has no sign-in.</summary>
    public Guid ApplicationId { get; set; }
    public Guid UserId { get; set; }
    /// <summary>Categories by type, such as "reader-type".</summary>
    public Dictionary<string, List<BaseCategoryEntity>> Categories { get; set; } = new();
    /// <summary>File-management nodes by type, such as "serial-issue".</summary>
    public Dictionary<string, List<NodeEntity>> Nodes { get; set; } = new();
    public List<SWarehouse.Entities.StockWarehouse> Libraries { get; set; } = new();
    public List<ResPartnerModel> Partners { get; set; } = new();
    public List<UserCardRequestModel> Cards { get; set; } = new();
    public List<UserCreateModel> Users { get; set; } = new();
    public List<Sequence> Sequences { get; set; } = new();
    /// <summary>System parameters by key.</summary>
    public Dictionary<string, string> Parameters { get; set; } = new();

    public static InMemoryStore Load(string path) =>
        JsonSerializer.Deserialize<InMemoryStore>(File.ReadAllText(path)) ?? new InMemoryStore();
}

public static class StandInServiceCollectionExtensions
{
    public static IServiceCollection AddModuleStandIns(this IServiceCollection services, InMemoryStore store)
    {
        services.AddSingleton(store);
        services.AddScoped<IFlatNodeService, FlatNodeService>();
        services.AddScoped<INodeService, NodeService>();
        services.AddScoped<ILibrarySearchService, LibrarySearchService>();
        services.AddScoped<IBaseCategoryService, BaseCategoryService>();
        services.AddScoped<IStockWarehouseService, StockWarehouseService>();
        services.AddScoped<IResPartnerService, ResPartnerService>();
        services.AddScoped<IUserCardServices, UserCardServices>();
        services.AddScoped<IUserService, UserService>();
        services.AddScoped<ISequenceService, SequenceService>();
        services.AddScoped<IRegistrationPasswordValidator, RegistrationPasswordValidator>();
        services.AddScoped<ISysParamService, SysParamService>();
        return services;
    }
}
