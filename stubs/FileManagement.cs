// Stand-ins for the larger program's file-management, node, metadata-query and library-search modules
// (other modules, backed by their own database and a search server): only the members that this
// repository calls, working over the shared InMemoryStore.
using System.Globalization;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.Stubs;

namespace GALREVAN.FileManagementService.Entities
{
    public class NodeEntity
    {
        public Guid Id { get; set; }
        public List<MetaField>? MetadataObj { get; set; }
    }
}

namespace GALREVAN.FileManagementService.Models
{
    public class FileSearchQueryModel
    {
        public List<string>? ListTextSearch { get; set; }
        public List<MetadataFilterQuery>? MetaDataQueries { get; set; }
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
        public List<string>? Types { get; set; }
        public List<Guid>? ListId { get; set; }
        public Guid ApplicationId { get; set; }
    }
}

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>Injected by the serial-issue export, which calls none of its members.</summary>
    public interface IFlatNodeService
    {
    }

    public class FlatNodeService : IFlatNodeService
    {
    }
}

namespace GALREVAN.Metadata.Models.Query
{
    public class MetadataFilterQuery
    {
        /// <summary>"AND" needs every filter to match; otherwise one is enough.</summary>
        public string? CombineOperators { get; set; }
        public string? LinkCombineOperators { get; set; }
        public List<MetadataFilterObject> Filters { get; set; } = new();
    }

    public class MetadataFilterObject
    {
        public string FieldName { get; set; } = string.Empty;
        /// <summary>"AND" needs every comparison to hold; otherwise one is enough.</summary>
        public string? LinkCombineOperators { get; set; }
        public List<CompareModel> Compare { get; set; } = new();
    }

    public class CompareModel
    {
        public string? FieldValues { get; set; }
        /// <summary>EQ, GE or LE.</summary>
        public string? FieldOperator { get; set; }
        /// <summary>TEXT or DATE; dates compare by day.</summary>
        public string? DataType { get; set; }
    }
}

namespace GALREVAN.NodeMng.Business
{
    public interface INodeService
    {
        Task<List<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids);
    }

    public class NodeService(InMemoryStore store) : INodeService
    {
        public Task<List<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var wanted = ids.ToHashSet();
            return Task.FromResult(store.Nodes.Values.SelectMany(nodes => nodes).Where(node => wanted.Contains(node.Id)).ToList());
        }
    }
}

namespace GALREVAN.SLibrary.Business.SearchServices
{
    public interface ILibrarySearchService
    {
        Task<Pagination<NodeEntity>?> FilterAsync(Guid applicationId, FileSearchQueryModel query, bool checkPermission);
    }

    /// <summary>
    /// Keeps the nodes of the requested types that meet every metadata query and hold each search
    /// text in one of their metadata values, then pages them. Permissions are not rebuilt.
    /// </summary>
    public class LibrarySearchService(InMemoryStore store) : ILibrarySearchService
    {
        public Task<Pagination<NodeEntity>?> FilterAsync(Guid applicationId, FileSearchQueryModel query, bool checkPermission)
        {
            var hits = (query.Types ?? new List<string>())
                .SelectMany(type => store.Nodes.GetValueOrDefault(type) ?? new List<NodeEntity>())
                .Where(node => (query.MetaDataQueries ?? new List<MetadataFilterQuery>()).All(metadataQuery => Matches(node, metadataQuery)))
                .Where(node => (query.ListTextSearch ?? new List<string>()).All(text =>
                    node.MetadataObj?.Any(field => field.FieldValues?.Contains(text, StringComparison.OrdinalIgnoreCase) == true) == true));
            return Task.FromResult<Pagination<NodeEntity>?>(Pagination<NodeEntity>.Of(hits, query.CurrentPage, query.PageSize));
        }

        private static bool Matches(NodeEntity node, MetadataFilterQuery query) =>
            Combine(query.CombineOperators, query.Filters, filter =>
                Combine(filter.LinkCombineOperators, filter.Compare, compare =>
                    Holds(node.MetadataObj.GetMetaFieldValue(filter.FieldName)?.ToString(), compare)));

        private static bool Combine<T>(string? combineOperator, IEnumerable<T> items, Func<T, bool> test) =>
            combineOperator == "AND" ? items.All(test) : items.Any(test);

        private static bool Holds(string? value, CompareModel compare)
        {
            if (compare.DataType != "DATE")
            {
                return compare.FieldOperator == "EQ" && string.Equals(value, compare.FieldValues, StringComparison.OrdinalIgnoreCase);
            }

            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, out var date) ||
                !DateTime.TryParse(compare.FieldValues, CultureInfo.InvariantCulture, out var bound))
            {
                return false;
            }

            return compare.FieldOperator switch
            {
                "GE" => date.Date >= bound.Date,
                "LE" => date.Date <= bound.Date,
                _ => date.Date == bound.Date
            };
        }
    }
}
