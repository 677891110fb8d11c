// Stand-ins for the larger program's base-service, base-category, contact and system-parameter
// modules (other modules, backed by their own databases): only the members that this repository
// calls, working over the shared InMemoryStore.
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseService.Business.Sequence.Models;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Stubs;

namespace GALREVAN.BaseService.Entities
{
    public class BaseCategoryEntity
    {
        public Guid Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public bool IsDeleted { get; set; }
        public List<MetaField>? MetadataContentObjs { get; set; }
    }

    public class Sequence
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string? Name { get; set; }
        public string? Prefix { get; set; }
        public int NumberNext { get; set; }
        public int NumberIncrement { get; set; }
        public int Padding { get; set; }
        public string? Implementation { get; set; }
        public bool IsActive { get; set; }
    }
}

namespace GALREVAN.BaseService.Business.Sequence.Models
{
    public class SequenceValueModel
    {
        public string? Value { get; set; }
    }
}

namespace GALREVAN.BaseService.Business.Sequence
{
    public interface ISequenceService
    {
        Task<Entities.Sequence?> FindAsync(Guid applicationId, string code);

        /// <summary>Stores the sequence; with takeNext its next value is handed out too.</summary>
        Task<SequenceValueModel?> SaveAsync(Guid applicationId, Entities.Sequence sequence, bool takeNext);

        /// <summary>The next value, "{Prefix}.{NumberNext padded}"; with takeNext the sequence advances.</summary>
        Task<SequenceValueModel?> GetNextSequenceByCode(Guid applicationId, string code, bool takeNext);
    }

    public class SequenceService(InMemoryStore store) : ISequenceService
    {
        public Task<Entities.Sequence?> FindAsync(Guid applicationId, string code)
        {
            lock (store)
            {
                return Task.FromResult(Find(applicationId, code));
            }
        }

        public Task<SequenceValueModel?> SaveAsync(Guid applicationId, Entities.Sequence sequence, bool takeNext)
        {
            lock (store)
            {
                store.Sequences.RemoveAll(x => x.Id == sequence.Id);
                sequence.ApplicationId = applicationId;
                store.Sequences.Add(sequence);
                return Task.FromResult<SequenceValueModel?>(Next(sequence, takeNext));
            }
        }

        public Task<SequenceValueModel?> GetNextSequenceByCode(Guid applicationId, string code, bool takeNext)
        {
            lock (store)
            {
                var sequence = Find(applicationId, code);
                return Task.FromResult(sequence is null ? null : Next(sequence, takeNext));
            }
        }

        private Entities.Sequence? Find(Guid applicationId, string code) =>
            store.Sequences.FirstOrDefault(x => x.ApplicationId == applicationId && x.Code == code);

        private static SequenceValueModel Next(Entities.Sequence sequence, bool advance)
        {
            var value = $"{sequence.Prefix}.{sequence.NumberNext.ToString().PadLeft(sequence.Padding, '0')}";
            if (advance) sequence.NumberNext += sequence.NumberIncrement;
            return new SequenceValueModel { Value = value };
        }
    }
}

namespace GALREVAN.BaseCategories.Models
{
    public class BaseCategoryQueryModel
    {
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
    }
}

namespace GALREVAN.BaseCategory.Business
{
    public interface IBaseCategoryService
    {
        Task<BaseCategoryEntity?> FindAsync(Guid applicationId, string type, Guid id);
        Task<Pagination<BaseCategoryEntity>?> GetAllAsync(Guid applicationId, string type, BaseCategoryQueryModel query);
    }

    public class BaseCategoryService(InMemoryStore store) : IBaseCategoryService
    {
        public Task<BaseCategoryEntity?> FindAsync(Guid applicationId, string type, Guid id) =>
            Task.FromResult(Of(type).FirstOrDefault(x => x.Id == id));

        public Task<Pagination<BaseCategoryEntity>?> GetAllAsync(Guid applicationId, string type, BaseCategoryQueryModel query) =>
            Task.FromResult<Pagination<BaseCategoryEntity>?>(Pagination<BaseCategoryEntity>.Of(Of(type), query.CurrentPage, query.PageSize));

        private List<BaseCategoryEntity> Of(string type) => store.Categories.GetValueOrDefault(type) ?? new List<BaseCategoryEntity>();
    }
}

namespace GALREVAN.BaseContact.Business.ResPartners
{
    /// <summary>A contact; every reader card is one.</summary>
    public class ResPartnerModel
    {
        public Guid Id { get; set; }
        public string? Code { get; set; }
    }

    public interface IResPartnerService
    {
        Task<ResPartnerModel?> FindByCodeAsync(Guid applicationId, string code);
        Task<ResPartnerModel?> FindAsync(Guid applicationId, Guid id);
    }

    public class ResPartnerService(InMemoryStore store) : IResPartnerService
    {
        public Task<ResPartnerModel?> FindByCodeAsync(Guid applicationId, string code)
        {
            lock (store)
            {
                return Task.FromResult(store.Partners.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase)));
            }
        }

        public Task<ResPartnerModel?> FindAsync(Guid applicationId, Guid id)
        {
            lock (store)
            {
                return Task.FromResult(store.Partners.FirstOrDefault(x => x.Id == id));
            }
        }
    }
}

namespace GALREVAN.Dictionary.SystemParameters.Business
{
    public class SysParamModel
    {
        public string? Value { get; set; }
    }

    public interface ISysParamService
    {
        Task<SysParamModel?> FindByKeyAsync(Guid applicationId, string key);
    }

    public class SysParamService(InMemoryStore store) : ISysParamService
    {
        public Task<SysParamModel?> FindByKeyAsync(Guid applicationId, string key) =>
            Task.FromResult(store.Parameters.TryGetValue(key, out var value) ? new SysParamModel { Value = value } : null);
    }
}
