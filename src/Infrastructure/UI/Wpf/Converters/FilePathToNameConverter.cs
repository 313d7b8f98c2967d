/*
 * One-way binding converter that shows only the file name of a full path; ConvertBack is not
 * supported and throws.
 */
namespace TalveVia.Infrastructure.UI.Wpf.Converters;

using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;

/// <summary>
/// 将完整文件路径转换为文件名（含扩展名）。
/// 用于启动恢复按钮等需要简洁显示文件名的场景。
/// </summary>
public sealed class FilePathToNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-string and empty values give an empty string instead of null. Example: "C:\a\b.xlsx"
        // gives "b.xlsx".
        if (value is not string path || string.IsNullOrEmpty(path)) return string.Empty;
        return Path.GetFileName(path);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
