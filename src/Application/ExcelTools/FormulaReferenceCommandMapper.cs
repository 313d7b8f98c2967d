/*
 * Translates command ids into formula reference modes through an exact, case-sensitive lookup of
 * four known ids.
 */
using System.Collections.Generic;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    public static class FormulaReferenceCommandMapper
    {
        private static readonly IReadOnlyDictionary<string, FormulaReferenceMode> Modes =
            new Dictionary<string, FormulaReferenceMode>(System.StringComparer.Ordinal)
            {
                ["btnFormulaAbsolute"] = FormulaReferenceMode.Absolute,
                ["btnFormulaRelative"] = FormulaReferenceMode.Relative,
                ["btnFormulaAbsRowRelCol"] = FormulaReferenceMode.AbsoluteRowRelativeColumn,
                ["btnFormulaRelRowAbsCol"] = FormulaReferenceMode.RelativeRowAbsoluteColumn,
            };

        public static bool TryMap(string commandId, out FormulaReferenceMode mode)
        {
            // A null id is looked up as the empty string, which has no entry, so the result is
            // false and mode keeps its default value.
            return Modes.TryGetValue(commandId ?? string.Empty, out mode);
        }
    }
}
