/*
 * Writes log entries to a size-limited rolling file through Serilog and attaches an optional
 * dictionary of context values as properties on each event. Every public logging call goes through
 * Write, which swallows any exception so that logging never fails its caller. Dispose closes the
 * underlying logger and its file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TalveVia.Abstractions;
using Serilog;
using Serilog.Events;

namespace TalveVia.Infrastructure.Logging
{
    public sealed class SerilogLogService : ILogService, IDisposable
    {
        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes; once the file reaches this size a new one is started,
        /// and only the 10 newest files are kept.
        /// </summary>
        private const long FileSizeLimitBytes = 5L * 1024L * 1024L;

        private readonly ILogger _logger;

        public SerilogLogService(IPathProvider pathProvider)
        {
            // Created before the sink is configured so the first write has a folder to go into; an
            // existing folder is left as it is.
            Directory.CreateDirectory(pathProvider.LogDirectoryPath);
            _logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(
                    path: pathProvider.LogFilePath,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj} {Properties:j}{NewLine}{Exception}",
                    fileSizeLimitBytes: FileSizeLimitBytes,
                    rollOnFileSizeLimit: true,
                    shared: true,
                    flushToDiskInterval: TimeSpan.FromSeconds(1),
                    retainedFileCountLimit: 10)
                .CreateLogger();
        }

        public void Info(string message, IDictionary<string, object> context = null)
        {
            Write(context, logger => logger.Information(message));
        }

        public void Warn(string message, IDictionary<string, object> context = null)
        {
            Write(context, logger => logger.Warning(message));
        }

        public void Error(string message, Exception exception = null, IDictionary<string, object> context = null)
        {
            Write(context, logger => logger.Error(exception, message));
        }

        public void Dispose()
        {
            (_logger as IDisposable)?.Dispose();
        }

        private void Write(IDictionary<string, object> context, Action<ILogger> write)
        {
            try
            {
                write(WithContext(context));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Chains one ForContext call per entry, and the added properties show up as JSON in the
        /// {Properties:j} part of the output template.
        /// </summary>
        private ILogger WithContext(IDictionary<string, object> context)
        {
            ILogger logger = _logger;
            if (context == null)
            {
                return logger;
            }

            foreach (var item in context)
            {
                logger = logger.ForContext(item.Key, item.Value);
            }

            return logger;
        }
    }
}
