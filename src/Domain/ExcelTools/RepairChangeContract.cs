/*
 * Describes one repair action as a contract. It records the action code and rule version, the
 * input's SHA-256, the read and write sets, an expected-transform map, and lists of preserved
 * invariants, required coverage and postconditions. The constructor turns nulls into empty values
 * and removes duplicates from most lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveVia.Domain.ExcelTools
{
    public sealed class RepairChangeContract
    {
        public RepairChangeContract(
            string actionCode,
            string ruleVersion,
            string inputSha256,
            IEnumerable<string> readSet,
            IEnumerable<string> writeSet,
            IEnumerable<KeyValuePair<string, string>> expectedTransform,
            IEnumerable<string> preservedInvariants,
            IEnumerable<string> requiredCoverage,
            IEnumerable<string> postconditions)
        {
            ActionCode = actionCode ?? string.Empty;
            RuleVersion = ruleVersion ?? string.Empty;
            InputSha256 = inputSha256 ?? string.Empty;
            // Duplicates are dropped ignoring case, keeping the first spelling and its position.
            ReadSet = (readSet ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();
            WriteSet = (writeSet ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();
            // Keys are compared ordinally and the last pair wins: ("A1","x") followed by
            // ("A1","y") keeps "y", while "a1" and "A1" stay separate keys.
            ExpectedTransform = (expectedTransform ?? Enumerable.Empty<KeyValuePair<string, string>>())
                .GroupBy(pair => pair.Key, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.Ordinal);
            // The only list that is not deduplicated, so repeated entries survive.
            PreservedInvariants = (preservedInvariants ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
            RequiredCoverage = (requiredCoverage ?? Enumerable.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
                .AsReadOnly();
            Postconditions = (postconditions ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();
        }

        public string ActionCode { get; }
        public string RuleVersion { get; }
        public string InputSha256 { get; }
        public IReadOnlyList<string> ReadSet { get; }
        public IReadOnlyList<string> WriteSet { get; }
        public IReadOnlyDictionary<string, string> ExpectedTransform { get; }
        public IReadOnlyList<string> PreservedInvariants { get; }
        public IReadOnlyList<string> RequiredCoverage { get; }
        public IReadOnlyList<string> Postconditions { get; }
    }
}
