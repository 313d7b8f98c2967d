/*
 * Streams a worksheet part with XmlReader and reports its cells and layout structure through
 * optional callbacks instead of loading the whole document. Each c element raises OnCellStart; its
 * f, v and is texts are then gathered and delivered together in OnCellEnd. Row, col, dimension,
 * merge, conditional formatting and other structural elements raise their own callbacks as the
 * reader passes them. Callers pick what they need by leaving the other handlers null.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Xml;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// 流式读取已加载工作表部件的 sheetData 拓扑，供离线探测公式与遍历范围。
    /// 单元格中的公式特有数据只在切换到单元格后续 XML 的过程中处理，
    /// 因此重复公式族不会把所有 f 节点同时物化在单一 XDocument 内。
    /// </summary>
    internal static class OpenXmlWorksheetCellWalker
    {
        /// <summary>
        /// Handlers run synchronously in document order, and a cell's OnCellEnd comes after its
        /// OnCellStart; the walk stops early only on cancellation or an exception from the reader
        /// or a handler.
        /// </summary>
        public static void Walk(
            ZipArchiveEntry entry,
            WorksheetCellWalkHandlers handlers,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // DTDs make the reader throw, and no external resolver is consulted while the part is
            // read.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 0
            };
            using (Stream stream = entry.Open())
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                // Per-cell state, reset at each outer c start; cellDepth counts the open non-empty
                // elements inside the current cell so its matching end tag can be found.
                bool inCell = false;
                int cellDepth = 0;
                string reference = null;
                string cellType = null;
                string styleIndex = null;
                string formula = null;
                string value = null;
                string isText = null;
                bool hasF = false;
                bool hasV = false;
                bool hasIs = false;
                // An empty stream returns without calling any handler.
                if (!reader.Read()) return;
                int visitedNodes = 0;
                bool advance;
                do
                {
                    // Cancellation is checked on nodes 0, 4096, 8192 and so on.
                    if ((visitedNodes++ & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
                    // After f, v or is content is read, the reader already sits on the next node,
                    // so advance is cleared and the loop handles that node without calling Read.
                    advance = true;
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string name = reader.LocalName;
                        if (name == "c")
                        {
                            if (!inCell)
                            {
                                inCell = true;
                                // Depth 1 stands for the c element itself; a nested c inside a
                                // cell only deepens the count and does not start a new cell.
                                cellDepth = 1;
                                reference = reader.GetAttribute("r");
                                cellType = reader.GetAttribute("t");
                                styleIndex = reader.GetAttribute("s");
                                hasF = false;
                                hasV = false;
                                hasIs = false;
                                formula = null;
                                value = null;
                                isText = null;
                                if (handlers.OnCellStart != null) handlers.OnCellStart(reference, cellType, styleIndex);
                                if (handlers.OnStyleReference != null && !string.IsNullOrEmpty(styleIndex))
                                    handlers.OnStyleReference("c", styleIndex);
                                // A self-closing c produces no EndElement, so the cell is closed
                                // here with every flag false.
                                if (reader.IsEmptyElement)
                                {
                                    inCell = false;
                                    cellDepth = 0;
                                    if (handlers.OnCellEnd != null)
                                        handlers.OnCellEnd(false, false, false, null, null, null, reference);
                                }
                            }
                            else cellDepth++;
                        }
                        else if (inCell && (name == "f" || name == "v" || name == "is"))
                        {
                            // Inline strings hold child elements such as t or r runs, which
                            // ReadElementContentAsString rejects, so their text is collected
                            // separately. Both reads consume the element and its end tag, so
                            // cellDepth stays unchanged; if a cell holds two f elements, the later
                            // text wins.
                            string text = name == "is" ? ReadElementText(reader) : reader.ReadElementContentAsString();
                            if (name == "f") { hasF = true; formula = text; }
                            else if (name == "v") { hasV = true; value = text; }
                            else { hasIs = true; isText = text; }
                            advance = false;
                        }
                        else if (inCell && !reader.IsEmptyElement) cellDepth++;

                        // For ordinary elements the reader has not moved; after an f, v or is
                        // read, name still refers to the consumed element, so none of the
                        // structural checks below match.
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (name == "mergeCell" && handlers.OnMergeCell != null) handlers.OnMergeCell();
                            if (name == "dimension" && handlers.OnDimensionRef != null) handlers.OnDimensionRef(reader.GetAttribute("ref"));
                            int min, max;
                            // Column ranges are reported only when both min and max parse as
                            // integers; otherwise the col is skipped silently.
                            if (name == "col" && handlers.OnColumnRange != null
                                && int.TryParse(reader.GetAttribute("min"), out min)
                                && int.TryParse(reader.GetAttribute("max"), out max))
                                handlers.OnColumnRange(min, max);
                            if (handlers.OnStyleReference != null)
                            {
                                // Columns carry their style in a style attribute and rows in s;
                                // cells were already reported at their start, so only row and col
                                // are sent here.
                                string styleAt = name == "col" ? reader.GetAttribute("style") : reader.GetAttribute("s");
                                if ((name == "row" || name == "col") && !string.IsNullOrEmpty(styleAt))
                                    handlers.OnStyleReference(name, styleAt);
                            }
                            if (name == "row" && handlers.OnRowSpans != null)
                            {
                                string spans = reader.GetAttribute("spans");
                                if (!string.IsNullOrEmpty(spans)) handlers.OnRowSpans(spans);
                            }
                            if (name == "conditionalFormatting" && handlers.OnConditionalRanges != null)
                            {
                                string range = reader.GetAttribute("sqref");
                                if (!string.IsNullOrEmpty(range)) handlers.OnConditionalRanges(range);
                            }
                            // Raised once for each occurrence of these container or protection
                            // elements, without saying which one.
                            if (handlers.OnProtectedOrRangeStructure != null
                                && (name == "cols" || name == "conditionalFormatting" || name == "tableParts"
                                    || name == "dataValidations" || name == "mergeCells" || name == "hyperlinks"
                                    || name == "drawing" || name == "legacyDrawing" || name == "sheetProtection"
                                    || name == "autoFilter" || name == "extLst"))
                                handlers.OnProtectedOrRangeStructure();
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement && inCell)
                    {
                        // Counts down the open elements inside the cell; reaching zero means this
                        // is the c end tag, so the collected values are delivered.
                        cellDepth--;
                        if (cellDepth == 0)
                        {
                            inCell = false;
                            if (handlers.OnCellEnd != null)
                                handlers.OnCellEnd(hasF, hasV, hasIs, formula, value, isText, reference);
                        }
                    }
                } while (!advance || reader.Read());
            }
        }

        /// <summary>
        /// Concatenates text, CDATA and significant whitespace from the whole subtree, so an inline
        /// string split across runs yields one string, e.g. runs "ab" and "cd" give "abcd".
        /// </summary>
        private static string ReadElementText(XmlReader reader)
        {
            StringBuilder builder = new StringBuilder();
            using (XmlReader content = reader.ReadSubtree())
            {
                while (content.Read())
                {
                    if (content.NodeType == XmlNodeType.Text || content.NodeType == XmlNodeType.CDATA
                        || content.NodeType == XmlNodeType.SignificantWhitespace)
                        builder.Append(content.Value);
                }
                // Moves the outer reader past the is element onto the following node, as the
                // caller's cleared advance flag expects.
                reader.Skip();
            }
            return builder.ToString();
        }
    }
}
