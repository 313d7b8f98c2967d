/*
 * Walks every formula in a parsed legacy workbook, first the cell formulas sheet by sheet and then
 * each defined name's definition formula, and tokenizes each one with
 * LegacyFormulaTokenReader.Parse. From the tokens it reports which defined-name indexes and
 * external indexes are referenced, or whether any token has one of three opcodes. The three public
 * methods share no state, and each one parses the formulas again, so calling all three parses
 * every formula up to three times. Cells whose formula bytes are null or empty are skipped, but
 * definition formulas go to the parser without that check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveVia.Application.ExcelTools
{
    internal static class LegacyWorkbookConsumerAnalysis
    {
        /// <summary>
        /// Returns zero-based positions in model.DefinedNames. Token name indexes go through
        /// AddNameReference, so an index that fits neither as one-based nor as zero-based is
        /// dropped, and the set removes duplicates when several formulas use the same name.
        /// </summary>
        public static ISet<int> CollectReferencedNameIndexes(LegacyWorkbookModel model)
        {
            HashSet<int> referenced = new HashSet<int>();

            foreach (LegacySheetData sheet in model.SheetData)
            {
                foreach (LegacyCell cell in sheet.Cells)
                {
                    if (cell.FormulaBytes == null || cell.FormulaBytes.Length == 0)
                    {
                        continue;
                    }

                    LegacyFormulaParseResult formula = LegacyFormulaTokenReader.Parse(cell.FormulaBytes);
                    foreach (LegacyFormulaToken token in formula.Tokens)
                    {
                        if (token.IsDefinedNameReference)
                        {
                            AddNameReference(referenced, token.NameIndex, model.DefinedNames.Count);
                        }
                    }
                }
            }

            // Definition formulas are scanned too, so a name used only inside another name's
            // definition still counts as referenced.
            foreach (LegacyDefinedName definedName in model.DefinedNames)
            {
                LegacyFormulaParseResult formula = LegacyFormulaTokenReader.Parse(definedName.DefinitionFormula);
                foreach (LegacyFormulaToken token in formula.Tokens)
                {
                    if (token.IsDefinedNameReference)
                    {
                        AddNameReference(referenced, token.NameIndex, model.DefinedNames.Count);
                    }
                }
            }

            return referenced;
        }

        /// <summary>
        /// External indexes are kept as the tokens give them, unlike name indexes: only negative
        /// values are dropped, and nothing is checked against a count.
        /// </summary>
        public static ISet<int> CollectReferencedExternIndexes(LegacyWorkbookModel model)
        {
            HashSet<int> referenced = new HashSet<int>();

            foreach (LegacySheetData sheet in model.SheetData)
            {
                foreach (LegacyCell cell in sheet.Cells)
                {
                    if (cell.FormulaBytes == null || cell.FormulaBytes.Length == 0)
                    {
                        continue;
                    }

                    LegacyFormulaParseResult formula = LegacyFormulaTokenReader.Parse(cell.FormulaBytes);
                    foreach (LegacyFormulaToken token in formula.Tokens)
                    {
                        if (token.IsExternalReference && token.ExternalIndex >= 0)
                        {
                            referenced.Add(token.ExternalIndex);
                        }
                    }
                }
            }

            foreach (LegacyDefinedName definedName in model.DefinedNames)
            {
                LegacyFormulaParseResult formula = LegacyFormulaTokenReader.Parse(definedName.DefinitionFormula);
                foreach (LegacyFormulaToken token in formula.Tokens)
                {
                    if (token.IsExternalReference && token.ExternalIndex >= 0)
                    {
                        referenced.Add(token.ExternalIndex);
                    }
                }
            }

            return referenced;
        }

        /// <summary>
        /// Prefers reading ilbl as one-based and falls back to zero-based. With nameCount 3: ilbl 3
        /// gives 2; ilbl 0 fails the first test (it becomes -1) and gives 0; ilbl 1 gives 0, not 1,
        /// because the one-based reading wins; ilbl 4 fits neither reading and adds nothing.
        /// </summary>
        private static void AddNameReference(ISet<int> referenced, int ilbl, int nameCount)
        {
            if (ilbl < 0)
            {
                return;
            }

            if (ilbl - 1 >= 0 && ilbl - 1 < nameCount)
            {
                referenced.Add(ilbl - 1);
                return;
            }

            if (ilbl >= 0 && ilbl < nameCount)
            {
                referenced.Add(ilbl);
            }
        }

        /// <summary>
        /// Returns true at the first formula holding a token with opcode 0x39, 0x59 or 0x79,
        /// checking cells before definition formulas. It returns false only after every formula has
        /// been parsed without a match.
        /// </summary>
        public static bool HasNameXReferences(LegacyWorkbookModel model)
        {
            foreach (LegacySheetData sheet in model.SheetData)
            {
                foreach (LegacyCell cell in sheet.Cells)
                {
                    if (cell.FormulaBytes == null || cell.FormulaBytes.Length == 0)
                    {
                        continue;
                    }

                    LegacyFormulaParseResult formula = LegacyFormulaTokenReader.Parse(cell.FormulaBytes);
                    bool hasExternFunctionToken = formula.Tokens.Any(token =>
                        token.Opcode == 0x39 || token.Opcode == 0x59 || token.Opcode == 0x79);
                    if (hasExternFunctionToken)
                    {
                        return true;
                    }
                }
            }

            foreach (LegacyDefinedName definedName in model.DefinedNames)
            {
                LegacyFormulaParseResult formula = LegacyFormulaTokenReader.Parse(definedName.DefinitionFormula);
                bool hasExternFunctionToken = formula.Tokens.Any(token =>
                    token.Opcode == 0x39 || token.Opcode == 0x59 || token.Opcode == 0x79);
                if (hasExternFunctionToken)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
