// Stand-in for Syncfusion.XlsIO (Syncfusion's Excel library, served by no registry here): only the
// members that this repository calls, each handing its work to ClosedXML.
using System.Collections;
using ClosedXML.Excel;

namespace Syncfusion.XlsIO;

/// <summary>
/// Stub exposes only Excel2016.
/// </summary>
public enum ExcelVersion { Excel2016 }

/// <summary>User is a list validation.</summary>
public enum ExcelDataType { Any, User }

public enum ExcelErrorStyle { Stop }

public enum WorksheetVisibility { Visible, Hidden }

public interface IApplication
{
    ExcelVersion DefaultVersion { get; set; }
    Workbooks Workbooks { get; }
}

public interface IWorkbook
{
    IWorksheets Worksheets { get; }
    ExcelVersion Version { get; set; }
    Names Names { get; }
    void SaveAs(Stream stream);
}

public interface IWorksheets : IEnumerable<IWorksheet>
{
    IWorksheet this[int index] { get; }
    IWorksheet Create(string name);
}

public interface IWorksheet
{
    string Name { get; set; }
    Ranges Range { get; }
    IRange UsedRange { get; }
    WorksheetVisibility Visibility { set; }
    void InsertRow(int rowIndex, int count);
    void DeleteRow(int rowIndex, int count);
}

public interface IRange
{
    /// <summary>A text cell's value as stored; null for any other cell.</summary>
    string? Text { get; set; }
    double Number { set; }
    string DisplayText { get; }
    bool HasFormula { get; }
    bool HasDateTime { get; }
    DateTime DateTime { get; }
    int LastRow { get; }
    IDataValidation DataValidation { get; }
    CellStyle CellStyle { get; }
    void AutofitColumns();
}

public interface IDataValidation
{
    ExcelDataType AllowType { set; }
    string FirstFormula { set; }
    bool IsListInFormula { set; }
    bool IsSuppressDropDownArrow { set; }
    bool IsEmptyCellAllowed { set; }
    bool ShowErrorBox { set; }
    ExcelErrorStyle ErrorStyle { set; }
    string ErrorBoxTitle { set; }
    string ErrorBoxText { set; }
}

public sealed class ExcelEngine : IDisposable
{
    private readonly Application _application = new();

    public IApplication Excel => _application;

    public void Dispose() => _application.Workbooks.Dispose();

    private sealed class Application : IApplication
    {
        public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Excel2016;
        public Workbooks Workbooks { get; } = new();
    }
}

public sealed class Workbooks : IDisposable
{
    private readonly List<XLWorkbook> _opened = new();

    public IWorkbook Open(Stream stream)
    {
        var book = new XLWorkbook(stream);
        _opened.Add(book);
        return new Workbook(book);
    }

    public void Dispose() => _opened.ForEach(book => book.Dispose());

    private sealed class Workbook(XLWorkbook book) : IWorkbook, IWorksheets
    {
        public IWorksheets Worksheets => this;
        /// <summary>
        /// Version is only stored: SaveAs always writes an .xlsx through ClosedXML. In Syncfusion,
        /// the workbook's Version decides the saved file format.
        /// </summary>
        public ExcelVersion Version { get; set; } = ExcelVersion.Excel2016;
        public Names Names { get; } = new(book);
        public IWorksheet this[int index] => new Worksheet(book.Worksheet(index + 1));
        public IWorksheet Create(string name) => new Worksheet(book.AddWorksheet(name));
        public IEnumerator<IWorksheet> GetEnumerator() => book.Worksheets.Select(sheet => (IWorksheet)new Worksheet(sheet)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void SaveAs(Stream stream) => book.SaveAs(stream);
    }

    private sealed class Worksheet(IXLWorksheet sheet) : IWorksheet
    {
        public string Name { get => sheet.Name; set => sheet.Name = value; }
        public Ranges Range { get; } = new(sheet);
        public IRange UsedRange => new Range(sheet.RangeUsed() ?? sheet.Range(1, 1, 1, 1));

        public WorksheetVisibility Visibility { set => sheet.Visibility = (XLWorksheetVisibility)value; }

        public void InsertRow(int rowIndex, int count) => sheet.Row(rowIndex).InsertRowsAbove(count);
        public void DeleteRow(int rowIndex, int count) => sheet.Rows(rowIndex, rowIndex + count - 1).Delete();
    }
}

/// <summary>The cells of one worksheet, by row and column (1-based) or by address.</summary>
public sealed class Ranges(IXLWorksheet sheet)
{
    public IRange this[int row, int column] => new Range(sheet.Range(row, column, row, column));
    public IRange this[string address] => new Range(sheet.Range(address));
    public IRange this[int firstRow, int firstColumn, int lastRow, int lastColumn] => new Range(sheet.Range(firstRow, firstColumn, lastRow, lastColumn));
}

internal sealed class Range(IXLRange range) : IRange
{
    private IXLCell Cell => range.FirstCell();

    internal IXLRange Inner => range;

    public string? Text
    {
        get => Cell.DataType == XLDataType.Text ? Cell.GetText() : null;
        set => range.Value = value ?? string.Empty;
    }

    public double Number { set => range.Value = value; }
    public string DisplayText => Cell.GetFormattedString();
    public bool HasFormula => Cell.HasFormula;
    public bool HasDateTime => Cell.DataType == XLDataType.DateTime;
    public DateTime DateTime => Cell.GetDateTime();
    public int LastRow => range.RangeAddress.LastAddress.RowNumber;
    public IDataValidation DataValidation => new DataValidation(range.CreateDataValidation());
    public CellStyle CellStyle => new(range.Style);

    public void AutofitColumns() => range.Worksheet
        .Columns(range.RangeAddress.FirstAddress.ColumnNumber, range.RangeAddress.LastAddress.ColumnNumber)
        .AdjustToContents();
}

internal sealed class DataValidation(IXLDataValidation validation) : IDataValidation
{
    public ExcelDataType AllowType { set => validation.AllowedValues = value == ExcelDataType.User ? XLAllowedValues.List : XLAllowedValues.AnyValue; }

    /// <summary>Without IsListInFormula the formula is a reference, such as "=ReaderTypeOptions".</summary>
    public string FirstFormula { set => validation.MinValue = value.TrimStart('='); }

    /// <summary>This repository sets it false only: the formula is a reference, as FirstFormula stores it.</summary>
    public bool IsListInFormula { set { } }

    public bool IsSuppressDropDownArrow { set => validation.InCellDropdown = !value; }
    public bool IsEmptyCellAllowed { set => validation.IgnoreBlanks = value; }
    public bool ShowErrorBox { set => validation.ShowErrorMessage = value; }
    public ExcelErrorStyle ErrorStyle { set => validation.ErrorStyle = (XLErrorStyle)value; }
    public string ErrorBoxTitle { set => validation.ErrorTitle = value; }
    public string ErrorBoxText { set => validation.ErrorMessage = value; }
}

public sealed class CellStyle(IXLStyle style)
{
    public Font Font => new(style.Font);
}

public sealed class Font(IXLFont font)
{
    public bool Bold { set => font.Bold = value; }
}

public sealed class Names(XLWorkbook book)
{
    public Name Add(string name) => new(book, name);
}

/// <summary>A workbook name; it is defined once RefersToRange is set.</summary>
public sealed class Name(XLWorkbook book, string name)
{
    public IRange RefersToRange
    {
        set => book.DefinedNames.Add(name, ((Range)value).Inner);
    }
}
