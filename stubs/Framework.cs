// Stand-in for GALREVAN.Framework, the larger program's shared framework (another module, not in this
// repository): the request user, paging, metadata fields and their look-up, with only the members
// that this repository calls.
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.Framework.Business
{
    /// <summary>The signed-in user. A plain class: Hangfire serialises it with a job's arguments.</summary>
    public class RequestUser
    {
        public Guid UserId { get; set; }
    }
}

namespace GALREVAN.Framework.Entities.Metadata
{
    public class MetaField(string fieldName, string? fieldValues)
    {
        public string FieldName { get; set; } = fieldName;
        public string? FieldValues { get; set; } = fieldValues;
        public string? FieldValueTexts { get; set; }
    }
}

namespace GALREVAN.Framework.Common
{
    public class PaginationRequest
    {
        public int? CurrentPage { get; set; }
        public List<string>? ListTextSearch { get; set; }
        public List<Guid>? ListId { get; set; }
        public Guid? ApplicationId { get; set; }
    }

    public class Pagination<T>
    {
        public List<T> Content { get; set; } = new();
        public int TotalPages { get; set; }

        /// <summary>Page numbers start at 1.</summary>
        public static Pagination<T> Of(IEnumerable<T> items, int page, int pageSize)
        {
            var all = items.ToList();
            pageSize = Math.Max(pageSize, 1);
            return new Pagination<T>
            {
                Content = all.Skip((Math.Max(page, 1) - 1) * pageSize).Take(pageSize).ToList(),
                TotalPages = (all.Count + pageSize - 1) / pageSize
            };
        }
    }

    public class ObjectT
    {
        public Guid Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
    }

    public static class ListMetaFieldExtensions
    {
        /// <summary>The value of the first field of that name, or null.</summary>
        public static object? GetMetaFieldValue(this IEnumerable<MetaField>? metadata, string fieldName) =>
            metadata?.FirstOrDefault(field => field.FieldName == fieldName)?.FieldValues;
    }
}
