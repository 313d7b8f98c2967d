/*
 * Gets and sets properties of COM-backed objects by name through reflection at run time. The Try
 * methods turn a missing member, a COM error or an exception raised inside the getter into a false
 * result, and any other exception propagates. Set lets every failure propagate.
 */
namespace TalveVia.Infrastructure.Excel;

using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// Reads an optional property from an Excel Interop wrapper without coupling
/// each caller to a compile-time PIA member while still surfacing defects.
/// </summary>
internal static class ExcelComPropertyAccessor
{
    public static bool TryGet(object target, string propertyName, out object value)
    {
        value = null;
        if (target == null) return false;
        try
        {
            value = target.GetType().InvokeMember(
                propertyName,
                BindingFlags.GetProperty,
                null,
                target,
                null,
                CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception ex) when (IsUnavailable(ex))
        {
            return false;
        }
    }

    public static bool TryGetBoolean(object target, string propertyName, out bool value)
    {
        value = false;
        object rawValue;
        // A property that exists but returns null also gives false.
        if (!TryGet(target, propertyName, out rawValue) || rawValue == null) return false;
        try
        {
            // For example, an integer 1 converts to true, while the string "yes" raises
            // FormatException and gives false.
            value = Convert.ToBoolean(rawValue, CultureInfo.InvariantCulture);
            return true;
        }
        catch (FormatException) { return false; }
        catch (InvalidCastException) { return false; }
    }

    public static void Set(object target, string propertyName, object value)
    {
        if (target == null) throw new ArgumentNullException(nameof(target));
        target.GetType().InvokeMember(
            propertyName,
            BindingFlags.SetProperty,
            null,
            target,
            new[] { value },
            CultureInfo.InvariantCulture);
    }

    private static bool IsUnavailable(Exception exception)
    {
        // TargetInvocationException wraps whatever the getter itself threw, so any such failure
        // counts as unavailable.
        return exception is MissingMemberException ||
               exception is TargetInvocationException ||
               exception is COMException;
    }
}
