/*
 * Compares two XML documents element by element and returns a flat list of XmlChange records
 * without modifying either one. Diff starts at the two roots, and DiffElement recurses from there.
 * Each matched pair gets an attribute comparison and a direct-text comparison. Its children are
 * then paired by MatchChildren and MatchKeyed: paired children recurse, and unpaired ones become
 * ElementRemoved or ElementAdded. The caller's map from element local name to identity attribute
 * name drives KeyOf, and that key steers pairing and is stamped on every record along with the
 * parent's key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace TalveVia.Application.ExcelTools {

    /// <summary>修复前后差异的一条记录，用于预览与回归报告。</summary>
    internal sealed class XmlChange {
        /// <summary>变更类别。</summary>
        public XmlChangeKind Kind { get; set; }
        /// <summary>元素路径，由本地名按父子层级拼接。</summary>
        public string Path { get; set; }
        /// <summary>该元素按身份属性得到的身份，无则为空串。</summary>
        public string Key { get; set; }
        /// <summary>父元素的身份，区分不同父之下的同名同身份元素。</summary>
        public string ParentKey { get; set; }
        /// <summary>仅 ElementAdded / ElementRemoved：该元素的序位，未知为负数。</summary>
        public int Ordinal { get; set; } = -1;
        /// <summary>仅属性类变更有意义。</summary>
        public string AttributeName { get; set; }
        /// <summary>修复前的值；新增时为空。</summary>
        public string OldValue { get; set; }
        /// <summary>修复后的值；删除时为空。</summary>
        public string NewValue { get; set; }

        public override string ToString() {
            // The target is the path plus the key in brackets when there is one, e.g.
            // "worksheet/sheetData/row[3]"; an element with an empty key shows the bare path.
            string target = Path + (string.IsNullOrEmpty(Key) ? string.Empty : "[" + Key + "]");
            switch (Kind) {
                case XmlChangeKind.ElementRemoved:
                    return "删除元素 " + target;
                case XmlChangeKind.ElementAdded:
                    return "新增元素 " + target;
                case XmlChangeKind.AttributeAdded:
                    return "新增属性 " + target + "@" + AttributeName + "=" + NewValue;
                case XmlChangeKind.AttributeRemoved:
                    return "删除属性 " + target + "@" + AttributeName + "(原=" + OldValue + ")";
                case XmlChangeKind.AttributeChanged:
                    return "修改属性 " + target + "@" + AttributeName + " " + OldValue + "→" + NewValue;
                case XmlChangeKind.TextChanged:
                    // Only text values are shortened here; attribute values always print in full.
                    return "修改文本 " + target + " " + Truncate(OldValue) + "→" + Truncate(NewValue);
                default:
                    return target;
            }
        }

        private static string Truncate(string value) {
            if (string.IsNullOrEmpty(value)) {
                return string.Empty;
            }
            // Keeps the first 40 UTF-16 code units and appends an ellipsis, so a 41-character
            // value prints as 40 characters plus '…' while a 40-character value prints unchanged.
            return value.Length > 40 ? value.Substring(0, 40) + "…" : value;
        }
    }

    /// <summary>
    /// 对比修复前后两份 XML，罗列受影响元素。
    /// 只读、不写盘。
    /// 元素按「父 + 本地名 + 身份属性」匹配，身份属性表由调用方传入。
    /// </summary>
    internal static class PackageXmlChangeScanner {
        public static IReadOnlyList<XmlChange> Diff(
            XDocument before,
            XDocument after,
            IDictionary<string, string> keyAttributes) {
            var changes = new List<XmlChange>();
            // A null document or a missing root on either side yields an empty list rather than an
            // exception.
            if (before == null || after == null || before.Root == null || after.Root == null) {
                return changes.AsReadOnly();
            }
            // The roots are compared as a pair whatever their names; the path and the key are
            // taken from the before root.
            DiffElement(before.Root, after.Root, string.Empty, string.Empty, keyAttributes, changes);
            return changes.AsReadOnly();
        }

        private static void DiffElement(
            XElement before,
            XElement after,
            string path,
            string parentKey,
            IDictionary<string, string> keyAttributes,
            ICollection<XmlChange> changes) {
            // Paths join local names with '/', dropping prefixes and namespaces; a row under
            // sheetData under the root worksheet gets "worksheet/sheetData/row".
            string currentPath = path.Length == 0
                ? before.Name.LocalName
                : path + "/" + before.Name.LocalName;
            // The before element's key labels this element's own attribute and text changes and
            // becomes the ParentKey of every child record.
            string key = KeyOf(before, keyAttributes);

            // This element's attribute changes are appended before its text change, and both come
            // before anything reported for its children.
            DiffAttributes(before, after, currentPath, key, parentKey, changes);
            DiffText(before, after, currentPath, key, parentKey, changes);

            // Only direct child elements are paired here; deeper levels are handled when the
            // recursion reaches each matched pair.
            var beforeChildren = before.Elements().ToList();
            var afterChildren = after.Elements().ToList();
            foreach (var pair in MatchChildren(beforeChildren, afterChildren, keyAttributes)) {
                if (pair.Item1 != null && pair.Item2 != null) {
                    DiffElement(pair.Item1, pair.Item2, currentPath, key, keyAttributes, changes);
                    continue;
                }
                // An unpaired element is reported as one record for its whole subtree, and nothing
                // beneath it is compared. Item3 carries the ordinal chosen by the matcher.
                if (pair.Item1 != null) {
                    changes.Add(new XmlChange {
                        Kind = XmlChangeKind.ElementRemoved,
                        Path = currentPath + "/" + pair.Item1.Name.LocalName,
                        Key = KeyOf(pair.Item1, keyAttributes),
                        ParentKey = key,
                        Ordinal = pair.Item3
                    });
                } else if (pair.Item2 != null) {
                    changes.Add(new XmlChange {
                        Kind = XmlChangeKind.ElementAdded,
                        Path = currentPath + "/" + pair.Item2.Name.LocalName,
                        Key = KeyOf(pair.Item2, keyAttributes),
                        ParentKey = key,
                        Ordinal = pair.Item3
                    });
                }
            }
        }

        /// <summary>
        /// 取元素的身份值。优先于位置下标，是为了在重排时仍能对上同一逻辑元素。
        /// 身份属性名可用 '#' 连接多个属性，此时各属性值以分隔符拼接。
        /// </summary>
        private static string KeyOf(XElement element, IDictionary<string, string> keyAttributes) {
            string keyName;
            // Elements whose local name has no entry in the map get an empty key. Attributes are
            // found by local name, so their namespace is ignored.
            if (keyAttributes == null || !keyAttributes.TryGetValue(element.Name.LocalName, out keyName)) {
                return string.Empty;
            }
            // Single-name case: the value of the first attribute with that local name, or empty if
            // it is absent.
            if (keyName.IndexOf('#') < 0) {
                var unique = element.Attributes().FirstOrDefault(candidate => candidate.Name.LocalName == keyName);
                return unique == null ? string.Empty : unique.Value;
            }
            var sb = new System.Text.StringBuilder();
            string[] parts = keyName.Split('#');
            // The separator is written only after something non-empty has been appended, so
            // leading absent attributes leave no trace. For "r#s": with r="A1" and no s the key is
            // "A1" followed by U+001F; with no r and s="B" it is just "B".
            for (int i = 0; i < parts.Length; i++) {
                string part = parts[i];
                var hit = element.Attributes().FirstOrDefault(candidate => candidate.Name.LocalName == part);
                if (sb.Length > 0) {
                    sb.Append('\u001F');
                }
                sb.Append(hit == null ? string.Empty : hit.Value);
            }
            return sb.ToString();
        }

        private static void DiffAttributes(
            XElement before,
            XElement after,
            string path,
            string key,
            string parentKey,
            ICollection<XmlChange> changes) {
            // Namespace declarations (attributes in the xmlns namespace) are left out, so adding
            // or dropping a prefix declaration is not reported. The remaining attributes are keyed
            // by local name only.
            var beforeAttributes = before.Attributes()
                .Where(attribute => attribute.Name.NamespaceName != "http://www.w3.org/2000/xmlns/")
                .ToDictionary(attribute => attribute.Name.LocalName, StringComparer.Ordinal);
            var afterAttributes = after.Attributes()
                .Where(attribute => attribute.Name.NamespaceName != "http://www.w3.org/2000/xmlns/")
                .ToDictionary(attribute => attribute.Name.LocalName, StringComparer.Ordinal);

            // The first pass, over the after side, finds additions and value changes. The second
            // pass, over the before side, finds removals, so each attribute name yields at most
            // one record.
            foreach (var pair in afterAttributes) {
                XAttribute beforeAttribute;
                if (!beforeAttributes.TryGetValue(pair.Key, out beforeAttribute)) {
                    changes.Add(new XmlChange {
                        Kind = XmlChangeKind.AttributeAdded,
                        Path = path,
                        Key = key,
                        ParentKey = parentKey,
                        AttributeName = pair.Key,
                        NewValue = pair.Value.Value
                    });
                } else if (!string.Equals(beforeAttribute.Value, pair.Value.Value, StringComparison.Ordinal)) {
                    changes.Add(new XmlChange {
                        Kind = XmlChangeKind.AttributeChanged,
                        Path = path,
                        Key = key,
                        ParentKey = parentKey,
                        AttributeName = pair.Key,
                        OldValue = beforeAttribute.Value,
                        NewValue = pair.Value.Value
                    });
                }
            }

            foreach (var pair in beforeAttributes) {
                if (!afterAttributes.ContainsKey(pair.Key)) {
                    changes.Add(new XmlChange {
                        Kind = XmlChangeKind.AttributeRemoved,
                        Path = path,
                        Key = key,
                        ParentKey = parentKey,
                        AttributeName = pair.Key,
                        OldValue = pair.Value.Value
                    });
                }
            }
        }

        private static void DiffText(
            XElement before,
            XElement after,
            string path,
            string key,
            string parentKey,
            ICollection<XmlChange> changes) {
            // Both sides are reduced to their direct non-blank text before comparing, so
            // reindentation alone produces no record.
            string beforeText = NormalizeText(before);
            string afterText = NormalizeText(after);
            if (string.Equals(beforeText, afterText, StringComparison.Ordinal)) {
                return;
            }
            changes.Add(new XmlChange {
                Kind = XmlChangeKind.TextChanged,
                Path = path,
                Key = key,
                ParentKey = parentKey,
                OldValue = beforeText,
                NewValue = afterText
            });
        }

        /// <summary>
        /// Joins the element's own text nodes in document order and skips nodes that are whitespace
        /// only. Blank-free nodes keep their surrounding spaces, and text inside child elements is
        /// not included. For example, &lt;t&gt; a &lt;/t&gt; gives " a " and &lt;t&gt;\n&lt;/t&gt;
        /// gives an empty string.
        /// </summary>
        private static string NormalizeText(XElement element) {
            var sb = new System.Text.StringBuilder();
            foreach (var node in element.Nodes()) {
                var text = node as XText;
                if (text != null && !string.IsNullOrWhiteSpace(text.Value)) {
                    sb.Append(text.Value);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 按本地名分组匹配直接子元素。
        /// 两侧都有的同名组交给 MatchKeyed；只在一侧出现的同名组整体计为删除或新增，
        /// 序位取其在同名组内的次序。
        /// </summary>
        private static IReadOnlyList<Tuple<XElement, XElement, int>> MatchChildren(
            IReadOnlyList<XElement> beforeChildren,
            IReadOnlyList<XElement> afterChildren,
            IDictionary<string, string> keyAttributes) {

            var result = new List<Tuple<XElement, XElement, int>>();
            var usedAfter = new HashSet<int>();

            // Each item keeps its index among all direct children. GroupBy preserves document
            // order inside each group, so positions within a name group follow the document.
            var beforeByName = beforeChildren
                .Select((element, index) => new Item { Element = element, Index = index })
                .GroupBy(item => item.Element.Name.LocalName, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
            var afterByName = afterChildren
                .Select((element, index) => new Item { Element = element, Index = index })
                .GroupBy(item => item.Element.Name.LocalName, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);

            foreach (var name in beforeByName.Keys) {
                List<Item> afterGroup;
                afterByName.TryGetValue(name, out afterGroup);
                // Groups are never empty, because GroupBy creates a group only for a name that
                // occurs; MatchKeyed relies on this when it reads the first item.
                var beforeGroup = beforeByName[name].ToList();
                // When the name is missing from the after side, every before element with that
                // name is reported removed, with its position inside the name group as the
                // ordinal.
                if (afterGroup == null) {
                    foreach (var item in beforeGroup) {
                        result.Add(Tuple.Create(item.Element, (XElement)null, OrdinalOf(item, beforeGroup)));
                    }
                    continue;
                }

                MatchKeyed(beforeGroup, afterGroup, keyAttributes, usedAfter, result);
            }

            // This pass reports names that exist only on the after side; names present on both
            // sides were already handled through MatchKeyed.
            foreach (var name in afterByName.Keys) {
                if (!beforeByName.ContainsKey(name)) {
                    foreach (var item in afterByName[name]) {
                        result.Add(Tuple.Create((XElement)null, item.Element, OrdinalOf(item, afterByName[name])));
                    }
                }
            }

            return result.AsReadOnly();
        }

        /// <summary>
        /// A linear search for the item's child index within its group returns its position, 0 to
        /// n-1. Each caller passes an item taken from the same list, so the fallback of 0 is not
        /// reached from these calls.
        /// </summary>
        private static int OrdinalOf(Item item, List<Item> sameNameItems) {
            for (int i = 0; i < sameNameItems.Count; i++) {
                if (sameNameItems[i].Index == item.Index) {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// 子元素匹配。有身份属性时优先按身份匹配，防止重排被误报为整体重建；
        /// 身份对不上的剩余元素按次序成对，多出的计为删除或新增。
        /// 没有身份属性时按位置成对，多出的计为删除或新增。
        /// </summary>
        private static void MatchKeyed(
            List<Item> beforeItems,
            List<Item> afterItems,
            IDictionary<string, string> keyAttributes,
            ISet<int> usedAfter,
            ICollection<Tuple<XElement, XElement, int>> result) {

            string keyName;
            // The identity entry is looked up by the group's shared local name via the first item.
            // Elements in such a group that lack the attribute get an empty identity and pair
            // among themselves in order.
            if (keyAttributes != null && keyAttributes.TryGetValue(beforeItems[0].Element.Name.LocalName, out keyName)) {
                // After-side elements are bucketed by identity in document order, so duplicate
                // identities are claimed first-come by before elements in their own order.
                var afterByKey = new Dictionary<string, List<Item>>(StringComparer.Ordinal);
                foreach (var afterItem in afterItems) {
                    string identity = KeyOf(afterItem.Element, keyAttributes);
                    List<Item> bucket;
                    if (!afterByKey.TryGetValue(identity, out bucket)) {
                        bucket = new List<Item>();
                        afterByKey[identity] = bucket;
                    }
                    bucket.Add(afterItem);
                }

                var matchedAfter = new HashSet<int>();
                var unmatchedBefore = new List<Item>();
                foreach (var beforeItem in beforeItems) {
                    string identity = KeyOf(beforeItem.Element, keyAttributes);
                    List<Item> bucket;
                    Item paired = null;
                    // Takes the first after element with the same identity not yet claimed;
                    // matchedAfter stores child indexes, which are unique within one parent.
                    if (afterByKey.TryGetValue(identity, out bucket)) {
                        for (int i = 0; i < bucket.Count; i++) {
                            if (!matchedAfter.Contains(bucket[i].Index)) {
                                paired = bucket[i];
                                break;
                            }
                        }
                    }
                    if (paired != null) {
                        matchedAfter.Add(paired.Index);
                        // In this branch the ordinal is the before element's index among all
                        // direct children, not its position within the name group.
                        result.Add(Tuple.Create(beforeItem.Element, paired.Element, beforeItem.Index));
                    } else {
                        unmatchedBefore.Add(beforeItem);
                    }
                }

                // Leftovers on both sides are paired in order, so a changed identity shows as an
                // attribute change rather than a removal plus an addition. For example, before
                // rows r=1,2,3 and after rows r=2,3,4 pair 2 with 2, 3 with 3, then 1 with 4,
                // giving one AttributeChanged r 1→4 keyed "1".
                var unmatchedAfter = afterItems.Where(item => !matchedAfter.Contains(item.Index)).ToList();
                int leftoverPairCount = Math.Min(unmatchedBefore.Count, unmatchedAfter.Count);
                for (int i = 0; i < leftoverPairCount; i++) {
                    result.Add(Tuple.Create(unmatchedBefore[i].Element, unmatchedAfter[i].Element, unmatchedBefore[i].Index));
                }
                // Surplus unmatched elements become one-sided pairs; removals carry the before
                // child index and additions the after child index.
                for (int i = leftoverPairCount; i < unmatchedBefore.Count; i++) {
                    result.Add(Tuple.Create(unmatchedBefore[i].Element, (XElement)null, unmatchedBefore[i].Index));
                }
                for (int i = leftoverPairCount; i < unmatchedAfter.Count; i++) {
                    result.Add(Tuple.Create((XElement)null, unmatchedAfter[i].Element, unmatchedAfter[i].Index));
                }
                return;
            }

            // Without an identity entry, elements pair by position within the group, and the
            // ordinal is that position. With 3 before and 5 after, positions 0-2 are compared and
            // positions 3 and 4 are reported as added.
            int limit = Math.Min(beforeItems.Count, afterItems.Count);
            for (int i = 0; i < limit; i++) {
                result.Add(Tuple.Create(beforeItems[i].Element, afterItems[i].Element, i));
            }
            for (int i = limit; i < beforeItems.Count; i++) {
                result.Add(Tuple.Create(beforeItems[i].Element, (XElement)null, i));
            }
            for (int i = limit; i < afterItems.Count; i++) {
                result.Add(Tuple.Create((XElement)null, afterItems[i].Element, i));
            }
        }

        /// <summary>
        /// An element together with its index among all direct children of its parent; grouping,
        /// matching and ordinal lookup all use it.
        /// </summary>
        private sealed class Item {
            public XElement Element;
            public int Index;
        }
    }
}
