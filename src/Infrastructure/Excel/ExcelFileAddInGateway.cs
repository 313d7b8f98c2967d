/*
 * Lists Excel's file-based add-ins and switches their Installed flag through the AddIns
 * collection. For each entry with an .xla, .xlam or .xll extension, ReadAll gathers the name,
 * path, installed state and open state. CreateInfo then adds a local existence check, the XLL's
 * bitness read from the file header, whether that bitness suits the current process, and one
 * diagnostic message. Each add-in object fetched, and the collection itself, is fully released in
 * a finally block. Refresh does nothing.
 */
namespace TalveVia.Infrastructure.Excel;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using TalveVia.Application.AddIns;
using TalveVia.Domain.AddIns;
using Microsoft.Office.Interop.Excel;

public sealed class ExcelFileAddInGateway : IExcelFileAddInGateway
{
    private readonly Application _application;
    
    public ExcelFileAddInGateway(Application application)
    {
        _application = application ?? throw new ArgumentNullException(nameof(application));
    }

    /// <summary>
    /// Lists Excel's .xla, .xlam and .xll add-ins. An add-in whose Installed state cannot be read
    /// is kept with the error.
    /// </summary>
    public IReadOnlyList<ExcelFileAddInInfo> ReadAll()
    {
        var result = new List<ExcelFileAddInInfo>();
        var addIns = _application.AddIns;
        try
        {
            foreach (AddIn addIn in addIns)
            {
                try
                {
                    var fullName = ReadSafely(() => addIn.FullName);
                    // Entries with any other extension are skipped, and so are entries whose
                    // FullName cannot be read.
                    if (!TryGetKind(fullName, out var kind)) continue;
                    string accessError = null;
                    var installed = false;
                    try { installed = addIn.Installed; }
                    catch (Exception ex) { accessError = ex.Message; }
                    result.Add(CreateInfo(ReadSafely(() => addIn.Name), fullName, kind, installed, ReadSafely(() => addIn.IsOpen), accessError));
                }
                finally
                {
                    // The lambdas that use this add-in have already run, so nothing touches it
                    // after the release.
                    Release(addIn);
                }
            }
        }
        finally
        {
            Release(addIns);
        }
        return result;
    }

    /// <summary>
    /// Matches FullName ignoring case; an add-in Excel does not list throws.
    /// </summary>
    public void SetInstalled(string fullName, bool installed)
    {
        var addIns = _application.AddIns;
        try
        {
            foreach (AddIn addIn in addIns)
            {
                try
                {
                    if (string.Equals(ReadSafely(() => addIn.FullName), fullName, StringComparison.OrdinalIgnoreCase))
                    {
                        addIn.Installed = installed;
                        // Returning inside the try still runs both finally blocks, which release
                        // this add-in and then the collection.
                        return;
                    }
                }
                finally
                {
                    Release(addIn);
                }
            }
        }
        finally
        {
            Release(addIns);
        }
        throw new InvalidOperationException("Excel 文件加载项列表中没有该加载项：" + fullName);
    }

    public void Refresh()
    {
    }

    private static ExcelFileAddInInfo CreateInfo(
        string name,
        string fullName,
        ExcelFileAddInKind kind,
        bool installed,
        bool isOpen,
        string accessError)
    {
        var isNetwork = IsNetworkLocation(fullName);
        // Network paths are not checked, so exists stays null; for a local path it is true or
        // false.
        bool? exists = isNetwork ? (bool?)null : File.Exists(fullName);
        // An .xll whose local file exists is read for its bitness. An .xll that is missing or on
        // the network gets Unknown, and other kinds get NotApplicable.
        var architecture = kind == ExcelFileAddInKind.Xll && exists.GetValueOrDefault()
            ? ReadPeArchitecture(fullName)
            : kind == ExcelFileAddInKind.Xll ? ExcelFileAddInArchitecture.Unknown : ExcelFileAddInArchitecture.NotApplicable;
        // Only a known bitness can be incompatible: X64 in a 32-bit process or X86 in a 64-bit
        // process gives false, while Unknown and NotApplicable count as compatible.
        var compatible = (architecture != ExcelFileAddInArchitecture.X86 &&
                          architecture != ExcelFileAddInArchitecture.X64) ||
                         architecture == ExcelFileAddInArchitecture.X64 && Environment.Is64BitProcess ||
                         architecture == ExcelFileAddInArchitecture.X86 && !Environment.Is64BitProcess;
        // The first matching case wins, in this order: read error, missing local file, bitness
        // mismatch, network location, existing local file. A missing .xll therefore reports the
        // missing file, because its Unknown bitness counts as compatible.
        var diagnostic = !string.IsNullOrEmpty(accessError)
            ? "读取 Excel 文件加载项状态失败：" + accessError
            : exists == false
                ? "本地加载项文件不存在。"
                : !compatible
                    ? "XLL 位数与当前 Excel 进程不兼容。"
                    : isNetwork
                        ? "网络位置已注册；为避免网络访问，未主动验证文件。"
                        : "本地加载项文件存在。";
        return new ExcelFileAddInInfo(
            string.IsNullOrWhiteSpace(name) ? Path.GetFileName(fullName) : name,
            fullName,
            kind,
            installed,
            isOpen,
            isNetwork,
            exists,
            architecture,
            compatible,
            false,
            diagnostic,
            accessError);
    }

    private static bool TryGetKind(string fullName, out ExcelFileAddInKind kind)
    {
        var extension = Path.GetExtension(fullName ?? string.Empty);
        if (string.Equals(extension, ".xla", StringComparison.OrdinalIgnoreCase))
        {
            kind = ExcelFileAddInKind.Xla;
            return true;
        }
        if (string.Equals(extension, ".xlam", StringComparison.OrdinalIgnoreCase))
        {
            kind = ExcelFileAddInKind.Xlam;
            return true;
        }
        if (string.Equals(extension, ".xll", StringComparison.OrdinalIgnoreCase))
        {
            kind = ExcelFileAddInKind.Xll;
            return true;
        }
        kind = default;
        return false;
    }

    /// <summary>
    /// Counts a path as network if it starts with two backslashes or is an absolute URI with a
    /// non-file scheme such as https. A drive path like C:\addins\a.xll parses as a file URI and a
    /// relative path fails to parse, so both count as local.
    /// </summary>
    private static bool IsNetworkLocation(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return false;
        if (fullName.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        return Uri.TryCreate(fullName, UriKind.Absolute, out var uri) && !uri.IsFile;
    }

    /// <summary>
    /// Checks the two-byte signature at offset 0 and follows the 32-bit header offset stored at
    /// 0x3C. There it checks the four-byte signature and reads the two-byte machine field. The
    /// Length - 6 bound leaves room for those six bytes. Any mismatch, any other machine value or
    /// any I/O error gives Unknown.
    /// </summary>
    private static ExcelFileAddInArchitecture ReadPeArchitecture(string path)
    {
        try
        {
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new BinaryReader(stream);
            if (reader.ReadUInt16() != 0x5A4D) return ExcelFileAddInArchitecture.Unknown;
            stream.Position = 0x3C;
            var peOffset = reader.ReadInt32();
            if (peOffset <= 0 || peOffset > stream.Length - 6) return ExcelFileAddInArchitecture.Unknown;
            stream.Position = peOffset;
            if (reader.ReadUInt32() != 0x00004550) return ExcelFileAddInArchitecture.Unknown;
            var machine = reader.ReadUInt16();
            return machine == 0x014C
                ? ExcelFileAddInArchitecture.X86
                : machine == 0x8664
                    ? ExcelFileAddInArchitecture.X64
                    : ExcelFileAddInArchitecture.Unknown;
        }
        catch
        {
            return ExcelFileAddInArchitecture.Unknown;
        }
    }
    
    /// <summary>
    /// Both overloads turn any exception into an empty string or false, so one unreadable property
    /// does not abort the listing.
    /// </summary>
    private static string ReadSafely(Func<string> read)
    {
        try { return read() ?? string.Empty; }
        catch { return string.Empty; }
    }

    private static bool ReadSafely(Func<bool> read)
    {
        try { return read(); }
        catch { return false; }
    }

    private static void Release(object value)
    {
        // FinalReleaseComObject drops every reference held by the runtime wrapper, so the object
        // must not be used after this call.
        if (value != null && Marshal.IsComObject(value))
            Marshal.FinalReleaseComObject(value);
    }
}
