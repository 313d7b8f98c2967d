/*
 * Lets a repair commit proceed only if cancellation had not been requested before authorization.
 * Once the flag is set, Authorize returns at once and later cancellation no longer matters, while
 * Volatile reads and the Interlocked write share the flag across threads.
 */
using System;
using System.Threading;

namespace TalveVia.Application.ExcelTools {
    /// <summary>
    /// 修复提交的授权门。
    /// 授权前已请求取消则拒绝提交；一旦授权，后到的取消请求不再影响本次提交。
    /// </summary>
    internal sealed class WorkbookCommitGate {
        private readonly CancellationToken _token;
        private int _authorized;

        public WorkbookCommitGate(CancellationToken token) {
            _token = token;
        }

        public bool IsAuthorized {
            get { return Volatile.Read(ref _authorized) != 0; }
        }

        public void Authorize() {
            if (Volatile.Read(ref _authorized) != 0) {
                return;
            }
            if (_token.IsCancellationRequested) {
                throw new OperationCanceledException(
                    "请求在提交授权前已取消，未生成修复文件。", _token);
            }
            Interlocked.Exchange(ref _authorized, 1);
        }
    }
}
