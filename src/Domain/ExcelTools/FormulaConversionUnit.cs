/*
 * Identifies one formula cell or range to convert. It holds the workbook, worksheet, address,
 * anchor, kind, dialect, and the formula text as it was before any conversion.
 */
using System;

namespace TalveVia.Domain.ExcelTools
{
    public sealed class FormulaConversionUnit
    {
        public FormulaConversionUnit(
            string workbookName,
            string worksheetName,
            string address,
            string anchorAddress,
            FormulaKind kind,
            FormulaDialect dialect,
            string originalFormula)
        {
            // Workbook, worksheet and address must be non-blank, and each throws ArgumentException
            // otherwise. The anchor and the formula may be empty.
            if (string.IsNullOrWhiteSpace(workbookName)) throw new ArgumentException("Workbook name is required.", nameof(workbookName));
            if (string.IsNullOrWhiteSpace(worksheetName)) throw new ArgumentException("Worksheet name is required.", nameof(worksheetName));
            if (string.IsNullOrWhiteSpace(address)) throw new ArgumentException("Address is required.", nameof(address));

            WorkbookName = workbookName;
            WorksheetName = worksheetName;
            Address = address;
            // A blank anchor falls back to the address, so a single cell is its own anchor.
            AnchorAddress = string.IsNullOrWhiteSpace(anchorAddress) ? address : anchorAddress;
            Kind = kind;
            Dialect = dialect;
            OriginalFormula = originalFormula ?? string.Empty;
        }

        public string WorkbookName { get; }
        public string WorksheetName { get; }
        public string Address { get; }
        public string AnchorAddress { get; }
        public FormulaKind Kind { get; }
        public FormulaDialect Dialect { get; }
        public string OriginalFormula { get; }
        /// <summary>
        /// Joins workbook, sheet and address with "|", e.g. "Book1|Sheet1|A1". The anchor, kind and
        /// formula text are not part of the id.
        /// </summary>
        public string StableId => WorkbookName + "|" + WorksheetName + "|" + Address;
    }
}
