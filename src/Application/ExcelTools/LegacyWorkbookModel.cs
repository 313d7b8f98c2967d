/*
 * Plain data holders for a parsed legacy .xls workbook: one mutable top-level model plus immutable
 * records for sheets, defined names, supbooks, extern-sheet entries, rich-text violations and
 * cells. Every list property starts as an empty read-only list, so consumers can enumerate them
 * without null checks even when the reader fills nothing. The integrity analyzer reads sheet
 * names, defined-name flags, supbook kinds, per-sheet declared bounds and cell counts, XF count,
 * record byte totals and rich-text violations from these types.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// 旧版 .xls 工作簿的规范化内部模型，由 OLE/BIFF 读取器填充。
    /// </summary>
    internal sealed class LegacyWorkbookModel
    {
        /// <summary>BIFF 版本：5 表示 BIFF5，8 表示 BIFF8，0 表示不受支持。</summary>
        public int BiffVersion { get; set; }
        /// <summary>是否加密。</summary>
        public bool IsEncrypted { get; set; }
        /// <summary>是否设置写保护/工作簿保护。</summary>
        public bool IsProtected { get; set; }
        /// <summary>代码页，用于字符串编码解码。</summary>
        public int CodePage { get; set; }
        /// <summary>字符串常量编码。</summary>
        public Encoding StringEncoding { get; set; } = Encoding.UTF8;
        /// <summary>
        /// Directory entries as listed by the workbook. The analyzer's duplicate-name check runs
        /// over this list, while the used-range check uses SheetData.
        /// </summary>
        public IReadOnlyList<LegacySheetInfo> Sheets { get; set; } = new List<LegacySheetInfo>().AsReadOnly();
        public IReadOnlyList<LegacyDefinedName> DefinedNames { get; set; } = new List<LegacyDefinedName>().AsReadOnly();
        public IReadOnlyList<LegacySupbook> Supbooks { get; set; } = new List<LegacySupbook>().AsReadOnly();
        /// <summary>
        /// SupbookIndex in each entry refers to a supbook from the list above, with a first-to-last
        /// sheet range inside it.
        /// </summary>
        public IReadOnlyList<LegacyExternSheetEntry> ExternSheetEntries { get; set; } = new List<LegacyExternSheetEntry>().AsReadOnly();
        /// <summary>共享字符串数量。</summary>
        public int SharedStringCount { get; set; }
        /// <summary>单元格样式（XF）数量。</summary>
        public int XfCount { get; set; }
        /// <summary>字体（FONT）数量。</summary>
        public int FontCount { get; set; }
        /// <summary>
        /// One entry per parsed sheet substream, which can differ from the directory list in
        /// Sheets.
        /// </summary>
        public IReadOnlyList<LegacySheetData> SheetData { get; set; } = new List<LegacySheetData>().AsReadOnly();
        /// <summary>
        /// Parsed logical records of the workbook stream; the default is empty.
        /// </summary>
        public IReadOnlyList<LegacyBiffLogicalRecord> Records { get; set; } = new List<LegacyBiffLogicalRecord>().AsReadOnly();
        public int UnknownRecordCount { get; set; }
        /// <summary>
        /// Paired with TotalRecordBytes to compute the unknown-record share. The analyzer warns
        /// only when this exceeds 30% of the total.
        /// </summary>
        public long UnknownRecordBytes { get; set; }
        /// <summary>共享字符串表中富文本格式段（run）字符索引顺序违规的数量。
        /// 只读取单元格数据的库不检查该不变量，
        /// 因此这类文件会出现"数据能读、文件打不开"的假象。</summary>
        public int RichTextRunOrderViolationCount { get; set; }
        /// <summary>
        /// The analyzer quotes only the first entry as an example and checks for an empty list,
        /// independently of the count property.
        /// </summary>
        public IReadOnlyList<LegacyRichTextRunViolation> RichTextRunViolations { get; set; } = new List<LegacyRichTextRunViolation>().AsReadOnly();
        /// <summary>公式解析失败的计数。</summary>
        public int FailedFormulaCount { get; set; }
        /// <summary>首处失败公式的操作码（-1 表示无）。</summary>
        public int FailedFormulaOpcode { get; set; } = -1;
        /// <summary>首处失败公式的数据字节。</summary>
        public byte[] FirstFailedFormulaBytes { get; set; }
        /// <summary>
        /// Text samples of failed formulas; the default is empty.
        /// </summary>
        public IReadOnlyList<string> FailedFormulaSamples { get; set; } = new List<string>().AsReadOnly();
        /// <summary>是否所有公式都已解析。</summary>
        public bool AllFormulasParsed { get; set; } = true;
        /// <summary>
        /// The analyzer skips the unknown-ratio check when this is zero, which avoids a division by
        /// zero.
        /// </summary>
        public long TotalRecordBytes { get; set; }
    }

    /// <summary>共享字符串（SST）富文本运行段索引顺序违规位置。</summary>
    internal sealed class LegacyRichTextRunViolation
    {
        /// <summary>
        /// A violation pairs a run's character index with the previous run's. For example, a
        /// previous index of 9 followed by 4 breaks the non-decreasing order.
        /// </summary>
        public LegacyRichTextRunViolation(int stringIndex, int runIndex, int charIndex, int previousCharIndex)
        {
            StringIndex = stringIndex;
            RunIndex = runIndex;
            CharIndex = charIndex;
            PreviousCharIndex = previousCharIndex;
        }
        /// <summary>以 0 为起点的共享字符串索引。</summary>
        public int StringIndex { get; }
        /// <summary>以 0 为起点的格式段索引（非首段）。</summary>
        public int RunIndex { get; }
        /// <summary>违规格式段的字符索引。</summary>
        public int CharIndex { get; }
        /// <summary>前一格式段的字符索引。</summary>
        public int PreviousCharIndex { get; }
    }

    /// <summary>工作簿内的工作表（BOUNDSHEET）。</summary>
    internal sealed class LegacySheetInfo
    {
        /// <summary>
        /// A null name becomes empty, and empty names are excluded from the duplicate-name check.
        /// </summary>
        public LegacySheetInfo(string name, int type, int hiddenState, uint streamOffset, int index)
        {
            Name = name ?? string.Empty;
            Type = type;
            HiddenState = hiddenState;
            StreamOffset = streamOffset;
            Index = index;
        }

        public string Name { get; }
        public int Type { get; }
        /// <summary>
        /// Any value other than 1 or 2 counts as visible for both hidden flags.
        /// </summary>
        public int HiddenState { get; }
        public uint StreamOffset { get; }
        /// <summary>
        /// Position of the sheet in the workbook's sheet list.
        /// </summary>
        public int Index { get; }
        /// <summary>是否隐藏（0 可见，1 隐藏，2 深度隐藏）。</summary>
        public bool IsHidden { get { return HiddenState == 1 || HiddenState == 2; } }
        /// <summary>是否深度隐藏。</summary>
        public bool IsVeryHidden { get { return HiddenState == 2; } }
    }

    /// <summary>工作簿或工作表作用域的定义名称（DEFINEDNAME）。</summary>
    internal sealed class LegacyDefinedName
    {
        /// <summary>
        /// Null name and formula bytes are replaced with empty values, so consumers never see null
        /// here.
        /// </summary>
        public LegacyDefinedName(string name, bool isHidden, bool isBuiltIn, bool hasRefError, bool isValid, byte[] definitionFormula, bool isSheetScoped)
        {
            Name = name ?? string.Empty;
            IsHidden = isHidden;
            IsBuiltIn = isBuiltIn;
            HasRefError = hasRefError;
            IsValid = isValid;
            DefinitionFormula = definitionFormula ?? new byte[0];
            IsSheetScoped = isSheetScoped;
        }

        public string Name { get; }
        public bool IsHidden { get; }
        public bool IsBuiltIn { get; }
        /// <summary>定义公式中是否含 #REF!（引用对象已丢失）。</summary>
        public bool HasRefError { get; }
        /// <summary>名称是否符合 Excel 命名规则，无效名称会使 Office 修复或丢弃该记录。</summary>
        public bool IsValid { get; }
        /// <summary>定义公式字节。</summary>
        public byte[] DefinitionFormula { get; }
        /// <summary>是否工作表级名称。</summary>
        public bool IsSheetScoped { get; }
    }

    /// <summary>SUPBOOK 外部引用项（Kind 为 1 时表示外部文件）。</summary>
    internal sealed class LegacySupbook
    {
        /// <summary>
        /// A null file name is stored as empty, so FileName can be read without a null check.
        /// </summary>
        public LegacySupbook(int index, int kind, string fileName, int sheetCount)
        {
            Index = index;
            Kind = kind;
            FileName = fileName ?? string.Empty;
            SheetCount = sheetCount;
        }

        public int Index { get; }
        public int Kind { get; }
        public string FileName { get; }
        public int SheetCount { get; }
        /// <summary>
        /// Only this flag is used when counting external file links; all other kinds are excluded.
        /// </summary>
        public bool IsExternalFile { get { return Kind == 1; } }
    }

    /// <summary>EXTERNSHEET 引用条目（外部引用经此索引解析到 SUPBOOK 与工作表范围）。</summary>
    internal sealed class LegacyExternSheetEntry
    {
        /// <summary>
        /// Sheet indexes give an inclusive range within the referenced supbook.
        /// </summary>
        public LegacyExternSheetEntry(int supbookIndex, int firstSheetIndex, int lastSheetIndex)
        {
            SupbookIndex = supbookIndex;
            FirstSheetIndex = firstSheetIndex;
            LastSheetIndex = lastSheetIndex;
        }

        public int SupbookIndex { get; }
        public int FirstSheetIndex { get; }
        public int LastSheetIndex { get; }
    }

    /// <summary>工作表子流（.xls 工作表）的诊断元数据。</summary>
    internal sealed class LegacySheetData
    {
        public int Index { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>子流类型：0x0010 工作表，0x0020 图表，0x0040 宏表，0x0006 VBE 模块等。</summary>
        public int SubstreamType { get; set; }
        /// <summary>声明的使用区域（first/last 行与列，1 基）。</summary>
        public int DeclaredFirstRow { get; set; }
        /// <summary>
        /// Declared bounds are 1-based. The analyzer treats 60000 or more here (row 60,000 onward),
        /// or 200 or more in DeclaredLastColumn, as a possibly inflated range.
        /// </summary>
        public int DeclaredLastRow { get; set; }
        /// <summary>
        /// Read together with DeclaredFirstRow to describe the declared rectangle.
        /// </summary>
        public int DeclaredFirstColumn { get; set; }
        /// <summary>
        /// A value of 200 or more marks the range as possibly inflated, the same way
        /// DeclaredLastRow does for rows.
        /// </summary>
        public int DeclaredLastColumn { get; set; }
        /// <summary>
        /// Display text only: it appears in the inflated-range message and is not parsed again.
        /// </summary>
        public string DimensionRef { get; set; } = string.Empty;
        /// <summary>工作表：隐藏行、隐藏列范围、合并、嵌入对象、批注计数。</summary>
        public int HiddenRowCount { get; set; }
        /// <summary>
        /// Counts ranges of hidden columns, not individual columns.
        /// </summary>
        public int HiddenColumnRangeCount { get; set; }
        /// <summary>隐藏行中单元格计数与其中公式计数。</summary>
        public int HiddenRowCellCount { get; set; }
        public int HiddenRowFormulaCount { get; set; }
        /// <summary>
        /// Number of merged cell ranges in the sheet.
        /// </summary>
        public int MergedRangeCount { get; set; }
        public int EmbeddedObjectCount { get; set; }
        public int NoteCount { get; set; }
        /// <summary>
        /// Set when the sheet carries drawing data.
        /// </summary>
        public bool HasDrawing { get; set; }
        /// <summary>实际读取并可识别的单元格。</summary>
        public IReadOnlyList<LegacyCell> Cells { get; set; } = new List<LegacyCell>().AsReadOnly();
        /// <summary>子流中的公式是否全部解析。</summary>
        public bool FormulasParsed { get; set; } = true;
        /// <summary>子流内未知记录数量。</summary>
        public int UnknownRecordCount { get; set; }
    }

    /// <summary>单元格数据。</summary>
    internal sealed class LegacyCell
    {
        /// <summary>
        /// Unlike cachedValueBytes, formulaBytes gets no empty-array substitute and is stored
        /// exactly as passed.
        /// </summary>
        public LegacyCell(int row, int column, ushort recordId, int styleIndex, bool hasFormula, byte[] formulaBytes, byte[] cachedValueBytes)
        {
            Row = row;
            Column = column;
            RecordId = recordId;
            StyleIndex = styleIndex;
            HasFormula = hasFormula;
            FormulaBytes = formulaBytes;
            CachedValueBytes = cachedValueBytes ?? new byte[0];
        }

        /// <summary>
        /// Row and column are stored as the reader supplies them; no base conversion happens here.
        /// </summary>
        public int Row { get; }
        public int Column { get; }
        public ushort RecordId { get; }
        /// <summary>
        /// Style index refers to an XF record; the workbook's total number of XF records is held in
        /// XfCount.
        /// </summary>
        public int StyleIndex { get; }
        public bool HasFormula { get; }
        /// <summary>公式字节；非公式单元格为 null。</summary>
        public byte[] FormulaBytes { get; }
        /// <summary>单元格的原始值负载。</summary>
        public byte[] CachedValueBytes { get; }
    }
}
