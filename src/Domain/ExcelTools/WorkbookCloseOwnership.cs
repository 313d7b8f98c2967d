/*
 * Decides whether a workbook returned by an open call was newly created, by comparing its numeric
 * identity with the identities seen before the open. Zero means an unknown identity and is never
 * recorded. CaptureSnapshot reads identities through the given delegates, so it must run before
 * the open and WasNewlyCreated after it. A null sequence or a reader that throws marks the
 * snapshot incomplete, and an incomplete snapshot never reports a workbook as new.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveVia.Domain.ExcelTools
{
    public static class WorkbookCloseOwnership
    {
        public const long UnknownIdentity = 0L;

        /// <summary>
        /// Adds the identity to a set owned by the caller unless it is unknown. The return value
        /// says whether it was recorded.
        /// </summary>
        public static bool RecordIdentity(ISet<long> identities, long identity)
        {
            if (identity == UnknownIdentity)
            {
                return false;
            }

            identities.Add(identity);
            return true;
        }

        public static WorkbookIdentitySnapshot CaptureSnapshot(IEnumerable<Func<long>> identityReaders)
        {
            var snapshot = new WorkbookIdentitySnapshot();
            if (identityReaders == null)
            {
                snapshot.RecordIdentity(UnknownIdentity);
                return snapshot;
            }

            // A throwing reader ends the loop. Identities read before it stay recorded, but the
            // snapshot becomes incomplete.
            try
            {
                foreach (var read in identityReaders)
                {
                    snapshot.RecordIdentity(read());
                }
            }
            catch
            {
                snapshot.RecordIdentity(UnknownIdentity);
            }

            return snapshot;
        }

        /// <summary>
        /// Unlike the snapshot method, an empty set here makes any known identity count as new.
        /// </summary>
        public static bool WasNewlyCreated(ISet<long> identitiesBeforeOpen, long returnedIdentity)
        {
            if (returnedIdentity == UnknownIdentity || identitiesBeforeOpen == null)
            {
                return false;
            }

            return !identitiesBeforeOpen.Contains(returnedIdentity);
        }

        public sealed class WorkbookIdentitySnapshot
        {
            private readonly HashSet<long> _identities = new HashSet<long>();
            /// <summary>
            /// Starts true and is only ever cleared, by recording an unknown identity.
            /// </summary>
            private bool _complete = true;

            /// <summary>
            /// Builds a new list on every access, in the hash set's enumeration order.
            /// </summary>
            public IReadOnlyList<long> Identities => _identities.ToList().AsReadOnly();
            public bool Complete => _complete;

            public bool RecordIdentity(long identity)
            {
                if (identity == UnknownIdentity)
                {
                    _complete = false;
                    return false;
                }

                _identities.Add(identity);
                return true;
            }

            /// <summary>
            /// Example: a complete snapshot of {101, 102} gives true for 103 and false for 102.
            /// After any failed read, or with no identities recorded, it gives false.
            /// </summary>
            public bool WasNewlyCreated(long returnedIdentity)
            {
                // 任何读取失败都不能参与“本次新建”判定。
                if (!_complete || returnedIdentity == UnknownIdentity || _identities.Count == 0)
                {
                    return false;
                }

                return !_identities.Contains(returnedIdentity);
            }
        }
    }
}
