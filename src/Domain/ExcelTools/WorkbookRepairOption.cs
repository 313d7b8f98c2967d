/*
 * Pairs a repair action with the codes of the exclusive groups it belongs to.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveVia.Domain.ExcelTools
{
    public sealed class WorkbookRepairOption
    {
        public WorkbookRepairOption(WorkbookRepairAction action, IEnumerable<string> exclusiveGroupCodes = null)
        {
            // A null action throws. Null group codes mean the option belongs to no group.
            Action = action ?? throw new ArgumentNullException(nameof(action));
            // Blank codes are dropped and duplicates removed ignoring case, so only non-blank
            // codes make the option exclusive.
            ExclusiveGroupCodes = (exclusiveGroupCodes ?? Enumerable.Empty<string>())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
                .AsReadOnly();
        }

        public WorkbookRepairAction Action { get; }
        public IReadOnlyList<string> ExclusiveGroupCodes { get; }
        public bool IsExclusive => ExclusiveGroupCodes.Count > 0;
    }
}
