/*
 * Supplies the file and directory paths for configuration, logs and update downloads.
 */
namespace TalveVia.Abstractions;

public interface IPathProvider
{
    string ConfigFilePath { get; }
    string LogDirectoryPath { get; }
    string LogFilePath { get; }
    string UpdateDownloadDirectoryPath { get; }
}
