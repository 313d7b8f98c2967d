namespace TalveVia.Abstractions;

/// <summary>
/// Supplies the native Windows file-selection dialog.
/// </summary>
public interface IExcelFilePicker
{
    /// <summary>
    /// Try pattern: out values are meaningful only when true is returned.
    /// </summary>
    bool TryPickExcelFiles(out string[] filePaths);
    bool TryPickExcelFile(out string filePath);
    bool TryPickRepairOutput(string sourcePath, out string filePath);
}
