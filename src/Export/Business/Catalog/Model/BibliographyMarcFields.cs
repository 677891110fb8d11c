/*
 * Holds the string keys used to read bibliography values from field dictionaries. Most keys are a
 * MARC tag followed by a subfield code, such as "245a" for the title, while CallNumbers is a plain
 * name. The formatter looks up every value through these constants, and All gathers the keys in
 * one list.
 */
namespace GALREVAN.SLibrary.Export.Business.Catalog.Model;

public static class BibliographyMarcFields
{
    public const string Author = "100a";
    public const string Title = "245a";
    public const string ParallelTitle = "246a";
    public const string Subtitle = "245b";
    public const string Responsibility = "245c";
    public const string Edition = "250a";
    public const string Price = "020c";
    public const string HostItemTitle = "773t";
    public const string HostItemRelationshipInformation = "773g";
    public const string PublicationPlace = "260a";
    public const string Publisher = "260b";
    public const string PublicationYear = "260c";
    public const string Pages = "300a";
    public const string Illustrations = "300b";
    public const string Dimensions = "300c";
    public const string Series = "490a";
    public const string GeneralNote = "500a";
    public const string BibliographyNote = "504a";
    public const string Summary = "520a";
    public const string VolumeNumber = "245n";
    public const string VolumeName = "245p";
    public const string ClassificationNumber = "082a";
    public const string ClassificationItemNumber = "082b";
    public const string TotalDKCB = "852j";
    public const string CallNumbers = "CallNumbers";

    /// <summary>
    /// Lists all 25 constants declared here, in an order that differs from the declarations.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Author, Title, ParallelTitle, Subtitle, Responsibility,
        Edition, Price, HostItemTitle, PublicationPlace, Publisher,
        PublicationYear, HostItemRelationshipInformation, Pages,
        Illustrations, Dimensions, Series, GeneralNote,
        BibliographyNote, Summary, VolumeNumber, VolumeName,
        ClassificationNumber, ClassificationItemNumber,
        CallNumbers, TotalDKCB
    ];
}
