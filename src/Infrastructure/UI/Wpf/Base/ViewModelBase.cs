/*
 * Base for view models that raise PropertyChanged only when a backing field really changes. The
 * property name is filled in from the calling member by the compiler.
 */
namespace TalveVia.Infrastructure.UI.Wpf.Base;

using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>WPF ViewModel 通用基类，提供属性变更通知能力。</summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    /// <summary>属性变化事件。</summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>设置属性值并在变化时通知 UI。</summary>
    /// <typeparam name="T">属性类型。</typeparam>
    /// <param name="field">字段引用。</param>
    /// <param name="value">目标值。</param>
    /// <param name="propertyName">属性名。</param>
    /// <returns>属性值发生变化时返回 <c>true</c>。</returns>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        // Uses the type's default equality. An unchanged value returns false with no event, so
        // callers can run side effects only on true, as DetailText does.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>触发指定属性的变更通知。</summary>
    /// <param name="propertyName">属性名。</param>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // With no subscribers this does nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
