/*
 * Builds an Excel import template for user cards from a caller-supplied workbook stream. It adds a
 * hidden "ReaderTypes" sheet listing every reader type and names its label column
 * "ReaderTypeOptions". It then attaches a drop-down list validation to G2 of the first sheet and
 * saves the workbook to memory. Finally, it edits the saved package's XML so the validation covers
 * all of column G.
 */
using GALREVAN.BaseService.Entities;
using Syncfusion.XlsIO;
using System.IO.Compression;
using System.Xml.Linq;

namespace GALREVAN.SLibrary.ExportImport.Business.UserCard;

public static class UserCardImportTemplate
{
    public static MemoryStream Create(
        Stream template,
        IReadOnlyCollection<BaseCategoryEntity> readerTypes)
    {
        // The named range below needs at least one row; with no reader types it would run from row
        // 2 to row 1.
        if (readerTypes.Count == 0)
        {
            throw new InvalidOperationException(
                "Chưa có danh mục kiểu bạn đọc. Vui lòng tạo danh mục trước khi tải mẫu.");
        }

        using ExcelEngine engine = new ExcelEngine();
        IWorkbook workbook = engine.Excel.Workbooks.Open(template);
        workbook.Version = ExcelVersion.Excel2016;
        IWorksheet template_sheet = workbook.Worksheets[0];
        IWorksheet reader_type_sheet = workbook.Worksheets.Create("ReaderTypes");
        reader_type_sheet.Range["A1"].Text = "Selection";
        reader_type_sheet.Range["B1"].Text = "Id";
        reader_type_sheet.Range["C1"].Text = "Code";
        reader_type_sheet.Range["D1"].Text = "Name";

        // Sorting fixes the row order, and Id breaks ties between equal codes and names.
        List<BaseCategoryEntity> ordered_reader_types = readerTypes
            .OrderBy(x => x.Code)
            .ThenBy(x => x.Name)
            .ThenBy(x => x.Id)
            .ToList();
        // Labels are compared ignoring case, so "A - Student" and "A - student" both get their Id
        // appended to tell them apart.
        HashSet<string> ambiguous_labels = ordered_reader_types
            .GroupBy(x => $"{x.Code} - {x.Name}", StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1)
            .Select(x => x.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < ordered_reader_types.Count; index++)
        {
            BaseCategoryEntity reader_type = ordered_reader_types[index];
            string label = $"{reader_type.Code} - {reader_type.Name}";
            if (ambiguous_labels.Contains(label))
            {
                label += $" [{reader_type.Id}]";
            }
            reader_type_sheet.Range[index + 2, 1].Text = label;
            reader_type_sheet.Range[index + 2, 2].Text = reader_type.Id.ToString();
            reader_type_sheet.Range[index + 2, 3].Text = reader_type.Code ?? string.Empty;
            reader_type_sheet.Range[index + 2, 4].Text = reader_type.Name ?? string.Empty;
        }

        // Data starts under the header, so three reader types give rows 2 to 4 of column A.
        workbook.Names.Add("ReaderTypeOptions").RefersToRange = reader_type_sheet.Range[2, 1, ordered_reader_types.Count + 1, 1];
        // Only G2 is set here; the XML edit below widens the rule to the rest of the column.
        IDataValidation validation = template_sheet.Range["G2"].DataValidation;
        validation.AllowType = ExcelDataType.User;
        validation.FirstFormula = "=ReaderTypeOptions";
        validation.IsListInFormula = false;
        validation.IsSuppressDropDownArrow = false;
        validation.IsEmptyCellAllowed = true;
        validation.ShowErrorBox = true;
        validation.ErrorStyle = ExcelErrorStyle.Stop;
        validation.ErrorBoxTitle = "Kiểu bạn đọc không hợp lệ";
        validation.ErrorBoxText = "Vui lòng chọn kiểu bạn đọc trong danh sách.";
        reader_type_sheet.Visibility = WorksheetVisibility.Hidden;

        MemoryStream output = new MemoryStream();
        try
        {
            workbook.SaveAs(output);

            using (ZipArchive archive = new ZipArchive(output, ZipArchiveMode.Update, leaveOpen: true))
            {
                // The saved package is reopened as a zip, with the template sheet's part expected
                // at this path.
                ZipArchiveEntry worksheet_entry = archive.GetEntry("xl/worksheets/sheet1.xml")!;
                XDocument worksheet;
                using (Stream input = worksheet_entry.Open())
                {
                    worksheet = XDocument.Load(input);
                }

                XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                // Single throws unless exactly one rule uses this formula, and that failure
                // reaches the catch below.
                XElement validation_element = worksheet.Descendants(ns + "dataValidation")
                    .Single(x => x.Element(ns + "formula1")?.Value.TrimStart('=') == "ReaderTypeOptions");
                // Row 1048576 is the last row of an xlsx sheet.
                validation_element.SetAttributeValue("sqref", "G2:G1048576");
                // The old entry is deleted and a fresh one is written, so none of the old XML
                // remains.
                worksheet_entry.Delete();

                using Stream worksheet_output = archive.CreateEntry("xl/worksheets/sheet1.xml").Open();
                worksheet.Save(worksheet_output);
            }

            // The stream is rewound for the caller, who then owns it and must dispose it.
            output.Position = 0;
            return output;
        }
        catch
        {
            // On any failure, the stream is released here before the exception is rethrown.
            output.Dispose();
            throw;
        }
    }
}
