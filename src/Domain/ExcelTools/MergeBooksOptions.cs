/*
 * Holds the inputs for merging workbooks: the source file paths, plus a locator, a position and a
 * name used to choose the worksheet.
 */
namespace TalveVia.Domain.ExcelTools
{
    public sealed class MergeBooksOptions
    {
        public MergeBooksOptions(
            string[] filePaths,
            MergeWorksheetLocator locator,
            int worksheetPosition,
            string worksheetName)
        {
            // Null paths become an empty array and a null name becomes an empty string. The
            // position is stored without range checks, and the caller's array is kept by
            // reference.
            FilePaths = filePaths ?? new string[0];
            Locator = locator;
            WorksheetPosition = worksheetPosition;
            WorksheetName = worksheetName ?? string.Empty;
        }

        public string[] FilePaths { get; private set; }

        public MergeWorksheetLocator Locator { get; private set; }

        public int WorksheetPosition { get; private set; }

        public string WorksheetName { get; private set; }
    }
}
