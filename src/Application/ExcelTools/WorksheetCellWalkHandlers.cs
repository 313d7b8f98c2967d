using System;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Callbacks raised while walking a worksheet XML part (metadata only).
    /// </summary>
    internal sealed class WorksheetCellWalkHandlers
    {
        /// <summary>Cell start event.</summary>
        public System.Action<string, string, string> OnCellStart;

        /// <summary>Element-with-style event: (elementName, styleIndexValue).</summary>
        public System.Action<string, string> OnStyleReference;

        /// <summary>Cell end event: reports whether a value/formula/inlineStr child was seen.</summary>
        public System.Action<bool, bool, bool, string, string, string, string> OnCellEnd;

        /// <summary>Merge cell event (boundary metadata).</summary>
        public System.Action OnMergeCell;

        /// <summary>Worksheet dimension ref event.</summary>
        public System.Action<string> OnDimensionRef;

        /// <summary>Column range event (min,max).</summary>
        public System.Action<int, int> OnColumnRange;

        /// <summary>Row-span event (residue metadata).</summary>
        public System.Action<string> OnRowSpans;

        /// <summary>Conditional-format sqref event (residue metadata).</summary>
        public System.Action<string> OnConditionalRanges;

        /// <summary>Protected-range / deprecated-protection presence event.</summary>
        public System.Action OnProtectedOrRangeStructure;
    }
}
