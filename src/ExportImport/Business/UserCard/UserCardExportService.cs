/*
 * Implements IUserCardExportService, which declares no members, and adds none.
 */
namespace GALREVAN.SLibrary.ExportImport.Business.UserCard;

public class UserCardExportService : IUserCardExportService
{
}
