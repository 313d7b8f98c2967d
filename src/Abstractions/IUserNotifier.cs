/*
 * Shows info, warning or error messages, with Chinese default titles when none is given.
 */
namespace TalveVia.Abstractions;

public interface IUserNotifier
{
    void Info(string message, string title = "提示");
    void Warn(string message, string title = "警告");
    void Error(string message, string title = "错误");
}
