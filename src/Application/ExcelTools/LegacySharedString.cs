/*
 * Holds one parsed shared-string entry, with its decoded text, flags and extended-data length.
 * Runs is a mutable list filled after construction. Each rich-text run keeps its decoded character
 * and font index together with the payload coordinates where those values are stored.
 */
using System.Collections.Generic;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// 共享字符串表中的一项。
    /// </summary>
    internal sealed class LegacySharedString
    {
        public LegacySharedString(int index,
            string text,
            bool highByte,
            bool hasRichText,
            int extendedLength)
        {
            Index = index;
            // Null text becomes empty, so CharCount is 0 rather than throwing.
            Text = text ?? string.Empty;
            HighByte = highByte;
            HasRichText = hasRichText;
            ExtendedLength = extendedLength;
        }

        public int Index { get; }

        public string Text { get; }

        public bool HighByte { get; }

        public bool HasRichText { get; }

        /// <summary>扩展数据长度。</summary>
        public int ExtendedLength { get; }

        /// <summary>富文本格式段列表。</summary>
        public List<LegacySharedStringRun> Runs { get; } = new List<LegacySharedStringRun>();

        /// <summary>
        /// The length counts UTF-16 code units of the decoded text, whatever the HighByte flag.
        /// </summary>
        public int CharCount => Text.Length;
    }

    /// <summary>共享字符串富文本格式段及其字段在原始字节中的坐标。</summary>
    internal sealed class LegacySharedStringRun
    {
        /// <summary>
        /// Each run value can map to zero or more coordinates. Null coordinate lists become empty
        /// read-only lists, so callers can enumerate without null checks.
        /// </summary>
        public LegacySharedStringRun(int charIndex,
            int fontIndex,
            IReadOnlyList<PayloadCoordinate> charIndexCoordinates,
            IReadOnlyList<PayloadCoordinate> fontIndexCoordinates)
        {
            CharIndex = charIndex;
            FontIndex = fontIndex;
            CharIndexCoordinates = charIndexCoordinates ?? new List<PayloadCoordinate>().AsReadOnly();
            FontIndexCoordinates = fontIndexCoordinates ?? new List<PayloadCoordinate>().AsReadOnly();
        }

        public int CharIndex { get; }

        public int FontIndex { get; }

        public IReadOnlyList<PayloadCoordinate> CharIndexCoordinates { get; }

        public IReadOnlyList<PayloadCoordinate> FontIndexCoordinates { get; }
    }
}
