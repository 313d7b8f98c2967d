/*
 * Adds or strips a prefix and suffix around cell content. FormulaWrapperOptions carries the
 * wrapper text, whether to apply or clear it, and which cells it targets.
 * FormulaWrapperPolicy.ShouldWrap decides for each cell from the scope, and Apply sends the
 * content to Add or Clear. Both treat a leading "=" specially, so a formula stays a formula after
 * it is wrapped or unwrapped.
 */
using System;

namespace TalveVia.Domain.ExcelTools
{
    public sealed class FormulaWrapperOptions
    {
        /// <summary>
        /// The shorter constructors default to applying the wrapper to all cells.
        /// </summary>
        public FormulaWrapperOptions(string wrapperPrefix, string wrapperSuffix)
            : this(wrapperPrefix, wrapperSuffix, FormulaWrapperOperation.Apply, FormulaWrapperScope.All)
        {
        }

        public FormulaWrapperOptions(string wrapperPrefix, string wrapperSuffix, FormulaWrapperOperation operation)
            : this(wrapperPrefix, wrapperSuffix, operation, FormulaWrapperScope.All)
        {
        }

        public FormulaWrapperOptions(
            string wrapperPrefix,
            string wrapperSuffix,
            FormulaWrapperOperation operation,
            FormulaWrapperScope scope)
        {
            WrapperPrefix = wrapperPrefix ?? string.Empty;
            WrapperSuffix = wrapperSuffix ?? string.Empty;
            Operation = operation;
            Scope = scope;
        }

        public string WrapperPrefix { get; }
        public string WrapperSuffix { get; }
        public FormulaWrapperOperation Operation { get; }
        public FormulaWrapperScope Scope { get; }
    }

    public static class FormulaWrapperPolicy
    {
        public static bool ShouldWrap(bool isFormula, FormulaWrapperOptions options)
        {
            // Null options or the All scope wrap every cell.
            if (options == null || options.Scope == FormulaWrapperScope.All)
            {
                return true;
            }

            // FormulasOnly wraps only formulas. Any other scope value wraps only non-formula
            // cells.
            return options.Scope == FormulaWrapperScope.FormulasOnly
                ? isFormula
                : !isFormula;
        }

        public static string Apply(string content, FormulaWrapperOptions options)
        {
            // Null options fall through to Add. With an empty prefix and suffix, Add returns the
            // content unchanged, except that null becomes empty.
            if (options?.Operation == FormulaWrapperOperation.Clear)
            {
                return Clear(content, options);
            }

            return Add(content, options);
        }

        private static string Add(string content, FormulaWrapperOptions options)
        {
            var result = content ?? string.Empty;
            var prefix = options?.WrapperPrefix ?? string.Empty;
            var suffix = options?.WrapperSuffix ?? string.Empty;
            // When both start with "=", the content's "=" is dropped. For example, prefix
            // "=IFERROR(", content "=A1+B1" and suffix ",0)" give "=IFERROR(A1+B1,0)".
            if (prefix.StartsWith("=")
                && result.StartsWith("="))
            {
                result = result.Substring(1);
            }
            return prefix + result + suffix;
        }

        private static string Clear(string content, FormulaWrapperOptions options)
        {
            var result = content ?? string.Empty;
            var prefix = options?.WrapperPrefix ?? string.Empty;
            var suffix = options?.WrapperSuffix ?? string.Empty;
            // Reverses Add, and each part is removed only if it is actually present. After
            // stripping a prefix that begins with "=", the "=" is put back: "=IFERROR(A1+B1,0)"
            // first becomes "A1+B1,0)", then "=A1+B1,0)", and after the suffix is removed,
            // "=A1+B1".
            if (!string.IsNullOrEmpty(prefix)
                && result.StartsWith(prefix))
            {
                result = result.Substring(prefix.Length);
                if (prefix.StartsWith("=")
                    && !result.StartsWith("="))
                {
                    result = "=" + result;
                }
            }
            // The suffix is removed independently of the prefix, so content carrying only one of
            // the two loses just that one.
            if (!string.IsNullOrEmpty(suffix)
                && result.EndsWith(suffix))
            {
                result = result.Substring(0, result.Length - suffix.Length);
            }
            return result;
        }
    }
}
