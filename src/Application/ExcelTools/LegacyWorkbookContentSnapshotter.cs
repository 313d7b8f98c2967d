/*
 * Builds a content baseline for a legacy binary workbook. It first hashes the whole file, then
 * opens the OLE compound document, reads the Workbook stream (or the Book stream if there is none)
 * and parses it into sheets and cells. Each sheet that has cell data gets four SHA-256
 * fingerprints. Every failure along the way returns early with a message and a null sheet list.
 * Cells are fed to the hashes as length-prefixed fields, so neighbouring values cannot run
 * together. Cached values are normalized before hashing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TalveVia.Domain.ExcelTools;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>
    /// Captures package/sheet/cell content evidence for legacy binary workbooks. The traversal is
    /// read-only; the BIFF Workbook (or Book) stream is the content-bearing source of the fingerprints.
    /// </summary>
    internal sealed class LegacyWorkbookContentSnapshotter
    {
        public WorkbookContentSnapshot Capture(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return new WorkbookContentSnapshot(0L, string.Empty, false, "找不到用于建立内容基线的文件。", null);
            FileInfo info = new FileInfo(filePath);
            string sourceHash;
            // Only IO and access errors become a snapshot with a message; any other exception
            // propagates to the caller.
            try { sourceHash = OpenXmlWorkbookContentSnapshotter.ComputeFileSha256(filePath); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return new WorkbookContentSnapshot(info.Length, string.Empty, false, "无法计算源文件哈希: " + ex.Message, null); }
            LegacyCompoundFileDocument document;
            string sourceError;
            if (!LegacyCompoundFileReader.TryOpen(filePath, out document, out sourceError)) return new WorkbookContentSnapshot(info.Length, sourceHash, false, "无法读取 OLE 复合文档: " + sourceError, null);
            CompoundStreamInfo workbook = document.FindStream("Workbook") ?? document.FindStream("Book");
            // Unlike the read failures above, this case passes true, since the file was readable
            // but simply has no BIFF stream to fingerprint.
            if (workbook == null) return new WorkbookContentSnapshot(info.Length, sourceHash, true, "当前格式没有可读取的 BIFF 工作簿流，未建立工作表内容指纹。", null);
            byte[] workbookBytes = document.ReadStream(workbook);
            if (workbookBytes == null) return new WorkbookContentSnapshot(info.Length, sourceHash, false, "工作簿流损坏，无法建立内容基线。", null);
            List<string> recordWarnings = new List<string>();
            LegacyWorkbookModel model = LegacyWorkbookReader.Read(workbookBytes, recordWarnings);
            if (model.Sheets.Count == 0) return new WorkbookContentSnapshot(info.Length, sourceHash, true, "工作簿不包含可识别的工作表，未建立工作表内容指纹。", null);
            List<WorksheetContentSnapshot> sheets = new List<WorksheetContentSnapshot>();
            for (int index = 0; index < model.Sheets.Count; index++)
            {
                LegacySheetInfo sheet = model.Sheets[index];
                // SheetData can be shorter than Sheets. Sheets without data are skipped, but the
                // loop index still feeds the sheet id, so the third sheet stays "xls!sheet3" even
                // if the second is dropped.
                LegacySheetData data = index < model.SheetData.Count ? model.SheetData[index] : null;
                if (data != null) sheets.Add(CaptureWorksheet(sheet, data, index));
            }
            return new WorkbookContentSnapshot(info.Length, sourceHash, true, string.Empty, sheets);
        }

        private static WorksheetContentSnapshot CaptureWorksheet(LegacySheetInfo sheet, LegacySheetData data, int index)
        {
            // The populated count is every parsed cell record, whatever its value or formula.
            int populatedCells = data.Cells.Count; int formulaCells = 0; int cachedValueCells = 0;
            using (SHA256 content = SHA256.Create())
            using (SHA256 values = SHA256.Create())
            using (SHA256 formulas = SHA256.Create())
            using (SHA256 style = SHA256.Create())
            {
                foreach (LegacyCell cell in data.Cells)
                {
                    // Builds an invariant-culture address, so row 3, column 5 becomes "R3C5".
                    string address = "R" + cell.Row.ToString(CultureInfo.InvariantCulture) + "C" + cell.Column.ToString(CultureInfo.InvariantCulture);
                    // Formats the record id as four uppercase hex digits, so 0x203 becomes "0203".
                    string recordType = cell.RecordId.ToString("X4", CultureInfo.InvariantCulture);
                    string styleText = cell.StyleIndex.ToString(CultureInfo.InvariantCulture);
                    // Non-formula cells pass null, which AddHashBytes skips entirely, so they
                    // differ from a formula with zero bytes, which still writes a length prefix.
                    byte[] formulaBytes = cell.HasFormula ? cell.FormulaBytes : null;
                    byte[] cachedBytes = cell.CachedValueBytes;
                    if (cell.HasFormula) formulaCells++;
                    // Counts cells by their raw cached bytes, before normalization.
                    if (cell.HasFormula || cachedBytes.Length != 0) cachedValueCells++;
                    byte[] normalizedCache = NormalizeCachedForHash(cachedBytes);
                    AddHash(content, address); AddHash(content, recordType); AddHash(content, styleText); AddHashBytes(content, formulaBytes); AddHashBytes(content, normalizedCache);
                    AddHash(values, address); AddHash(values, recordType); AddHash(values, styleText); AddHashBytes(values, normalizedCache);
                    // Only cells with a formula or a non-empty cache reach these two hashes. The
                    // one named style takes the address, record type and normalized cache, but not
                    // the style index.
                    if (cell.HasFormula || cachedBytes.Length != 0)
                    {
                        AddHash(formulas, address); AddHash(formulas, recordType); AddHashBytes(formulas, formulaBytes); AddHashBytes(formulas, normalizedCache);
                        AddHash(style, address); AddHash(style, recordType); AddHashBytes(style, normalizedCache);
                    }
                }
                // Each hash is finalized with an empty block so that its Hash property can be
                // read.
                content.TransformFinalBlock(new byte[0], 0, 0); values.TransformFinalBlock(new byte[0], 0, 0); formulas.TransformFinalBlock(new byte[0], 0, 0); style.TransformFinalBlock(new byte[0], 0, 0);
                string contentHash = ToHex(content.Hash), valuesHash = ToHex(values.Hash), formulasHash = ToHex(formulas.Hash), styleHash = ToHex(style.Hash);
                return new WorksheetContentSnapshot(sheet.Name, "xls!sheet" + (index + 1).ToString(CultureInfo.InvariantCulture), data.DimensionRef, populatedCells, cachedValueCells, formulaCells, data.MergedRangeCount, contentHash, valuesHash, formulasHash, styleHash, "");
            }
        }

        // Excel may omit or regenerate some cached values across COM save/open cycles. Missing formula
        // results or text marker bytes must not become a false content change between sessions.
        private static byte[] NormalizeCachedForHash(byte[] cached)
        {
            // Inputs shorter than eight bytes, null included, are hashed unchanged.
            if (cached == null || cached.Length < 8) return cached;
            byte type = cached[0];
            // A leading type byte of 1 or 2 becomes an empty array, which still contributes a zero
            // length prefix.
            if (type == 1 || type == 2) return new byte[0];
            if (type == 0)
            {
                // For type 0, only bytes one through seven are checked. If they are all zero, e.g.
                // eight zero bytes, the value hashes as empty.
                bool zeroNumber = true; for (int i = 1; i < 8; i++) if (cached[i] != 0) { zeroNumber = false; break; } if (zeroNumber) return new byte[0];
            }
            return cached;
        }
        private static void AddHash(HashAlgorithm hash, string value) { AddHashBytes(hash, value == null ? null : Encoding.UTF8.GetBytes(value)); }
        private static void AddHashBytes(HashAlgorithm hash, byte[] bytes)
        {
            // The four-byte length uses machine byte order. For example, "R1C1" writes length 4
            // and then four bytes.
            if (bytes == null) return; byte[] length = BitConverter.GetBytes(bytes.Length); hash.TransformBlock(length, 0, length.Length, length, 0); if (bytes.Length != 0) hash.TransformBlock(bytes, 0, bytes.Length, bytes, 0);
        }
        /// <summary>
        /// SHA-256 yields 64 lowercase hex characters, and a null input yields an empty string.
        /// </summary>
        private static string ToHex(byte[] bytes) { return string.Concat((bytes ?? new byte[0]).Select(value => value.ToString("x2", CultureInfo.InvariantCulture))); }
    }
}
