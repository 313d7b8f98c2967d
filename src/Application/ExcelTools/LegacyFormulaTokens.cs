using System.Collections.Generic;

namespace TalveVia.Application.ExcelTools
{
    /// <summary>BIFF8 公式标记（ptg）数组的逐标记解析结果。</summary>
    internal class LegacyFormulaParseResult
    {
        protected LegacyFormulaParseResult(IReadOnlyList<LegacyFormulaToken> tokens, bool complete, int failedOpcode)
        {
            Tokens = tokens;
            Complete = complete;
            FailedOpcode = failedOpcode;
        }

        /// <summary>Tokens read before any failure; they are valid even when Complete is false.</summary>
        public IReadOnlyList<LegacyFormulaToken> Tokens { get; }

        public bool Complete { get; }

        /// <summary>Opcode of the token that could not be read, or -1.</summary>
        public int FailedOpcode { get; }
    }

    internal sealed class LegacyFormulaTokenResult : LegacyFormulaParseResult
    {
        public LegacyFormulaTokenResult(IReadOnlyList<LegacyFormulaToken> tokens, bool complete, int failedOpcode)
            : base(tokens, complete, failedOpcode)
        {
        }
    }

    internal sealed class LegacyFormulaToken
    {
        public LegacyFormulaToken(int opcode, int offset, int nameIndex, int externalIndex)
        {
            Opcode = opcode;
            Offset = offset;
            NameIndex = nameIndex;
            ExternalIndex = externalIndex;
        }

        public int Opcode { get; }

        /// <summary>Position of the opcode byte in the formula bytes.</summary>
        public int Offset { get; }

        /// <summary>One-based NAME index of a PtgName (u32 at Offset + 1), or -1.</summary>
        public int NameIndex { get; }

        /// <summary>EXTERNSHEET index (ixti, u16 at Offset + 1) of a 3-D or NameX token, or -1.</summary>
        public int ExternalIndex { get; }

        public bool IsDefinedNameReference { get { return NameIndex >= 0; } }

        public bool IsExternalReference { get { return ExternalIndex >= 0; } }
    }

    internal static class LegacyFormulaTokenReader
    {
        public static LegacyFormulaTokenResult Parse(byte[] formula)
        {
            var tokens = new List<LegacyFormulaToken>();
            formula = formula ?? new byte[0];
            int offset = 0;
            while (offset < formula.Length)
            {
                int opcode = formula[offset];
                int size = TokenSize(formula, offset);
                if (size <= 0 || offset + size > formula.Length)
                {
                    return new LegacyFormulaTokenResult(tokens.AsReadOnly(), false, opcode);
                }
                int nameIndex = -1;
                int externalIndex = -1;
                // Classified tokens come in reference (0x2_/0x3_), value (0x4_/0x5_) and array
                // (0x6_/0x7_) forms of the same base token.
                int baseToken = opcode >= 0x20 ? (opcode & 0x1F) | 0x20 : opcode;
                if (baseToken == 0x23) nameIndex = (int)LegacyBiffRecordReader.ReadUInt32(formula, offset + 1);
                if (baseToken >= 0x39 && baseToken <= 0x3D) externalIndex = LegacyBiffRecordReader.ReadUInt16(formula, offset + 1);
                tokens.Add(new LegacyFormulaToken(opcode, offset, nameIndex, externalIndex));
                offset += size;
            }
            return new LegacyFormulaTokenResult(tokens.AsReadOnly(), true, -1);
        }

        /// <summary>Whole size of the token at offset including its opcode byte; 0 when unknown or cut off.</summary>
        private static int TokenSize(byte[] formula, int offset)
        {
            int opcode = formula[offset];
            if (opcode >= 0x20 && opcode <= 0x7F)
            {
                switch ((opcode & 0x1F) | 0x20)
                {
                    case 0x20: return 8;   // PtgArray (constants follow the token array)
                    case 0x21: return 3;   // PtgFunc
                    case 0x22: return 4;   // PtgFuncVar
                    case 0x23: return 5;   // PtgName
                    case 0x24: return 5;   // PtgRef
                    case 0x25: return 9;   // PtgArea
                    case 0x26:             // PtgMemArea
                    case 0x27:             // PtgMemErr
                    case 0x28: return 7;   // PtgMemNoMem
                    case 0x29: return 3;   // PtgMemFunc
                    case 0x2A: return 5;   // PtgRefErr
                    case 0x2B: return 9;   // PtgAreaErr
                    case 0x2C: return 5;   // PtgRefN
                    case 0x2D: return 9;   // PtgAreaN
                    case 0x39: return 7;   // PtgNameX
                    case 0x3A: return 7;   // PtgRef3d
                    case 0x3B: return 11;  // PtgArea3d
                    case 0x3C: return 7;   // PtgRefErr3d
                    case 0x3D: return 11;  // PtgAreaErr3d
                    default: return 0;
                }
            }
            switch (opcode)
            {
                case 0x01:                 // PtgExp
                case 0x02: return 5;       // PtgTbl
                case 0x1C:                 // PtgErr
                case 0x1D: return 2;       // PtgBool
                case 0x1E: return 3;       // PtgInt
                case 0x1F: return 9;       // PtgNum
                case 0x17:                 // PtgStr: cch, flags, then 1 or 2 bytes a character
                    if (offset + 3 > formula.Length) return 0;
                    return 3 + formula[offset + 1] * ((formula[offset + 2] & 0x01) != 0 ? 2 : 1);
                case 0x19:                 // PtgAttr: a choose carries wAttr + 1 jump offsets
                    if (offset + 4 > formula.Length) return 0;
                    return (formula[offset + 1] & 0x04) != 0 ? 4 + 2 * (LegacyBiffRecordReader.ReadUInt16(formula, offset + 2) + 1) : 4;
                default:
                    // 0x03-0x16 are operators and PtgParen/PtgMissArg with no data.
                    return opcode >= 0x03 && opcode <= 0x16 ? 1 : 0;
            }
        }
    }
}
