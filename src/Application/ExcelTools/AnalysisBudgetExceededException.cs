/*
 * Signals that a cumulative part-loading budget would be exceeded; carries only a message.
 */
using System;

namespace TalveVia.Application.ExcelTools
{
    internal sealed class AnalysisBudgetExceededException : Exception
    {
        public AnalysisBudgetExceededException(string message)
            : base(message)
        {
        }
    }
}
