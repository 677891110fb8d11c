/*
 * Implements IReaderCardService, which declares no members, and adds none.
 */
namespace GALREVAN.SLibrary.ExcelFlow.Business;

public class ReaderCardService : IReaderCardService
{
}
