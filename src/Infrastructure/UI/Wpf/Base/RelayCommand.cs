/*
 * Adapts a parameterless action and an optional predicate to WPF's ICommand. The command parameter
 * is ignored by both CanExecute and Execute. Re-evaluation of the enabled state is left to
 * CommandManager's global requery event.
 */
namespace TalveVia.Infrastructure.UI.Wpf.Base;

using System;
using System.Windows.Input;

/// <summary>轻量级 WPF ICommand 实现，避免引入第三方 MVVM 库。</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    /// <summary>创建无禁用条件的命令。</summary>
    /// <param name="execute">执行回调。</param>
    public RelayCommand(Action execute) : this(execute, null) { }

    /// <summary>创建带禁用条件的命令。</summary>
    /// <param name="execute">执行回调。</param>
    /// <param name="canExecute">禁用判断回调。</param>
    public RelayCommand(Action execute, Func<bool> canExecute)
    {
        // execute is required; a null canExecute means the command is always enabled.
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>可执行状态变化事件。</summary>
    public event EventHandler CanExecuteChanged
    {
        // Handlers are forwarded to RequerySuggested, so WPF asks CanExecute again whenever it
        // suggests a requery; the class has no method to raise the event manually.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>判断当前命令是否可执行。</summary>
    public bool CanExecute(object parameter) => _canExecute == null || _canExecute();

    /// <summary>执行命令主流程。</summary>
    public void Execute(object parameter) => _execute();
}
