/*
 * Splits a legacy .xls compound file into sized parts by producer and groups those parts into
 * categories. Analyze opens the compound document and, if that fails, returns Unavailable with the
 * file size and the open failure. Otherwise each stream entry becomes one or more parts. The
 * Workbook or Book stream is broken down record by record through AnalyzeWorkbookStream and
 * ClassifyRecord, while the VBA project, document metadata and any other stream each count whole.
 * Every part passes the same byte count as both its compressed and uncompressed size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// 无损解析遗留 xls 的 BIFF 记录，按工作簿结构、工作表数据等产生者分类占用。
    /// OLE 复合文档无法打开时明确返回 Unavailable，绝不伪造分类。
    /// </summary>
    internal sealed class LegacyWorkbookSizeAnalyzer
    {
        // 归入“嵌入对象/控件”的附加记录类型。
        private const ushort OLE2ObjectId = 0x00D5;

        public WorkbookSizeAnalysis Analyze(string filePath)
        {
            // Read before opening so that even the Unavailable result reports the file size. A
            // missing file makes FileInfo.Length throw here.
            long fileSize = new FileInfo(filePath).Length;

            if (!LegacyCompoundFileReader.TryOpen(filePath, out LegacyCompoundFileDocument document, out string openFailure))
            {
                return WorkbookSizeAnalysis.Unavailable(
                    fileSize,
                    "OLE 复合文档无法读取，暂不支持体积分类: " + openFailure);
            }

            List<WorkbookPackagePart> parts = new List<WorkbookPackagePart>();

            foreach (CompoundStreamInfo stream in document.Streams)
            {
                // Storages and other non-stream entries are skipped, so only stream bytes are
                // counted.
                if (stream.ObjectType != CompoundObjectType.Stream)
                {
                    continue;
                }

                if (LegacyCompoundFileReader.IsSameStreamName(stream.Name, "Workbook")
                    || LegacyCompoundFileReader.IsSameStreamName(stream.Name, "Book"))
                {
                    AnalyzeWorkbookStream(document, stream, parts);
                    continue;
                }

                if (LegacyCompoundFileReader.IsSameStreamName(stream.Name, "_VBA_PROJECT_CUR"))
                {
                    parts.Add(new WorkbookPackagePart(stream.Name, "VBA 与宏", string.Empty, stream.Size, stream.Size));
                    continue;
                }

                if (LegacyCompoundFileReader.IsSameStreamName(stream.Name, "SummaryInformation")
                    || LegacyCompoundFileReader.IsSameStreamName(stream.Name, "DocumentSummaryInformation")
                    || LegacyCompoundFileReader.IsSameStreamName(stream.Name, "CompObj"))
                {
                    parts.Add(new WorkbookPackagePart(stream.Name, "文档元数据", string.Empty, stream.Size, stream.Size));
                    continue;
                }

                parts.Add(new WorkbookPackagePart(stream.Name, "其他", string.Empty, stream.Size, stream.Size));
            }

            // Parts are grouped by category name, so a category reached from different sources
            // merges into one. For example, VBA 与宏 comes from the _VBA_PROJECT_CUR stream and from
            // records in a 0x40 substream, and 图表与绘图 comes from 0x20 substreams and from record
            // ids. Categories, and the parts within each, are ordered largest first.
            List<WorkbookSizeCategory> categories = parts
                .GroupBy(part => part.Category)
                .Select(group => new WorkbookSizeCategory(
                    group.Key,
                    group.Sum(part => part.CompressedBytes),
                    group.Sum(part => part.UncompressedBytes),
                    group.OrderByDescending(part => part.CompressedBytes).ToList()))
                .OrderByDescending(category => category.CompressedBytes)
                .ToList();

            // The total is the sum of part sizes, not fileSize, so the two can differ.
            return new WorkbookSizeAnalysis(
                fileSize,
                parts.Sum(part => part.CompressedBytes),
                true,
                string.Empty,
                categories);
        }

        private static void AnalyzeWorkbookStream(
            LegacyCompoundFileDocument document,
            CompoundStreamInfo stream,
            IList<WorkbookPackagePart> parts)
        {
            // If the stream cannot be read, its whole declared size counts as workbook structure
            // under the name Workbook.
            byte[] bytes = document.ReadStream(stream);
            if (bytes == null)
            {
                parts.Add(new WorkbookPackagePart("Workbook", "工作簿结构", string.Empty, stream.Size, stream.Size));
                return;
            }

            List<string> diagnostics = new List<string>();
            LegacyWorkbookModel model = LegacyWorkbookReader.Read(bytes, diagnostics);

            Dictionary<string, long> categoryBytes = new Dictionary<string, long>(StringComparer.Ordinal);
            Dictionary<string, long> sheetBytes = new Dictionary<string, long>(StringComparer.Ordinal);
            // Holds the bytes of records that ClassifyRecord returns null for. They are reported
            // at the end as one workbook-structure part.
            long unpartitionedBytes = 0;

            foreach (LegacyBiffLogicalRecord record in model.Records)
            {
                string category = ClassifyRecord(record, model);
                if (category == null)
                {
                    unpartitionedBytes += record.TotalBytes;
                    continue;
                }

                categoryBytes.TryGetValue(category, out long previous);
                categoryBytes[category] = previous + record.TotalBytes;

                // A sheet-data record is attributed to a sheet only when its one-based
                // SubstreamIndex maps into model.Sheets; index 0, or an index past the sheet list,
                // stays in the category total only. Entries are keyed by sheet name, so sheets
                // that share a name are summed into one part.
                if (category == "工作表数据"
                    && record.SubstreamIndex >= 1
                    && record.SubstreamIndex <= model.Sheets.Count)
                {
                    string sheetName = model.Sheets[record.SubstreamIndex - 1].Name;
                    sheetBytes.TryGetValue(sheetName, out previous);
                    sheetBytes[sheetName] = previous + record.TotalBytes;
                }
            }

            // Per-sheet parts are added largest first and named Workbook! plus the sheet name.
            foreach (KeyValuePair<string, long> sheet in sheetBytes.OrderByDescending(pair => pair.Value))
            {
                parts.Add(new WorkbookPackagePart(
                    "Workbook!" + sheet.Key,
                    "工作表数据",
                    sheet.Key,
                    sheet.Value,
                    sheet.Value));
            }

            foreach (KeyValuePair<string, long> category in categoryBytes.OrderByDescending(pair => pair.Value))
            {
                // Only sheet-data bytes not assigned to a sheet above are added here, so no
                // sheet data is counted twice.
                if (category.Key == "工作表数据")
                {
                    // Sheet-data bytes left without a sheet. For example, a 1000-byte category
                    // with sheets of 700 and 200 bytes adds a 100-byte Workbook#工作表数据 part; a
                    // remainder of zero adds nothing.
                    long unassignedSheetBytes = category.Value - sheetBytes.Values.Sum();
                    if (unassignedSheetBytes > 0)
                    {
                        parts.Add(new WorkbookPackagePart(
                            "Workbook#" + category.Key,
                            category.Key,
                            string.Empty,
                            unassignedSheetBytes,
                            unassignedSheetBytes));
                    }

                    continue;
                }

                // Every other category is added whole, named Workbook# plus the category.
                parts.Add(new WorkbookPackagePart(
                    "Workbook#" + category.Key,
                    category.Key,
                    string.Empty,
                    category.Value,
                    category.Value));
            }

            if (unpartitionedBytes > 0)
            {
                parts.Add(new WorkbookPackagePart(
                    "Workbook#工作簿结构",
                    "工作簿结构",
                    string.Empty,
                    unpartitionedBytes,
                    unpartitionedBytes));
            }
        }

        /// <summary>
        /// The substream type takes precedence over the record id: a record in a substream of type
        /// 0x20 or 0x40 is classed by that type, whatever its id. The substream is looked up in
        /// model.SheetData here, while sheet attribution in AnalyzeWorkbookStream uses
        /// model.Sheets.
        /// </summary>
        private static string ClassifyRecord(LegacyBiffLogicalRecord record, LegacyWorkbookModel model)
        {
            if (record.SubstreamIndex >= 1 && record.SubstreamIndex <= model.SheetData.Count)
            {
                int substreamType = model.SheetData[record.SubstreamIndex - 1].SubstreamType;
                if (substreamType == 0x20)
                {
                    return "图表与绘图";
                }

                if (substreamType == 0x40)
                {
                    return "VBA 与宏";
                }
            }

            // Remaining records are classed by id alone. Ids not listed return null, which the
            // caller counts as workbook structure.
            switch (record.Id)
            {
                case 0x0006:
                case 0x00BD:
                case 0x00BE:
                case 0x00D6:
                case 0x00FC:
                case 0x00FD:
                case 0x0201:
                case 0x0203:
                case 0x0204:
                case 0x0205:
                case 0x0207:
                case 0x0208:
                case 0x027E:
                case 0x04BC:
                    return "工作表数据";
                case 0x005D:
                case OLE2ObjectId:
                    return "嵌入对象/控件";
                case 0x00EB:
                case 0x00EC:
                    return "图表与绘图";
                case 0x0001:
                case 0x001E:
                case 0x00E0:
                case 0x0293:
                    return "样式";
                case 0x0018:
                    return "定义名称";
                case 0x0017:
                case 0x01A2:
                case 0x01AE:
                    return "外部链接";
                case 0x001C:
                    return "批注与讨论";
                case 0x01B2:
                case 0x01B5:
                case 0x01B7:
                    return "查询与验证";
                default:
                    return null;
            }
        }
    }
}
