/*
 * Turns a dictionary of MARC-style field values into printable bibliography text for catalog
 * export. FormatMainEntry assembles a numbered entry from areas that BuildArea joins and AddArea
 * filters. FormatVolume and FormatClassification produce smaller strings, and GetCategory reuses
 * FormatClassification to pick a heading. ShouldRemoveParagraph decides whether a labelled
 * template paragraph has any data behind it, and ReplaceMarcFieldsAndClean fills {key} tokens. The
 * two Format overloads compress lists of call numbers into ranges, and field reads go through
 * GetValue or IsEmpty, so a missing key and a blank value are treated alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GALREVAN.SLibrary.Export.Business.Catalog.Model;

namespace GALREVAN.SLibrary.Export.Business.Catalog;

public static class MarcBibliographyFormatter
{
    /// <summary>
    /// Maps each optional paragraph label, matched case-insensitively at the start of a paragraph,
    /// to the field key whose emptiness decides whether ShouldRemoveParagraph drops it. No label is
    /// a prefix of another, so at most one entry can match a paragraph.
    /// </summary>
    public static readonly Dictionary<string, string> OptionalParagraphs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Phụ chú chung:"] = BibliographyMarcFields.GeneralNote,
        ["Phụ chú thư mục:"] = BibliographyMarcFields.BibliographyNote,
        ["Tóm tắt:"] = BibliographyMarcFields.Summary,
        ["Số tập:"] = BibliographyMarcFields.VolumeNumber,
        ["Giá tiền:"] = BibliographyMarcFields.Price,
        ["Ký hiệu kho:"] = BibliographyMarcFields.CallNumbers,
        ["Chỉ số phân loại:"] = BibliographyMarcFields.ClassificationNumber
    };

    /// <summary>
    /// Returns the hundreds heading for the first digit of the formatted classification, with the
    /// name stored at that index.
    /// </summary>
    public static (string CategoryNumber, string CategoryName) GetCategory(
        IReadOnlyDictionary<string, string> fields)
    {
        var first = FormatClassification(fields).FirstOrDefault(char.IsDigit);
        // FirstOrDefault yields '\0' when there is no digit, and char.IsDigit also accepts
        // non-ASCII digits, so this range check sends both cases to the unclassified pair.
        // Example: "895.9223/X" has first digit '8', which gives "800" and DdcCategoryNames[8].
        if (first is < '0' or > '9')
        {
            return ("UNCLASSIFIED", "CHƯA PHÂN LOẠI");
        }

        return ($"{first}00", DdcCategoryNames[first - '0']);
    }

    /// <summary>
    /// Builds one entry as "index. area . - area" in a fixed order: author and title, edition, host
    /// item title, publication, host relationship information, physical description, then the
    /// series in parentheses. Blank areas are dropped rather than left as empty separators.
    /// </summary>
    public static string FormatMainEntry(
        int itemIndex,
        IReadOnlyDictionary<string, string> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);

        var author = GetValue(fields, BibliographyMarcFields.Author);
        var title = BuildArea(fields,
            (BibliographyMarcFields.Title, string.Empty),
            (BibliographyMarcFields.ParallelTitle, " "),
            (BibliographyMarcFields.Subtitle, " "),
            (BibliographyMarcFields.Responsibility, " "));

        // Trailing periods are trimmed from the author before the title is joined, so "Author."
        // becomes "Author. Title" and not "Author.. Title". When only one of the two is present,
        // it is used unchanged.
        var mergedTitle = string.IsNullOrWhiteSpace(author)
            ? title
            : string.IsNullOrWhiteSpace(title)
                ? author
                : $"{author.TrimEnd('.')}. {title}";

        var areas = new List<string>();
        AddArea(areas, mergedTitle);
        AddArea(areas, GetValue(fields, BibliographyMarcFields.Edition));

        AddArea(areas, GetValue(fields, BibliographyMarcFields.HostItemTitle));

        AddArea(areas, BuildArea(fields,
            (BibliographyMarcFields.PublicationPlace, string.Empty),
            (BibliographyMarcFields.Publisher, " "),
            (BibliographyMarcFields.PublicationYear, " ")));
        AddArea(areas, GetValue(fields, BibliographyMarcFields.HostItemRelationshipInformation));
        AddArea(areas, BuildArea(fields,
            (BibliographyMarcFields.Pages, string.Empty),
            (BibliographyMarcFields.Illustrations, " "),
            (BibliographyMarcFields.Dimensions, " ")));

        var series = GetValue(fields, BibliographyMarcFields.Series);
        AddArea(areas, string.IsNullOrWhiteSpace(series) ? string.Empty : "(" + series + ")");

        // Example: index 3, author "Author.", title "Title" and edition "2nd ed." give the areas
        // "Author. Title" and "2nd ed.", which join as "3. Author. Title . - 2nd ed.". That text
        // already ends with a period, so none is appended.
        var formatted = $"{itemIndex}. {string.Join(" . - ", areas)}";
        // Collapses every run of two or more spaces or tabs into a single space, then trims the
        // ends.
        formatted = Regex.Replace(formatted, "[ \\t]{2,}", " ").Trim();
        return formatted.EndsWith('.') ? formatted : formatted + ".";
    }

    /// <summary>
    /// Joins the volume number and name as "number : name", or returns whichever one is present, or
    /// an empty string. ShouldRemoveParagraph keeps the volume paragraph when either value is
    /// present, which matches this.
    /// </summary>
    public static string FormatVolume(IReadOnlyDictionary<string, string> fields)
    {
        var number = GetValue(fields, BibliographyMarcFields.VolumeNumber);
        var name = GetValue(fields, BibliographyMarcFields.VolumeName);

        return !string.IsNullOrWhiteSpace(number) && !string.IsNullOrWhiteSpace(name)
            ? $"{number} : {name}"
            : !string.IsNullOrWhiteSpace(number)
                ? number
                : !string.IsNullOrWhiteSpace(name)
                    ? name
                    : string.Empty;
    }

    /// <summary>
    /// Uses the same pattern as FormatVolume with a slash: "number/itemNumber", otherwise the one
    /// value present, otherwise an empty string.
    /// </summary>
    public static string FormatClassification(IReadOnlyDictionary<string, string> fields)
    {
        var number = GetValue(fields, BibliographyMarcFields.ClassificationNumber);
        var itemNumber = GetValue(fields, BibliographyMarcFields.ClassificationItemNumber);

        if(!string.IsNullOrWhiteSpace(number) && !string.IsNullOrWhiteSpace(itemNumber))
            return $"{number}/{itemNumber}";

        if(!string.IsNullOrWhiteSpace(number))
            return number;

        if(!string.IsNullOrWhiteSpace(itemNumber))
            return itemNumber;

        return string.Empty;
    }

    /// <summary>
    /// Returns true only when the trimmed text starts with an OptionalParagraphs label and the data
    /// behind that label is empty. Text that carries no known label is kept. The volume,
    /// classification and call number labels check two sources, because their printed value can
    /// come from either one.
    /// </summary>
    public static bool ShouldRemoveParagraph(
        string originalText,
        IReadOnlyDictionary<string, string> fields,
        IReadOnlyList<string>? callNumbers = null)
    {
        var trimmed = originalText.TrimStart();

        foreach (var rule in OptionalParagraphs)
        {
            if (!trimmed.StartsWith(rule.Key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (rule.Key.StartsWith("Số tập", StringComparison.OrdinalIgnoreCase))
            {
                return IsEmpty(fields, BibliographyMarcFields.VolumeNumber)
                       && IsEmpty(fields, BibliographyMarcFields.VolumeName);
            }

            if (rule.Key.StartsWith("Chỉ số phân loại", StringComparison.OrdinalIgnoreCase))
            {
                return IsEmpty(fields, BibliographyMarcFields.ClassificationNumber)
                       && IsEmpty(fields, BibliographyMarcFields.ClassificationItemNumber);
            }

            if (rule.Key.StartsWith("Ký hiệu kho", StringComparison.OrdinalIgnoreCase))
            {
                // Call numbers count as present if the list has any non-blank entry or the
                // CallNumbers field has a value. A null list counts as empty.
                return (callNumbers == null || !callNumbers.Any(x => !string.IsNullOrWhiteSpace(x)))
                       && IsEmpty(fields, BibliographyMarcFields.CallNumbers);
            }

            return IsEmpty(fields, rule.Value);
        }

        return false;
    }

    /// <summary>
    /// Replaces each "{key}" token with the trimmed field value, matching the token
    /// case-insensitively. A null value becomes an empty string, and tokens with no matching key
    /// stay in the text. Example: "{245a} / {245c}" with only 245a = " Title " gives "Title /
    /// {245c}".
    /// </summary>
    public static string ReplaceMarcFieldsAndClean(
    string template,
    IReadOnlyDictionary<string, string> fields)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(fields);

        foreach (var item in fields)
        {
            var token = "{" + item.Key + "}";

            template = template.Replace(
                token,
                item.Value?.Trim() ?? string.Empty,
                StringComparison.OrdinalIgnoreCase);
        }

        return template;
    }

    /// <summary>
    /// TotalCount is the number of distinct input codes, parsed or not. For blank input both
    /// properties stay at zero and empty.
    /// </summary>
    public sealed class CallNumberFormatResult
    {
        public int TotalCount { get; set; }

        public string FormattedCallNumbers { get; set; } = string.Empty;
    }

    #region Call number

    /// <summary>
    /// Compresses a list of call numbers into ranges and joins the groups with "; ". Example: "A1,
    /// A2, A3, A5; B01, X-?" gives "A1-A3, A5" for prefix A with one digit and "B01" for prefix B
    /// with two digits. "X-?" fails to parse, so the result is "A1-A3, A5; B01; X-?" with
    /// TotalCount 6.
    /// </summary>
    public static CallNumberFormatResult Format(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return new CallNumberFormatResult();
        }

        // Splits on commas, semicolons and line breaks, then trims and drops duplicates that
        // differ only by case, keeping the first spelling in input order.
        var originalCodes = input
            .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var parsed = new List<ParsedCallNumber>();
        var unparsed = new List<string>();

        foreach (var code in originalCodes)
        {
            var match = CodeRegex.Match(code);

            // Codes without trailing digits, or whose digits overflow long, are kept verbatim and
            // appended after all ranges.
            if (!match.Success ||
                !long.TryParse(match.Groups["number"].Value, out var number))
            {
                unparsed.Add(code);
                continue;
            }

            // NumberLength keeps zero padding apart: A01 and A1 both parse to 1 but land in
            // different groups. Original keeps the printed form for FormatRange.
            parsed.Add(new ParsedCallNumber
            {
                Original = code,
                Prefix = match.Groups["prefix"].Value,
                Number = number,
                NumberLength = match.Groups["number"].Value.Length
            });
        }

        var result = new List<string>();

        // GroupBy yields groups in the order of their first element, so the output follows the
        // input order of the prefixes.
        foreach (var prefixGroup in parsed
            .GroupBy(x => new { Prefix = x.Prefix.ToUpperInvariant(), x.NumberLength }))
        {
            var numbers = prefixGroup
                .OrderBy(x => x.Number)
                .ToList();

            var ranges = new List<string>();

            // numbers[0] always exists because every group from GroupBy has at least one element.
            var start = numbers[0];
            var end = start;

            for (var i = 1; i < numbers.Count; i++)
            {
                var current = numbers[i];

                // Only an increase of exactly one extends the range; any gap closes it.
                if (current.Number == end.Number + 1)
                {
                    // Tiếp tục range
                    end = current;
                    continue;
                }

                // Đóng range hiện tại
                ranges.Add(FormatRange(start, end));

                // Tạo range mới
                start = current;
                end = current;
            }

            // Thêm range cuối cùng
            ranges.Add(FormatRange(start, end));


            result.Add(string.Join(", ", ranges));
        }

        result.AddRange(unparsed);

        return new CallNumberFormatResult
        {
            TotalCount = originalCodes.Count,
            FormattedCallNumbers = string.Join("; ", result)
        };
    }

    /// <summary>
    /// Works like Format(input), but groups by prefix alone and names each group through the
    /// warehouses map. Each warehouse gets its own line as "Name: ranges", with one run per digit
    /// count inside the line. Unparsed codes follow as separate lines.
    /// </summary>
    public static CallNumberFormatResult Format(
    string input,
    IReadOnlyDictionary<string, string> warehouses)
    {
        ArgumentNullException.ThrowIfNull(warehouses);

        if (string.IsNullOrWhiteSpace(input))
        {
            return new CallNumberFormatResult();
        }

        var originalCodes = input
            .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var parsed = new List<ParsedCallNumber>();
        var unparsed = new List<string>();

        foreach (var code in originalCodes)
        {
            var match = CodeRegex.Match(code);

            if (!match.Success ||
                !long.TryParse(match.Groups["number"].Value, out var number))
            {
                unparsed.Add(code);
                continue;
            }

            // Trailing dots are trimmed from the prefix so a code such as "AB..12", whose lazy
            // prefix match is "AB.", groups with "AB12".
            parsed.Add(new ParsedCallNumber
            {
                Original = code,
                Prefix = match.Groups["prefix"].Value.TrimEnd('.'),
                Number = number,
                NumberLength = match.Groups["number"].Value.Length
            });
        }

        // Copies the map with a case-insensitive comparer so prefixes match warehouse keys
        // regardless of case. Keys that differ only by case make this constructor throw
        // ArgumentException.
        var warehouseMapping = new Dictionary<string, string>(
            warehouses,
            StringComparer.OrdinalIgnoreCase);

        var result = new List<string>();

        foreach (var group in parsed
            .GroupBy(x => x.Prefix, StringComparer.OrdinalIgnoreCase))
        {
            var key = group.Key;

            // A missing or blank mapping falls back to the group key, which is the prefix as first
            // seen in the input.
            var displayName =
                warehouseMapping.TryGetValue(key, out var mappedName) &&
                !string.IsNullOrWhiteSpace(mappedName)
                    ? mappedName.Trim()
                    : key;

            var warehouseRanges = new List<string>();

            foreach (var numberGroup in group
                .GroupBy(x => x.NumberLength))
            {
                var numbers = numberGroup
                    .OrderBy(x => x.Number)
                    .ToList();

                var start = numbers[0];
                var end = start;

                for (var i = 1; i < numbers.Count; i++)
                {
                    var current = numbers[i];
                    // Equal numbers, such as "A1" and "A.1", which both parse to prefix A and
                    // number 1, are folded into the current range instead of starting a new one.
                    if (current.Number == end.Number)
                        continue;
                    if (current.Number == end.Number + 1)
                    {
                        end = current;
                        continue;
                    }

                    warehouseRanges.Add(FormatRange(start, end));

                    start = current;
                    end = current;
                }

                warehouseRanges.Add(FormatRange(start, end));
            }

            result.Add($"{displayName}: {string.Join(", ", warehouseRanges)}");
        }

        result.AddRange(unparsed);

        return new CallNumberFormatResult
        {
            TotalCount = originalCodes.Count,
            FormattedCallNumbers = string.Join(Environment.NewLine, result)
        };
    }

    /// <summary>
    /// Prints the original spellings, so padding and dots survive: start A001 and end A004 give
    /// "A001-A004", and a single code is printed once.
    /// </summary>
    private static string FormatRange(
        ParsedCallNumber start,
        ParsedCallNumber end)
    {
        return start.Number == end.Number
            ? start.Original
            : $"{start.Original}-{end.Original}";
    }

    /// <summary>
    /// GetCategory indexes this array by the first classification digit, so the entries must stay
    /// in digit order from 0 to 9.
    /// </summary>
    private static readonly string[] DdcCategoryNames =
    [
        "TIN HỌC, THÔNG TIN & TÁC PHẨM TỔNG QUÁT", "TRIẾT HỌC & TÂM LÝ HỌC", "TÔN GIÁO", "KHOA HỌC XÃ HỘI", "NGÔN NGỮ", "KHOA HỌC",
        "CÔNG NGHỆ", "NGHỆ THUẬT & VUI CHƠI GIẢI TRÍ", "VĂN HỌC", "LỊCH SỬ & ĐỊA LÝ"
    ];

    /// <summary>
    /// Splits a code into an optional prefix ending in a non-digit, an optional dot and the
    /// trailing digits. The lazy prefix stops at the first split that leaves only digits at the
    /// end, so "ABC.0012" gives prefix "ABC" and number "0012". A code made only of digits gives an
    /// empty prefix.
    /// </summary>
    private static readonly Regex CodeRegex = new(
        @"^(?<prefix>.*?[^\d])?\.?(?<number>\d+)$",
        RegexOptions.Compiled);

    private sealed class ParsedCallNumber
    {
        public string Original { get; set; } = string.Empty;

        public string Prefix { get; set; } = string.Empty;

        public long Number { get; set; }

        public int NumberLength { get; set; }
    }

    #endregion

    /// <summary>
    /// Missing keys and whitespace-only values both yield an empty string; other values are
    /// trimmed.
    /// </summary>
    private static string GetValue(
        IReadOnlyDictionary<string, string> fields,
        string key)
    {
        return fields.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : string.Empty;
    }

    /// <summary>
    /// Concatenates the non-empty values in the given order and puts a part's prefix before it only
    /// when something precedes it, so a missing first part never leaves a leading separator.
    /// Example: empty Pages, Illustrations "ill." and Dimensions "24 cm" give "ill. 24 cm".
    /// </summary>
    private static string BuildArea(
        IReadOnlyDictionary<string, string> fields,
        params (string Key, string Prefix)[] parts)
    {
        var builder = new StringBuilder();
        foreach (var part in parts)
        {
            var value = GetValue(fields, part.Key);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (builder.Length > 0)
            {
                builder.Append(part.Prefix);
            }

            builder.Append(value);
        }

        return builder.ToString();
    }

    private static void AddArea(ICollection<string> areas, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            areas.Add(value);
        }
    }

    private static bool IsEmpty(
        IReadOnlyDictionary<string, string> fields,
        string key)
    {
        // Uses the same emptiness test as GetValue, so for a single key a paragraph is removed
        // exactly when the formatter would print nothing from that key.
        return !fields.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value);
    }
}
