/*
 * Turns arbitrary text into an acceptable worksheet name and makes it unique within a set owned by
 * the caller. Sanitize replaces forbidden characters, trims the text and truncates it to 31
 * characters. CreateUniqueName sanitizes first, then appends a numbered suffix until the set does
 * not contain the name, and records the result in the set. As a result, repeated calls with the
 * same set never hand out a name twice under that set's own comparison rules.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TalveVia.Domain.ExcelTools
{
    /// <summary>Excel 工作表名规则；不得把文件句柄或保存状态写入领域模块。</summary>
    public static class WorksheetNamePolicy
    {
        private const int MaxWorksheetNameLength = 31;
        private const string DefaultWorksheetName = "工作表";

        public static string CreateUniqueName(string sourceName, ISet<string> existingNames)
        {
            if (existingNames == null) throw new ArgumentNullException(nameof(existingNames));

            // Each retry truncates the original base, not the previous result. A 31-character base
            // with " (2)" is cut to 27 characters, and with " (10)" it is cut to 26.
            string baseName = Sanitize(sourceName);
            string result = baseName;
            int suffix = 2;
            while (existingNames.Contains(result))
            {
                string suffixText = " (" + suffix + ")";
                int baseLength = MaxWorksheetNameLength - suffixText.Length;
                result = Truncate(baseName, baseLength) + suffixText;
                suffix++;
            }

            existingNames.Add(result);
            return result;
        }

        public static string Sanitize(string sourceName)
        {
            if (string.IsNullOrWhiteSpace(sourceName)) return DefaultWorksheetName;

            var builder = new StringBuilder(sourceName.Length);
            foreach (char character in sourceName)
            {
                builder.Append(IsInvalidWorksheetNameCharacter(character) ? '_' : character);
            }

            // Whitespace is trimmed before quotes, so "  'Q1:Q2'  " becomes "Q1_Q2". Text left
            // blank falls back to the default name.
            string value = builder.ToString().Trim().Trim('\'');
            if (string.IsNullOrWhiteSpace(value)) value = DefaultWorksheetName;
            return Truncate(value, MaxWorksheetNameLength);
        }

        private static bool IsInvalidWorksheetNameCharacter(char character)
        {
            switch (character)
            {
                case '*': case '/': case ':': case '?': case '[': case '\\': case ']':
                case '＊': case '／': case '：': case '？': case '［': case '＼': case '］':
                    return true;
                default:
                    return false;
            }
        }

        private static string Truncate(string value, int maxLength)
        {
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}
