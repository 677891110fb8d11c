/*
 * Checks the MARC bibliography formatter against one fixed record and a few small ones: the
 * numbered main entry, volume, classification, subject category and placeholder filling, whether a
 * template paragraph is dropped for want of its fields, and how call numbers group into ranges
 * with a count. The last test resolves every service type that RegisterSLibraryExportComponents
 * adds, each from a TestHost scope.
 */
using GALREVAN.SLibrary.Export.Business;
using GALREVAN.SLibrary.Export.Business.Catalog;
using GALREVAN.SLibrary.Export.Business.Catalog.Model;
using Microsoft.Extensions.DependencyInjection;
using F = GALREVAN.SLibrary.Export.Business.Catalog.Model.BibliographyMarcFields;

namespace GALREVAN.SLibrary.Export.Tests;

public class CatalogAndRegistrationTests
{
    /// <summary>
    /// Dimensions holds a double space and GeneralNote only a space, so the expectations below also
    /// show how padded and blank values come out.
    /// </summary>
    private static readonly Dictionary<string, string> Record = new()
    {
        [F.Author] = "Nguyễn Du.", [F.Title] = "Truyện Kiều", [F.Subtitle] = "thơ", [F.Responsibility] = "Nguyễn Du",
        [F.Edition] = "Tái bản lần 2", [F.PublicationPlace] = "H.", [F.Publisher] = "Văn học", [F.PublicationYear] = "2020",
        [F.Pages] = "250 tr.", [F.Dimensions] = "21  cm", [F.Series] = "Văn học cổ điển", [F.VolumeNumber] = "T.1",
        [F.VolumeName] = "Quyển thượng", [F.ClassificationNumber] = "895.922", [F.ClassificationItemNumber] = "N", [F.GeneralNote] = " "
    };

    [Fact]
    public void Bibliography_record_gives_main_entry_volume_classification_and_category()
    {
        // Areas are joined by " . - ", the series goes in parentheses and "21  cm" comes out with
        // one space. The two-field case further down shows the author's "A.." ending in a single
        // dot.
        Assert.Equal("3. Nguyễn Du. Truyện Kiều thơ Nguyễn Du . - Tái bản lần 2 . - H. Văn học 2020 . - 250 tr. 21 cm . - (Văn học cổ điển).",
            MarcBibliographyFormatter.FormatMainEntry(3, Record));
        Assert.Equal("T.1 : Quyển thượng", MarcBibliographyFormatter.FormatVolume(Record));
        Assert.Equal("895.922/N", MarcBibliographyFormatter.FormatClassification(Record));
        // Here 895.922 maps to 800. Further down, a record holding only the item number 3K maps to
        // 300, and one holding only N maps to UNCLASSIFIED.
        Assert.Equal(("800", "VĂN HỌC"), MarcBibliographyFormatter.GetCategory(Record));
        // {245A} is filled from the title although its letter is upper case, while {999x}, which
        // the record has no value for, is left as written.
        Assert.Equal("Nhan đề: Truyện Kiều {999x}", MarcBibliographyFormatter.ReplaceMarcFieldsAndClean("Nhan đề: {245A} {999x}", Record));
    }

    [Fact]
    public void Paragraphs_and_categories_follow_the_fields_they_need()
    {
        // A paragraph goes when a field it names is blank, and a value of only spaces counts as
        // blank. {CallNumbers} is judged by the list passed in.
        Assert.True(MarcBibliographyFormatter.ShouldRemoveParagraph("  phụ chú chung: {500a}", Record));
        Assert.False(MarcBibliographyFormatter.ShouldRemoveParagraph("Số tập: {245n}", new Dictionary<string, string> { [F.VolumeName] = "x" }));
        Assert.True(MarcBibliographyFormatter.ShouldRemoveParagraph("Ký hiệu kho: {CallNumbers}", Record, new[] { " " }));
        Assert.False(MarcBibliographyFormatter.ShouldRemoveParagraph("Ký hiệu kho: {CallNumbers}", Record, new[] { "KD.001" }));
        Assert.False(MarcBibliographyFormatter.ShouldRemoveParagraph("Ghi chú riêng", Record));
        Assert.Equal("3. A. B.", MarcBibliographyFormatter.FormatMainEntry(3, new Dictionary<string, string> { [F.Author] = "A..", [F.Title] = "B" }));
        Assert.Equal(("UNCLASSIFIED", "CHƯA PHÂN LOẠI"), MarcBibliographyFormatter.GetCategory(new Dictionary<string, string> { [F.ClassificationItemNumber] = "N" }));
        Assert.Equal(("300", "KHOA HỌC XÃ HỘI"), MarcBibliographyFormatter.GetCategory(new Dictionary<string, string> { [F.ClassificationItemNumber] = "3K" }));
    }

    [Fact]
    public void Call_numbers_collapse_into_ranges_with_their_count()
    {
        // Entries are split on commas, semicolons and line breaks. kd.001 repeats KD.001 and is
        // counted once, so eight entries give 7.
        const string input = "KD.001, KD.002; KD.003\nKD.005, X, kd.001, VV.12, VV.100";
        var plain = MarcBibliographyFormatter.Format(input);
        Assert.Equal("KD.001-KD.003, KD.005; VV.12; VV.100; X", plain.FormattedCallNumbers);
        Assert.Equal(7, plain.TotalCount);

        // Warehouse keys match prefixes regardless of case and names are trimmed. The blank name
        // falls back to the prefix "VV", and X, with no warehouse, gets a line of its own.
        var byWarehouse = MarcBibliographyFormatter.Format(input, new Dictionary<string, string> { ["kd"] = " Kho đọc ", ["VV"] = " " });
        Assert.Equal(string.Join(Environment.NewLine, "Kho đọc: KD.001-KD.003, KD.005", "VV: VV.12, VV.100", "X"), byWarehouse.FormattedCallNumbers);
        Assert.Equal(7, byWarehouse.TotalCount);

        Assert.Equal((0, ""), (MarcBibliographyFormatter.Format(" ").TotalCount, MarcBibliographyFormatter.Format(" ").FormattedCallNumbers));
    }

    [Fact]
    public void Every_registered_service_resolves_in_a_host()
    {
        using var host = new TestHost();
        // Open generic definitions are skipped, as they cannot be resolved by themselves. Any
        // registration whose dependencies the host lacks fails the loop below.
        var registered = new ServiceCollection().RegisterSLibraryExportComponents()
            .Select(descriptor => descriptor.ServiceType)
            .Where(type => !type.IsGenericTypeDefinition)
            .Distinct()
            .ToList();
        Assert.Contains(typeof(ICatalogExportService), registered);
        foreach (var type in registered)
        {
            Assert.NotNull(host.Services.GetRequiredService(type));
        }
    }
}
