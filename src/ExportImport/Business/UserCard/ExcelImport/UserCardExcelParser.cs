/*
 * Turns an uploaded reader-card workbook into import rows, each paired with its password, and
 * marks problems on each row instead of throwing for them. The bytes are first read as a zip
 * archive to reject too many entries or too large an uncompressed size. The workbook is then
 * opened, and its first sheet must carry the nine exact headers in A:I. An optional ReaderTypes
 * sheet maps codes to category ids, and without a match there reader types are found by category
 * code or "code - name". Row errors collect into Error and Status, and finally duplicate codes and
 * user names across rows are invalidated.
 */
using System.Globalization; using System.IO.Compression; using Syncfusion.XlsIO; using GALREVAN.BaseService.Entities; using GALREVAN.SLibrary.Entities;
namespace GALREVAN.SLibrary.ExportImport.Business.UserCard.ExcelImport
{
    public static class UserCardExcelParser
    {
        /// <summary>
        /// MaxRows counts data rows only, so with the header row the sheet may reach row MaxRows+1.
        /// </summary>
        public const int MaxRows=10_000,MaxFileBytes=20*1024*1024;
        public static readonly string[] Headers=["Mã bạn đọc","Họ và tên","Ngày sinh","Địa chỉ","Số điện thoại","Ngày cấp thẻ","Kiểu bạn đọc","Tài khoản","Mật khẩu"];
        /// <summary>
        /// The zip check reads only entry metadata, using declared uncompressed lengths. The stream
        /// is left open so the same bytes can be rewound and reopened as a workbook.
        /// </summary>
        public static List<(ReaderExcelImportRow Row,string Password)> Parse(byte[] bytes,IReadOnlyCollection<BaseCategoryEntity> categories)
        { using var ms=new MemoryStream(bytes); using(var zip=new ZipArchive(ms,ZipArchiveMode.Read,true)) if(zip.Entries.Count>2_000||zip.Entries.Sum(x=>x.Length)>100L*1024*1024)throw new InvalidDataException("Tệp Excel quá lớn sau giải nén."); ms.Position=0; using var engine=new ExcelEngine(); var book=engine.Excel.Workbooks.Open(ms); var sheet=book.Worksheets[0]; for(var c=1;c<=9;c++) if(sheet.Range[1,c].DisplayText.Trim()!=Headers[c-1]) throw new InvalidDataException("Tiêu đề không đúng mẫu A:I. Vui lòng tải lại file mẫu.");
 // Example: a LastRow of 10,001 is the header plus 10,000 rows and is accepted, while 10,002 is
 // rejected.
 if(sheet.UsedRange.LastRow>MaxRows+1) throw new InvalidDataException($"Mỗi tệp tối đa {MaxRows:N0} dòng. Vui lòng chia nhỏ tệp.");
 // Codes are matched ordinally and case-sensitively. In the mapping sheet, an unparsable Guid or a
 // repeated code rejects the whole file.
 var map=new Dictionary<string,Guid>(StringComparer.Ordinal); var lookup=book.Worksheets.FirstOrDefault(x=>x.Name=="ReaderTypes");
 if(lookup!=null){ if(lookup.UsedRange.LastRow>MaxRows+1)throw new InvalidDataException("Danh mục trong tệp quá lớn."); for(var i=2;i<=lookup.UsedRange.LastRow;i++){var code=lookup.Range[i,1].DisplayText.Trim();if(code.Length==0)continue;if(!Guid.TryParse(lookup.Range[i,2].DisplayText,out var id)||!map.TryAdd(code,id))throw new InvalidDataException("Bảng ánh xạ kiểu bạn đọc trong tệp không hợp lệ.");}}
 var output=new List<(ReaderExcelImportRow Row,string Password)>();
 // Rows whose nine cells are all blank are skipped and yield no row. RowNumber keeps the sheet's
 // own numbering, so gaps remain.
 for(var r=2;r<=sheet.UsedRange.LastRow;r++){var values=Enumerable.Range(1,9).Select(c=>sheet.Range[r,c].DisplayText.Trim()).ToArray(); if(values.All(string.IsNullOrEmpty))continue;
  var errors=new List<string>(); if(Enumerable.Range(1,9).Any(c=>sheet.Range[r,c].HasFormula))errors.Add("Không chấp nhận công thức trong ô nhập dữ liệu.");
  var row=new ReaderExcelImportRow{Id=Guid.NewGuid(),ReaderId=Guid.NewGuid(),UserId=Guid.NewGuid(),RowNumber=r,Code=values[0],Name=values[1],BirthdayText=values[2],Street=values[3],PhoneNumber=values[4],IssueDateText=values[5],ReaderTypeText=values[6],UserName=values[7]};
  if(string.IsNullOrWhiteSpace(row.Code))errors.Add("Mã bạn đọc không được để trống."); if(row.Name.Length==0)errors.Add("Họ và tên không được để trống."); if(row.Code.Length>100||row.Name.Length>250||row.UserName.Length>100||row.Street.Length>1000)errors.Add("Mã/tài khoản tối đa 100 ký tự, họ tên 250, địa chỉ 1000.");
  row.Birthday=ParseDate(sheet.Range[r,3],false,"Ngày sinh",errors); row.IssueDate=ParseDate(sheet.Range[r,6],true,"Ngày cấp thẻ",errors);
  // A code found in the mapping sheet takes priority and matches only by id. Otherwise the text
  // must equal a category code exactly, or code, " - " and name joined.
  var matches=map.TryGetValue(row.ReaderTypeText,out var categoryId)?categories.Where(x=>x.Id==categoryId).ToList():categories.Where(x=>x.Code==row.ReaderTypeText||x.Code+" - "+x.Name==row.ReaderTypeText).ToList();
  if(matches.Count!=1||matches[0].IsDeleted||string.IsNullOrWhiteSpace(matches[0].Code))errors.Add("Kiểu bạn đọc không tồn tại hoặc không xác định duy nhất trong danh mục hiện tại."); else { row.ReaderTypeId=matches[0].Id; var durationText=matches[0].MetadataContentObjs?.FirstOrDefault(x=>x.FieldName=="AccountDurationMonths")?.FieldValues;
   // The expiry is the issue date plus the duration in months. AddMonths clamps, so day 31 plus
   // one month lands on the last day of a shorter month. A missing, non-positive or unparsable
   // duration leaves expiry unset.
   if(int.TryParse(durationText,NumberStyles.Integer,CultureInfo.InvariantCulture,out var months)&&months>0&&row.IssueDate!=null) { var expired=row.IssueDate.Value.AddMonths(months); row.ExpiredDate=expired; row.ExpiredDateText=expired.ToString("dd/MM/yyyy",CultureInfo.InvariantCulture); }
   var feeText=matches[0].MetadataContentObjs?.FirstOrDefault(x=>x.FieldName=="AccountCreationFee")?.FieldValues;
   // The fee falls back to 0 when it is missing, unparsable or negative.
   row.AccountCreationFee=!string.IsNullOrWhiteSpace(feeText)&&decimal.TryParse(feeText,NumberStyles.Any,CultureInfo.InvariantCulture,out var fee)&&fee>=0?fee:0; }
  // The password is taken from the cell text without trimming, so surrounding spaces are kept. The
  // trimmed display value is used only if that text is null.
  var password=sheet.Range[r,9].Text??values[8]; if(string.IsNullOrEmpty(row.UserName)!=string.IsNullOrEmpty(password))errors.Add("Nhập cả tài khoản và mật khẩu, hoặc để trống cả hai nếu không tạo tài khoản."); if(password.Length>1024)errors.Add("Mật khẩu quá dài.");
  // Invalid rows are still returned so the caller can show their errors.
  row.Error=errors.Count==0?null:string.Join(" ",errors); row.Status=errors.Count==0?"Valid":"Invalid"; output.Add((row,password));
 }
 // Matching ignores case, and every row in a duplicate group is marked, including the first.
 foreach(var group in output.Where(x=>x.Row.Code.Length>0).GroupBy(x=>x.Row.Code,StringComparer.OrdinalIgnoreCase).Where(x=>x.Count()>1)) foreach(var item in group)Invalidate(item.Row,"Mã bạn đọc trùng trong file.");
 foreach(var group in output.Where(x=>x.Row.UserName.Length>0).GroupBy(x=>x.Row.UserName,StringComparer.OrdinalIgnoreCase).Where(x=>x.Count()>1)) foreach(var item in group)Invalidate(item.Row,"Tài khoản trùng trong file.");
 // The file throws only when every data row is blank.
 if(output.Count==0)throw new InvalidDataException("Tệp không có dòng dữ liệu bạn đọc."); return output;
}
/// <summary>
/// Appends the message after any existing error text, separated by a space.
/// </summary>
public static void Invalidate(ReaderExcelImportRow row,string message){row.Status="Invalid";row.Error=string.IsNullOrEmpty(row.Error)?message:row.Error+" "+message;}
/// <summary>
/// A blank optional date returns null with no error. A blank required date falls through to parsing
/// and reports a format error. A cell holding a real Excel date is used directly, while text must
/// fit one of the listed formats. Years outside 1900–9998 are rejected, and the time part is
/// dropped.
/// </summary>
static DateTime? ParseDate(IRange cell,bool required,string label,List<string> errors)
{ var text=cell.DisplayText.Trim(); if(text.Length==0&&!required)return null; DateTime value;
 if(cell.HasDateTime)value=cell.DateTime; else if(!DateTime.TryParseExact(text,new[]{"d/M/yyyy","dd/MM/yyyy","d-M-yyyy","dd-MM-yyyy","yyyy-MM-dd"},CultureInfo.InvariantCulture,DateTimeStyles.None,out value)){errors.Add(label+" phải là ngày hợp lệ (dd/MM/yyyy).");return null;}
 if(value.Year<1900||value.Year>9998){errors.Add(label+" ngoài khoảng cho phép.");return null;}
 return value.Date; }
    }
}
