/*
 * Locates worksheets for a merge by position or by name. Numbering starts at 1, so the default
 * value 0 is not a member.
 */
namespace TalveVia.Domain.ExcelTools;

public enum MergeWorksheetLocator
{
    Position = 1,
    Name = 2
}
