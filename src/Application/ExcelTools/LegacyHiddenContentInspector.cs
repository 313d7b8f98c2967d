/*
 * Builds a hidden-content report for a legacy binary workbook. It opens the file as a compound
 * file, finds the BIFF workbook stream, parses it into a workbook model and turns the flagged
 * items into report entries. Scanning stops with a single Info entry when any of these happens:
 * the container cannot be opened, neither stream name exists, the stream reads back null, or the
 * model is encrypted. Otherwise entries are appended in a fixed order: hidden sheets, hidden rows
 * and columns, hidden names, VBA, embedded objects, notes, external files and drawings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// 旧版二进制工作簿中的 Hidden 属性检测。
    /// 仅覆盖能从 BIFF + CFB 离线读取的标准标记，绝不猜测私有或混淆内容。
    /// </summary>
    internal sealed class LegacyHiddenContentInspector
    {
        public HiddenContentReport Inspect(string filePath, string displayName = null)
        {
            // A blank display name falls back to the file-name part of the path. A null path
            // yields an empty name rather than an exception.
            string name = string.IsNullOrWhiteSpace(displayName)
                ? System.IO.Path.GetFileName(filePath ?? string.Empty)
                : displayName;
            HiddenContentReport report = new HiddenContentReport(name);
            if (!LegacyCompoundFileReader.TryOpen(filePath, out LegacyCompoundFileDocument document, out string error))
            {
                report.Add("探测范围", name, "无法离线读取隐藏内容: " + error, HiddenContentSeverity.Info);
                return report;
            }

            // "Workbook" is tried first and "Book" only when it is absent, so a file holding both
            // is scanned through "Workbook".
            CompoundStreamInfo stream = document.FindStream("Workbook")
                ?? document.FindStream("Book");
            if (stream == null)
            {
                report.Add("探测范围", name, "当前格式没有可读取的 BIFF 工作簿流，隐藏状态需要专用解析器。",
                    HiddenContentSeverity.Info);
                return report;
            }

            byte[] payload = document.ReadStream(stream);
            if (payload == null)
            {
                report.Add("探测范围", name, "工作簿流损坏，无法扫描隐藏内容。", HiddenContentSeverity.Info);
                return report;
            }

            List<string> diagnostics = new List<string>();
            LegacyWorkbookModel workbook = LegacyWorkbookReader.Read(payload, diagnostics);
            if (workbook.IsEncrypted)
            {
                report.Add("探测范围", name, "工作簿已加密，无法离线读取隐藏内容。", HiddenContentSeverity.Info);
                return report;
            }

            // The loop is index-based because sheet metadata and per-sheet data are paired by
            // position rather than by name.
            for (int index = 0; index < workbook.Sheets.Count; index++)
            {
                LegacySheetInfo sheet = workbook.Sheets[index];
                if (!sheet.IsHidden)
                {
                    continue;
                }

                // When SheetData is shorter than Sheets, the hidden sheet is still reported, with
                // zero cells and zero formulas.
                LegacySheetData data = index < workbook.SheetData.Count ? workbook.SheetData[index] : null;
                // VeryHidden takes precedence over Hidden, so a sheet with both flags set is
                // labelled VeryHidden.
                report.Add("隐藏工作表", sheet.Name,
                    (sheet.IsVeryHidden ? "VeryHidden" : "Hidden")
                        + " 工作表；存储单元格 "
                        + (data == null ? 0 : data.Cells.Count)
                        + " 个，公式 "
                        + (data == null ? 0 : data.Cells.Count(cell => cell.HasFormula))
                        + " 个。",
                    HiddenContentSeverity.Warning);
            }

            // This pass covers every sheet's data, visible sheets included. A sheet appears only
            // when it has at least one hidden row or one hidden column range.
            foreach (LegacySheetData sheet in workbook.SheetData)
            {
                if (sheet.HiddenRowCount <= 0 && sheet.HiddenColumnRangeCount <= 0)
                {
                    continue;
                }

                report.Add("隐藏行列", sheet.Name,
                    "隐藏行 " + sheet.HiddenRowCount
                        + " 个，隐藏列区间 " + sheet.HiddenColumnRangeCount
                        + " 个；隐藏行内存储单元格 "
                        + sheet.HiddenRowCellCount
                        + " 个、公式 "
                        + sheet.HiddenRowFormulaCount
                        + " 个。",
                    HiddenContentSeverity.Info);
            }

            int hiddenNames = workbook.DefinedNames.Count(definedName => definedName.IsHidden);
            if (hiddenNames > 0)
            {
                report.Add("隐藏名称", "Workbook", "检测到 " + hiddenNames
                    + " 个隐藏定义名称；是否可删除仍需结合公式消费者判断。",
                    HiddenContentSeverity.Warning);
            }

            // VBA is detected from the container's stream list rather than from the parsed BIFF
            // model.
            if (document.FindStream("_VBA_PROJECT_CUR") != null)
            {
                report.Add("VBA", "_VBA_PROJECT_CUR", "工作簿包含 VBA 项目；离线诊断只确认流存在，不解释宏语义。",
                    HiddenContentSeverity.Info);
            }

            // Embedded-object, note and external-reference counts are each summed over all sheets
            // into one workbook-level entry. No entry is written when a sum is zero.
            int embeddedObjects = workbook.SheetData.Sum(sheet => sheet.EmbeddedObjectCount);
            if (embeddedObjects > 0)
            {
                report.Add("嵌入对象", "Workbook", "检测到 " + embeddedObjects + " 个 OLE/嵌入对象记录。",
                    HiddenContentSeverity.Warning);
            }

            int notes = workbook.SheetData.Sum(sheet => sheet.NoteCount);
            if (notes > 0)
            {
                report.Add("批注与备注", "Workbook", "检测到 " + notes + " 个批注记录。", HiddenContentSeverity.Warning);
            }

            int externalSupbooks = workbook.Supbooks.Count(supbook => supbook.IsExternalFile);
            if (externalSupbooks > 0)
            {
                report.Add("外部连接", "Workbook", "检测到 " + externalSupbooks + " 个外部文件引用定义。",
                    HiddenContentSeverity.Info);
            }

            // A single drawing record on any sheet is enough to add one Info entry for the whole
            // workbook.
            if (workbook.SheetData.Any(sheet => sheet.HasDrawing))
            {
                report.Add("隐藏对象", "Workbook",
                    "工作簿包含绘图记录；二进制绘图流的对象级可见性需要专用解析器。",
                    HiddenContentSeverity.Info);
            }

            return report;
        }
    }
}
