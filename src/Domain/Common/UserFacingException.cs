/*
 * Marks an expected failure whose message, not its type or stack trace, is what the user sees.
 */
using System;

namespace TalveVia.Domain.Common
{
    /// <summary>预期内的用户可见失败，展示原因时不输出异常类型或堆栈。</summary>
    public class UserFacingException : Exception
    {
        public UserFacingException(string message) : base(message)
        {
        }

        public UserFacingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
