/*
 * Rewrites a tree of MetaTextLine nodes in place, through static helpers that share static
 * collections: the variable rename map FVariables with its counter FCounter, the global variable
 * set and its usage counts, the pending ?event injections, the handler tables and the error flag
 * FCode. Some passes hand data to later ones. OptimizeEventUsage queues ?event.X references and
 * RemoveEventVariable turns them into Store entries. ExpandSetTo rewrites "->" values as SetTo
 * children, and ExpandStoreSections moves the starred ones into a Store section. UpdateStepNumbers
 * gives steps the numeric keys that CollapseSend looks up. Other passes split handlers by
 * activator, flatten concat and Format expressions, inline Call templates read from files, and
 * check that state machines reference exactly the defined handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Zalnovel;
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Platform;
using Zalnovel.Refactoring;

namespace Zalnovel.Tools.HCL
{
    public partial class Program
    {
        /// <summary>
        /// Creates a new handler beside the others and copies into its Verify only those sections
        /// of the source Verify that IsIncluded does not reject against the remove set; sections
        /// are deep-cloned, so the source handler is left untouched.
        /// </summary>
        private static MetaTextLine ShrinkHandler(MetaTextLine handlers, MetaTextLine handler, HashSet<string> remove, string activator)
        {
            // The new handler's value is "1" when the source's value is "1", and "2" for any other
            // value.
            MetaTextLine h = (handler.KeyValue != "1") ? handlers.AddChildren(QueryNewHandlerName(), "2") : handlers.AddChildren(QueryNewHandlerName(), "1");
            MetaTextLine verifyH = h.AddNode("Verify");

            MetaTextLine verify = handler.QueryNode("Verify");

            if (verify != null)
            {
                foreach (var sectionN in verify.Nodes)
                {
                    var sectionActivators = sectionN.FindActivatorsInSection();
                    // A section is dropped only when all of its activators are in the remove set;
                    // a section that names no activator is always kept.
                    if (!IsIncluded(sectionActivators, remove))
                    {
                        var clone = sectionN.Clone();
                        verifyH.AddChildren(clone);
                    }
                }
            }
            // Records which new handler key now serves this activator, so later passes can
            // retarget transitions.
            FNewHandlers.Add(activator, h.Key);

            return h;
        }

        /// <summary>
        /// True only when the sequence is non-empty and every activator in it is in the remove set.
        /// With remove {A}: {A} gives true, {A, B} gives false at B, and an empty sequence gives
        /// false.
        /// </summary>
        private static bool IsIncluded(IEnumerable<string> sectionActivators, HashSet<string> remove)
        {
            bool included = false;

            foreach (var a in sectionActivators)
            {
                if (!remove.Contains(a))
                    return false;
                included = true;
            }
            return included;
        }

        /// <summary>
        /// Builds a handler for one activator. It copies each non-Default Verify section that
        /// mentions the activator and strips every other non-keyword child from the copy, so the
        /// copy keeps only its keyword entries and this activator's node. If no section matched,
        /// the Default section is cloned in instead.
        /// </summary>
        private static MetaTextLine ShrinkHandlerWithDefault(MetaTextLine handlers, MetaTextLine handler, string activator)
        {
            // Same value rule as ShrinkHandler: "1" is kept, anything else becomes "2".
            MetaTextLine h = (handler.KeyValue != "1") ? handlers.AddChildren(QueryNewHandlerName(), "2") : handlers.AddChildren(QueryNewHandlerName(), "1");
            MetaTextLine verifyH = h.AddNode("Verify");

            MetaTextLine verify = handler.QueryNode("Verify");

            if (verify != null)
            {
                foreach (var sectionN in verify.Nodes)
                {
                    if (sectionN.Key != "Default")
                        if (sectionN.FindActivatorsInSection().Contains(activator))
                        {
                            var clone = sectionN.Clone();
                            var removeList = new List<MetaTextLine>();
                            // The removals are gathered first and applied afterwards, so the
                            // clone's node list is not changed while it is being enumerated.
                            foreach (var cloneNode in clone.Nodes)
                            {
                                if (!H.IsKeyword(cloneNode.Key) && cloneNode.Key != activator)
                                    removeList.Add(cloneNode);
                            }
                            clone.RemoveNodes(removeList);
                            verifyH.AddChildren(clone);
                        }
                }

                // The fallback applies only when a Verify exists; when the source has none, the
                // new handler keeps an empty Verify.
                if (verifyH.Nodes.Count == 0)
                {
                    verifyH.AddChildren(verify.QueryNode("Default").Clone());
                }
            }

            FNewHandlers.Add(activator, h.Key);

            return h;
        }

        /// <summary>
        /// Tests whether a handler's Verify, which must contain a Default section, tests a single
        /// activator. Sections marked "-" are refused, and so is any section with more than one
        /// activator node or a missing activator list. All non-Default sections must share the same
        /// activator key.
        /// </summary>
        private static bool CanDisjoinDefaultSection(MetaTextLine l)
        {
            var verify = l.QueryNode("Verify");

            if (verify == null)
                return false;

            if (verify.QueryNode("Default") == null)
                return false;

            if (verify.Nodes.Count == 0)
                return false;

            var a = "";
            bool hasDefaults = false;

            foreach (var n in verify.Nodes)
            {
                if (n.KeyValue == "-") return false;

                if (n.Key != "Default")
                {
                    // Default sections are skipped here, so only real sections decide the shared
                    // activator.
                    var activators = H.FindActivatorNodesInSection(n);
                    if (activators == null) return false;
                    if (activators.Count > 1) return false;
                    if (activators.Count == 0) hasDefaults = true;
                    else
                    {
                        // An activator node with no children means the section matches the
                        // activator without extra conditions, which counts as a default branch.
                        if (activators[0].Nodes.Count == 0) hasDefaults = true;

                        // The first activator key seen becomes the reference, and any later
                        // section with a different key rejects the handler.
                        if (string.IsNullOrEmpty(a))
                            a = activators[0].Key;
                        else
                        if (a != activators[0].Key)
                            return false;
                    }
                }
            }

            // Even with one consistent activator, the answer is true only if at least one section
            // has no activator or an activator node with no children.
            return hasDefaults;
        }

        /// <summary>
        /// True when the Verify has no Default section and no "-" section, and its sections name
        /// more than one distinct activator, none of them ending in ".Default". Example: sections
        /// naming {A} and {B} give true; a single section naming {A} gives false.
        /// </summary>
        private static bool CanDisjoinHandler(MetaTextLine l)
        {
            var verify = l.QueryNode("Verify");

            if (verify == null)
                return false;

            if (verify.QueryNode("Default") != null)
                return false;

            HashSet<string> aa = new HashSet<string>();
            foreach (var n in verify.Nodes)
            {
                if (n.KeyValue == "-") return false;
                // Activators are pooled over all sections, so the same activator in two sections
                // counts once.
                aa.UnionWith(n.FindActivatorsInSection());
            }

            if (!(aa.Count > 1)) return false;

            foreach (var a in aa)
            {
                if (a.EndsWith(".Default"))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the activators that have a default branch and can be split into their own
        /// handlers; an empty set means the handler cannot be split. Each non-Default section must
        /// have exactly one non-keyword child, and the Verify needs more than one section.
        /// </summary>
        private static HashSet<string> CanDisjoinHandlerWithDefaultSection(MetaTextLine l)
        {
            var verify = l.QueryNode("Verify");

            if (verify == null)
                return new HashSet<string>();

            // A Verify with a single section has nothing to split.
            if (verify.Nodes.Count == 1)
                return new HashSet<string>();

            HashSet<string> aa = new HashSet<string>();
            HashSet<string> dd = new HashSet<string>();
            int count = 0;
            foreach (var n in verify.Nodes)
            {
                // Any section marked "-" rejects the whole handler.
                if (n.KeyValue == "-") return new HashSet<string>();
                if (n.Key == "Default")
                {
                    // "Default" goes into aa so that the distinct-count test below counts it as a
                    // branch of its own.
                    aa.Add("Default");
                }
                else
                {
                    HashSet<string> defaults = new HashSet<string>();
                    int inlineCount = 0;
                    foreach (var node in n.Nodes)
                    {
                        if (!node.Key.IsKeyword())
                        {
                            // An activator with no children and no ".Default" suffix is a branch
                            // that fires on the activator alone, and only these go into the
                            // result.
                            if (node.Nodes.Count == 0 && !node.Key.EndsWith(".Default")) defaults.Add(node.Key);
                            aa.Add(node.Key);
                            count++;
                            inlineCount++;
                        }
                    }
                    // A section with zero non-keyword children, or more than one, rejects the
                    // handler.
                    if (inlineCount == 1)
                        dd.UnionWith(defaults);
                    if (inlineCount != 1) return new HashSet<string>();
                }
            }

            // Example: sections [A with no children], [B with children] and Default give aa = {A,
            // B, Default} and count = 2, so the result is {A}.
            if (!(aa.Count > 1)) return new HashSet<string>();

            // count counts activator occurrences across sections, so the handler needs at least
            // two activator-bearing sections even when Default alone already makes aa larger than
            // one.
            if (!(count > 1)) return new HashSet<string>();

            return dd;
        }

        /// <summary>
        /// Applies the ?event injections queued by OptimizeEventUsage, so it must run after that
        /// pass. Each ?event.X reference is replaced by a variable stored in the enclosing Receive
        /// block.
        /// </summary>
        private static void RemoveEventVariable(MetaTextLine handlers)
        {
            foreach (var it in FInjections)
            {
                var store = it.ReceiveBlock.QueryNode("Store") ?? it.ReceiveBlock.AddNode("Store");
                // An existing Store entry for the same event variable is reused, so repeated
                // references to ?event.X share one stored variable. Otherwise a new entry is
                // created whose value is "?" plus a name built from "ev" and the variable.
                var existedStore = store.QueryNode(it.EventVariable) ?? store.AddChildren(it.EventVariable, "?" + MakeLocalVariableName("ev" + it.EventVariable));
                string newStoreName = existedStore.KeyValue;
                // Example: with a Store entry Amount mapped to ?evAmount-style name N,
                // "?event.Amount > 5" becomes "N > 5".
                it.Line.Value = Refactor.Replace(it.Line.Value, "?event." + it.EventVariable, newStoreName);
                // Re-links parent pointers across the whole handlers tree after each injection has
                // added Store nodes.
                FixParents(handlers);
            }
        }

        /// <summary>
        /// Walks the tree and queues an injection for every ?event.X occurrence in each node's
        /// value. The tree itself is not changed here; RemoveEventVariable applies the queue later.
        /// </summary>
        private static void OptimizeEventUsage(MetaTextLine l)
        {

            string value = l.KeyValue;
            int index = value.IndexOf("?event.", StringComparison.Ordinal);
            while (index >= 0)
            {
                // 7 is the length of "?event.", so the position starts at the first character of
                // the variable name.
                int position = index + 7;
                // The name ends at the first '.', ' ', '>', ',', ')' or '[' or at the end of the
                // value; "?event.Amount.Value > 5" yields "Amount".
                while (position < value.Length && value[position] != '.' && value[position] != ' ' && value[position] != '>' && value[position] != ',' && value[position] != ')' && value[position] != '[')
                {
                    position++;
                }
                string eventVarName = value.Substring(index + 7, position - index - 7);
                // The Receive block is looked up again for each occurrence, and several
                // occurrences of one name in the same line each queue their own injection.
                MetaTextLine receiveBlock = FallBackToSend(l);
                if (receiveBlock != null)
                {
                    FInjections.Add(new InjectionType(eventVarName, receiveBlock, l));
                    index = value.IndexOf("?event.", position, StringComparison.Ordinal);
                }
                else
                {
                    // Without an enclosing Receive or Send the scan of this line stops, but child
                    // nodes are still visited below.
                    Console.WriteLine("[FATAL] Невозможно найти блок Receive для переменных ?event.* в блоке " + value + ". Модификатор доступа ?event использован неправомерно?");
                    break;
                }
            }

            foreach (var ll in l.Nodes)
            {
                OptimizeEventUsage(ll);
            }
        }

        /// <summary>
        /// Climbs from a node until it is a Send or a direct child of a Receive. For a Send it
        /// returns the Send's parent; otherwise it returns the child of the Receive.
        /// </summary>
        private static MetaTextLine FallBackToSend(MetaTextLine l)
        {
            while ((l.Key != "Send") && ((l.Parent.Key != "Receive")))
            {
                l = l.Parent;
                // The climb returns null only on reaching a node that is its own parent.
                if (l == l.Parent) return null;
            }
            return (l.Key == "Send") ? l.Parent : l;
        }

        /// <summary>
        /// Adds, for every known global variable, its number of occurrences in each node's key and
        /// value across the whole subtree to FGlobalVariablesUsage. The set of globals comes from
        /// RefreshLocalVariableNames.
        /// </summary>
        private static void CountGlobalVariables(MetaTextLine l)
        {
            DetectVariables(l.Key);
            DetectVariables(l.KeyValue);

            foreach (var ll in l.Nodes)
            {
                CountGlobalVariables(ll);
            }
        }

        /// <summary>
        /// Counts non-overlapping occurrences by splitting: "?a+?a" split on "?a" gives three
        /// pieces, so the result is 2.
        /// </summary>
        private static int CountUsage(string s, string v)
        {
            string[] splits = s.Split(new string[] { v }, StringSplitOptions.None);
            return splits.Count() - 1;
        }

        /// <summary>
        /// Every global gets an entry even when its count is zero, so the usage table ends up with
        /// a key for each known global.
        /// </summary>
        private static void DetectVariables(string p)
        {
            foreach (var variable in FGlobalVariables)
            {
                if (FGlobalVariablesUsage.ContainsKey(variable))
                    FGlobalVariablesUsage[variable] += CountUsage(p, variable);
                else
                    FGlobalVariablesUsage[variable] = CountUsage(p, variable);
            }
        }

        /// <summary>
        /// Applies the variable map to each node's key and value across the subtree.
        /// </summary>
        private static void OptimizeGlobalVariables(MetaTextLine l)
        {
            var key = l.Key;
            var update = UpdateVariable2(key);
            if (update != key) l.Key = update;

            key = l.KeyValue;
            update = UpdateVariable2(key);
            if (update != key) l.KeyValue = update;

            // RefreshLocalVariableNames registers plain names under a Set as "<name>", so the
            // bracketed form is tried too, and a match replaces the whole key with the mapped
            // text.
            if (l.Parent.Key == "Set")
            {
                if (!l.Key.StartsWith("<"))
                {
                    update = UpdateVariable2("<" + l.Key + ">");
                    if (update != "<" + l.Key + ">")
                        l.Key = update;
                }
            }

            foreach (var ll in l.Nodes)
            {
                OptimizeGlobalVariables(ll);
            }
        }

        /// <summary>
        /// Applies every FVariables mapping to the string, longest key first, so a name that is a
        /// prefix of another cannot break it. With ?a mapped to ?v1 and ?ab mapped to ?v2, "?ab"
        /// becomes "?v2"; shortest first would give "?v1b".
        /// </summary>
        private static string Update(string s)
        {
            List<KeyValuePair<string, string>> list = FVariables.ToList();

            list.Sort((firstPair, nextPair) =>
            {
                return firstPair.Key.Length.CompareTo(nextPair.Key.Length) * -1;
            });

            foreach (var pair in list)
            {
                s = s.Replace(pair.Key, pair.Value);
            }

            return s;
        }

        /// <summary>
        /// Like Update, and also rewrites variables named in the first argument of a Select
        /// expression, where they appear in the form returned by MetaText.UnwindExpression. Both
        /// the spaced "&lt;Select: " and the unspaced "&lt;Select:" spellings are handled.
        /// </summary>
        private static string UpdateVariable2(string s)
        {
            s = Update(s);

            foreach (var pair in FVariables)
            {
                string find = "<Select: " + MetaText.UnwindExpression(pair.Key) + ",";
                string replace = "<Select: " + pair.Value + ",";
                s = s.Replace(find, replace);

                find = "<Select:" + MetaText.UnwindExpression(pair.Key) + ",";
                replace = "<Select:" + pair.Value + ",";
                s = s.Replace(find, replace);
            }

            return s;
        }

        /// <summary>
        /// Makes every child's Parent point at the node that holds it, across the whole subtree.
        /// </summary>
        private static void FixParents(MetaTextLine l)
        {
            foreach (var ll in l.Nodes)
            {
                if (ll.Parent != l)
                {
                    ll.Parent = l;
                    // The parent's index is rebuilt only when a link had to be corrected.
                    l.RebuildIndex();
                }
                FixParents(ll);
            }
        }

        /// <summary>
        /// Turns "*" entries that carry a SetTo child, as ExpandSetTo produces for values starting
        /// with "-&gt;", into assignments in the parent's Store section. Example: child "Total"
        /// with value "*" and SetTo "0" adds Total with value "0" to the parent's Store, and the
        /// emptied child is then removed.
        /// </summary>
        private static void ExpandStoreSections(MetaTextLine l)
        {
            var storeCandidates = new List<string>();
            foreach (var n in l.Nodes)
            {
                string v = n.KeyValue.Trim();
                if (v == "*" && n.QueryNode("SetTo") != null)
                {
                    var setTo = n.QueryNode("SetTo");
                    // The Store section goes on the parent of the node being scanned, and it is
                    // created if missing.
                    var parentStore = l.Parent.QueryNode("Store") ?? l.Parent.AddNode("Store");
                    parentStore.AddChildren(n.Key, setTo.KeyValue);
                    n.RemoveNode("SetTo");
                    // A node that still has other children after losing SetTo is kept; only
                    // emptied nodes are removed.
                    if (n.Nodes.Count == 0)
                        storeCandidates.Add(n.Key);
                }
            }

            // Removals wait until the scan is done so the node list is not changed while it is
            // being enumerated.
            foreach (var s in storeCandidates)
            {
                l.RemoveNode(s);
            }

            // Recursion runs over the list as it stands after the removals, so removed entries are
            // not visited.
            for (int i = 0; i < l.Nodes.Count; i++)
            {
                ExpandStoreSections(l.Nodes[i]);
            }
        }

        /// <summary>
        /// Simplifies values of the form "&lt;concat: ...&gt;" and "&lt;Format: ...&gt;" across the
        /// subtree.
        /// </summary>
        private static void UpdateLambdas(MetaTextLine l)
        {
            string val = l.KeyValue.Trim();

            if (val.StartsWith("<") && val.EndsWith(">"))
            {
                int index = val.IndexOf(':');
                if (index > 0)
                {
                    // The type keeps its trailing colon: for "<concat: a, b>" the colon is at 7
                    // and Substring(1, 7) is "concat:".
                    string type = val.Substring(1, index).Trim();
                    // <concat: A, B, ...>
                    if (type == "concat:")
                    {
                        // The argument text runs from just after the colon up to, but not
                        // including, the closing '>'.
                        string[] data = ParseInstructions(val.Substring(index + 1, val.Length - index - 2));

                        string s;
                        switch (data.Length)
                        {
                            case 0:
                                s = "";
                                break;
                            case 1:
                                // <concat: A>
                                s = data[0];
                                break;
                            default:
                                // Nested concats are flattened into this one, and the result is
                                // re-split so that MergeStrings can join adjacent literals.
                                // Example: <concat: "a", "b"> becomes <concat:"a","b">, merges to
                                // the one element "ab" in quotes, and so the value becomes just
                                // "ab" in quotes without the wrapper.
                                s = MakeLambda(data);
                                // <concat: <concat:A1, A2, ...>, B, C, D, ...>
                                data = MergeStrings(ParseInstructions(s.Substring(8, s.Length - 8 - 1)));
                                s = MakeLambda(data);
                                // The 8 characters stripped are "<concat:", and the last one is
                                // the closing '>'.
                                if (data.Length == 1)
                                    s = s.Substring(8, s.Length - 8 - 1);
                                break;
                        }

                        l.KeyValue = s;
                    }
                    else
                    if (type == "Format:")
                    {
                        string[] data = ParseInstructions(val.Substring(index + 1, val.Length - index - 2));
                        // <Format: Pattern, A, B, ...>
                        string s;
                        switch (data.Length)
                        {
                            case 0:
                                s = "";
                                break;
                            case 1:
                                // <Format: Pattern>
                                s = data[0];
                                break;
                            default:
                                // With two or more parts the expression is rebuilt from the
                                // trimmed parts, which removes the spacing: "<Format: {0}, x>"
                                // becomes "<Format:{0},x>".
                                s = "<Format:";
                                foreach (var d in data)
                                {
                                    s += d;
                                    s += ",";
                                }

                                if (s.EndsWith(","))
                                {
                                    s = s.Substring(0, s.Length - 1);
                                }
                                s += ">";
                                break;
                        }
                        l.KeyValue = s;
                    }
                }
            }

            foreach (MetaTextLine node in l.Nodes)
            {
                UpdateLambdas(node);
            }
        }

        /// <summary>
        /// Builds "&lt;concat:...&gt;" from the parts and splices in the arguments of any part that
        /// is itself a concat. Each call flattens one level: ["a", "&lt;concat: b, c&gt;"] gives
        /// "&lt;concat:a,b,c&gt;".
        /// </summary>
        private static string MakeLambda(string[] data)
        {
            string s = "<concat:";
            foreach (var d in data)
            {
                // <concat: A1, <concat: A2, .. >, C, D, ...>
                if (d.StartsWith("<") && d.EndsWith(">"))
                {
                    int index = d.IndexOf(':');
                    if (index != -1)
                    {
                        string type = d.Substring(1, index).Trim();
                        if (type == "concat:")
                        {
                            // The inner arguments are taken as ParseInstructions splits them, so a
                            // concat nested two deep stays as one part until a later call.
                            string[] data2 = ParseInstructions(d.Substring(index + 1, d.Length - index - 2));
                            foreach (var d2 in data2)
                            {
                                s += d2;
                                s += ",";
                            }
                        }
                        else
                        {
                            s += d;
                            s += ",";
                        }
                    }
                    else
                    {
                        s += d;
                        s += ",";
                    }
                }
                else
                {
                    s += d;
                    s += ",";
                }
            }

            if (s.EndsWith(","))
            {
                s = s.Substring(0, s.Length - 1);
            }
            s += ">";

            return s;
        }

        /// <summary>
        /// Joins runs of adjacent double-quoted parts into one literal and then re-splits the list.
        /// ["\"a\"", "\"b\"", "x"] gives the joined text "\"ab\",x" and then ["\"ab\"", "x"].
        /// </summary>
        private static string[] MergeStrings(string[] p)
        {
            string s = "";

            bool stringMode = false;

            for (int i = 0; i < p.Length; i++)
            {
                if (p[i].StartsWith("\"") && p[i].EndsWith("\""))
                {
                    // In string mode the closing quote of the text so far and the opening quote of
                    // this part are dropped, which fuses the two literals.
                    if (stringMode)
                        s = s.Substring(0, s.Length - 1) + p[i].Substring(1);
                    else
                    {
                        if (!string.IsNullOrEmpty(s))
                            s += ",";
                        s += p[i];
                        stringMode = true;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(s))
                        s += ",";
                    s += p[i];
                    stringMode = false;
                }
            }

            // Re-splitting through ParseInstructions keeps a comma inside a fused literal from
            // being read as a separator.
            return ParseInstructions(s);
        }

        /// <summary>
        /// Splits an argument list on commas that are outside double quotes and outside nested
        /// &lt;...&gt; groups, trimming each part. "a, &lt;f: b, c&gt;, \"x,y\"" gives ["a",
        /// "&lt;f: b, c&gt;", "\"x,y\""]. An empty input gives an empty array, and "a,,b" keeps the
        /// empty middle part.
        /// </summary>
        private static string[] ParseInstructions(string val)
        {
            List<string> data = new List<string>();
            int i, start;
            int l = val.Length;

            i = 0;
            start = 0;
            while (i < l && val[i] == ' ')
                i++;

            while (i < l)
            {
                switch (val[i])
                {
                    // A quoted run ends at the next double quote; there is no escape handling, so
                    // any quote closes it.
                    case '\"':
                        i++;
                        int q = 1;
                        while (i < l && q > 0)
                        {
                            if (val[i] == '\"') q--;
                            i++;
                        }
                        break;
                    // The comma ends the current part, and the spaces after it are skipped so the
                    // next part starts at its first real character.
                    case ',':
                        data.Add(val.Substring(start, i - start).Trim());
                        i++;
                        while (i < l && val[i] == ' ')
                            i++;
                        start = i;
                        break;
                    // Depth counting lets nested angle groups hold commas; an unbalanced '<'
                    // swallows the rest of the input into one part.
                    case '<':
                        i++;
                        int q2 = 1;
                        while (i < l && q2 > 0)
                        {
                            switch (val[i])
                            {
                                case '<': q2++; break;
                                case '>': q2--; break;
                            }
                            i++;
                        }
                        break;
                    default:
                        i++;
                        break;
                }
            }

            // The text after the last comma becomes the final part; after a trailing comma nothing
            // is added.
            if (start < i)
            {
                data.Add(val.Substring(start, i - start).Trim());
            }

            return data.ToArray();
        }

        /// <summary>
        /// Validates every child except "&lt;root&gt;" and returns the last one validated, or null
        /// if there is none.
        /// </summary>
        private static MetaTextLine ValidateHandlersUsage(MetaTextLine sm)
        {
            MetaTextLine firstSM = null;

            foreach (var l in sm.Nodes)
            {
                if (l.Key != "<root>")
                {
                    ValidateStateMachine(l);
                    firstSM = l;
                }
            }

            return firstSM;
        }

        /// <summary>
        /// Reports a missing States section, handler references that FHandlers does not define, and
        /// defined handlers that no transition of this machine references. Unreferenced handlers
        /// are queued in FHandlersToDelete.
        /// </summary>
        private static void ValidateStateMachine(MetaTextLine line)
        {
            HashSet<string> Activators = new HashSet<string>();

            MetaTextLine states = line.QueryNode("States");

            if (states == null)
                RegisterError("E0020002 Нарушение формата - требуется секция States");
            else
            {
                foreach (var state in states.Nodes)
                {
                    MetaTextLine transitions = state.QueryNode("Transitions");
                    if (transitions == null) continue;
                    foreach (var transit in transitions.Nodes)
                    {
                        MetaTextLine handler = transit.QueryNode("Handler");
                        if (handler != null)
                        {
                            // When FHandlers is empty, any handler name is accepted and only
                            // recorded.
                            if (FHandlers.Count > 0)
                                if (!FHandlers.ContainsKey(handler.KeyValue))
                                {
                                    RegisterError("E0020003 Такой обработчик не определен " + handler.KeyValue);
                                    continue;
                                }

                            Activators.Add(handler.KeyValue);
                        }
                    }
                }

                // The set of referenced handlers is local to this machine, so with several
                // machines a handler that only one of them uses is reported and queued for each of
                // the others.
                foreach (var fh in FHandlers)
                {
                    if (!Activators.Contains(fh.Key))
                    {
                        RegisterError("E0020004 Такой обработчик не привязан к переходам " + fh.Key);
                        FHandlersToDelete.Add(fh.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Errors do not stop processing; they only set FCode to 1.
        /// </summary>
        private static void RegisterError(string p)
        {
            Console.WriteLine("[ERROR] " + p);
            FCode = 1;
        }

        /// <summary>
        /// Replaces "Call ..." children with the bodies of procedures loaded from
        /// Templates/&lt;name&gt;.utx under root. All other children are searched recursively.
        /// </summary>
        private static void ExpandCall(string root, MetaTextLine line)
        {
            MetaTextLine call = null;

            foreach (var n in line.Nodes)
            {
                string v = n.Key;
                if (v.StartsWith("Call"))
                {
                    // Only the first Call child is expanded in this pass; the recursive call at
                    // the end picks up the rest.
                    call = call ?? n;
                }
                else
                    ExpandCall(root, n);
            }

            if (call != null)
            {
                string keyVal = call.Key;
                // The 4 skipped characters are "Call", and optional angle brackets are removed:
                // "Call <Notify>" names the procedure Notify.
                string proc = keyVal.Substring(4).Trim();
                if (proc.StartsWith("<") && proc.EndsWith(">"))
                    proc = proc.Substring(1, proc.Length - 2);
                if (string.IsNullOrEmpty(proc))
                {
                    RegisterError("[ERROR] Не указано имя процедуры: " + call.Key + ", line: " + line.Key);
                }
                else
                {
                    MetaTextLine procedure = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + "Templates" + Path.DirectorySeparatorChar + proc + ".utx");

                    if (procedure == null)
                    {
                        RegisterError("[ERROR] Неизвестная процедура: " + proc + ", line: " + line.Key);
                    }
                    else
                    {
                        var p = procedure.QueryNode("Procedure");

                        if (p != null)
                        {
                            // Defaults come from the Procedure section, and Dictionary.Add throws
                            // if it lists the same parameter twice. The call's own children then
                            // override those defaults or add new entries.
                            Dictionary<string, string> pr = new Dictionary<string, string>();
                            foreach (var n in p.Nodes)
                            {
                                pr.Add(n.Key, n.KeyValue);
                            }

                            foreach (var n in call.Nodes)
                            {
                                pr[n.Key] = n.KeyValue;
                            }

                            var template = procedure.QueryNode("Template");

                            // Interpolated strings in the template are processed before parameters
                            // are substituted into the body.
                            ProcessInterpolatedStrings(template);
                            MetaTextLine tplL = template;

                            Refactor.UpdateProcedureBody(tplL, pr);

                            // The call node is emptied so it can be reused for the template's
                            // first node, or removed if that node is merged instead.
                            call.Clear();

                            // If the line already has a child keyed like the template's first
                            // node, that content is merged into the line; otherwise the call node
                            // takes over the first node's key, value and children.
                            var clash = line.QueryNode(tplL.Nodes[0].Key);

                            if (clash == null)
                            {
                                call.Key = tplL.Nodes[0].Key;
                                call.KeyValue = tplL.Nodes[0].KeyValue;

                                // The template's other top-level nodes are appended to the line as
                                // siblings of the call.
                                if (tplL.Nodes.Count > 1)
                                {
                                    for (int i = 1; i < tplL.Nodes.Count; i++)
                                        call.Parent.AddChildren(tplL.Nodes[i]);
                                }

                                call.AddRange(tplL.Nodes[0].Nodes);
                            }
                            else
                            {
                                DslTemplate.Merge(line, tplL.Nodes[0]);

                                if (tplL.Nodes.Count > 1)
                                {
                                    for (int i = 1; i < tplL.Nodes.Count; i++)
                                        call.Parent.AddChildren(tplL.Nodes[i]);
                                }

                                call.Parent.RemoveNode(call);
                            }

                            // Runs again on the same line to expand the next Call, including any
                            // Call that the inserted template brought in.
                            ExpandCall(root, line);
                        }
                        else
                            throw new Exception("Ошибка обработки " + root + Path.DirectorySeparatorChar + "handlers.utx : Процедура " + proc + " не определена.");
                    }
                }
            }
        }

        /// <summary>
        /// Renames a node's key and value with the given updater and, across the subtree, records
        /// which names are global in FGlobalVariables.
        /// </summary>
        private static void RefreshLocalVariableNames(MetaTextLine l, Func<string, string> updater)
        {
            var key = l.Key;
            var update = updater(key);
            if (update != key) l.Key = update;

            // The test uses the key as it was before renaming. Children of Set that are variables
            // are recorded as they are; plain names that are not local are recorded wrapped in
            // angle brackets.
            if (key == "Set")
            {
                foreach (var ll in l.Nodes)
                {
                    if (MetaText.IsVariable(ll.Key))
                    {
                        FGlobalVariables.Add(ll.Key);
                    }
                    else
                    if (!ll.Key.IsLocalVariable())
                    {
                        FGlobalVariables.Add("<" + ll.Key + ">");
                    }
                }
            }

            // The value of a SetTo node, or of any entry inside a Store, is an assignment target,
            // so a variable found there is global.
            bool update2 = key == "SetTo" || l.Parent.Key == "Store";

            key = l.KeyValue;
            update = updater(key);
            if (update != key) l.KeyValue = update;

            // The recorded global is the value as it was before the updater renamed it.
            if (MetaText.IsVariable(key) && update2)
            {
                FGlobalVariables.Add(key);
            }

            foreach (var ll in l.Nodes)
            {
                RefreshLocalVariableNames(ll, updater);
            }
        }

        /// <summary>
        /// Finds each "?"-prefixed name in the string and gives every name not yet mapped a new
        /// entry in FVariables, then applies all mappings. Each new name gets a register while
        /// register numbers last; other names get a generated local name unless IsHashed accepts
        /// them.
        /// </summary>
        private static string UpdateVariable(string s)
        {
            int index = 0;
            while (index != -1)
            {
                int start = s.IndexOf("?", index, StringComparison.Ordinal);
                if (start >= 0)
                {
                    // The name ends at the earliest '.', ' ', ',', '[' or '>' after the '?', or at
                    // the end of the string. "?x.Count > ?y" yields "?x" and then "?y".
                    var dotIndex = s.IndexOf(".", start, StringComparison.Ordinal);
                    var spaceIndex = s.IndexOf(" ", start, StringComparison.Ordinal);
                    int end;

                    if (dotIndex >= 0)
                    {
                        if (spaceIndex >= 0)
                        {
                            if (dotIndex > spaceIndex)
                                end = spaceIndex;
                            else
                                end = dotIndex;
                        }
                        else
                            end = dotIndex;
                    }
                    else
                    {
                        end = spaceIndex;
                    }

                    // end is -1 here when neither a dot nor a space follows, and the name then
                    // runs to the end of the string.
                    if (end <= 0)
                        end = s.Length;

                    spaceIndex = s.IndexOf(",", start, StringComparison.Ordinal);
                    if (spaceIndex >= 0) end = Math.Min(end, spaceIndex);

                    spaceIndex = s.IndexOf("[", start, StringComparison.Ordinal);
                    if (spaceIndex >= 0) end = Math.Min(end, spaceIndex);

                    spaceIndex = s.IndexOf(">", start, StringComparison.Ordinal);
                    if (spaceIndex >= 0) end = Math.Min(end, spaceIndex);

                    string v = s.Substring(start, end - start);


                    // Tokens containing a quote or '=' are not names and are skipped.
                    if (!((v.Contains("\"")) || (v.Contains("="))))
                    {
                        // ?activator and ?event keep their names, as do names already mapped.
                        if (!FVariables.ContainsKey(v) && v != "?activator" && v != "?event")
                        {
                            FCounter++;

                            // FCounter goes up for every new name, including hashed ones that stay
                            // unmapped, so register numbers are spent in order of first
                            // occurrence.
                            if (FCounter < FMaxLocalVariableIndex && FUseRegisters)
                                SendToRegister(v, FCounter);
                            else
                            {
                                if (!IsHashed(v))
                                    FVariables.Add(v, "?" + MakeLocalVariableName(v));
                            }
                        }
                    }
                }
                // The scan restarts one character after each '?', so every '?' is examined,
                // including one inside a token already seen.
                if (start >= 0)
                    index = start + 1;
                else
                    index = start;
            }
            // Replacement happens once, after the scan, using the longest-first order of Update.
            s = Update(s);
            return s;
        }

        /// <summary>
        /// Maps a name to "$" followed by a letter counted from 'A'; a counter of 2 gives "$C".
        /// FMaxUsedRegister keeps the highest counter used.
        /// </summary>
        private static void SendToRegister(string v, int counter)
        {
            FVariables.Add(v, "$" + (char)('A' + counter));
            FMaxUsedRegister = Math.Max(FMaxUsedRegister, counter);
        }

        /// <summary>
        /// True for a 33-character name: '?' followed by 32 characters that HexString.IsHexString
        /// accepts.
        /// </summary>
        private static bool IsHashed(string var)
        {
            if (var.Length != 33) return false;
            if (var[0] != '?') return false;
            return HexString.IsHexString(var.Substring(1));
        }

        /// <summary>
        /// Same name scan as UpdateVariable, but only register mappings are created. Once the
        /// counter reaches FMaxLocalVariableIndex, or when registers are off, new names stay
        /// unmapped while FCounter still rises.
        /// </summary>
        private static string IntroduceRegisters(string s)
        {
            int index = 0;
            while (index != -1)
            {
                int start = s.IndexOf("?", index, StringComparison.Ordinal);
                if (start >= 0)
                {
                    var dotIndex = s.IndexOf(".", start, StringComparison.Ordinal);
                    var spaceIndex = s.IndexOf(" ", start, StringComparison.Ordinal);
                    int end;

                    if (dotIndex >= 0)
                    {
                        if (spaceIndex >= 0)
                        {
                            if (dotIndex > spaceIndex)
                                end = spaceIndex;
                            else
                                end = dotIndex;
                        }
                        else
                            end = dotIndex;
                    }
                    else
                    {
                        end = spaceIndex;
                    }

                    if (end <= 0)
                        end = s.Length;

                    spaceIndex = s.IndexOf(",", start, StringComparison.Ordinal);
                    if (spaceIndex >= 0) end = Math.Min(end, spaceIndex);

                    spaceIndex = s.IndexOf("[", start, StringComparison.Ordinal);
                    if (spaceIndex >= 0) end = Math.Min(end, spaceIndex);

                    spaceIndex = s.IndexOf(">", start, StringComparison.Ordinal);
                    if (spaceIndex >= 0) end = Math.Min(end, spaceIndex);

                    string v = s.Substring(start, end - start);

                    if (!((v.Contains("\"")) || (v.Contains("="))))
                    {
                        if (!FVariables.ContainsKey(v) && v != "?activator" && v != "?event")
                        {
                            FCounter++;

                            if (FCounter < FMaxLocalVariableIndex && FUseRegisters)
                                SendToRegister(v, FCounter);
                        }
                    }
                }
                if (start >= 0)
                    index = start + 1;
                else
                    index = start;
            }
            s = Update(s);
            return s;
        }

        /// <summary>
        /// Same name scan as UpdateVariable, but each new name maps to "?v" plus the incremented
        /// counter; with FCounter at 4 the next name becomes "?v5".
        /// </summary>
        private static string MinimizeVariableNames(string s)
        {
            int index = 0;
            while (index != -1)
            {
                int start = s.IndexOf("?", index, StringComparison.Ordinal);
                if (start >= 0)
                {
                    var dotIndex = s.IndexOf(".", start, StringComparison.Ordinal);
                    var spaceIndex = s.IndexOf(" ", start, StringComparison.Ordinal);
                    int end;

                    if (dotIndex >= 0)
                    {
                        if (spaceIndex >= 0)
                        {
                            if (dotIndex > spaceIndex)
                                end = spaceIndex;
                            else
                                end = dotIndex;
                        }
                        else
                            end = dotIndex;
                    }
                    else
                    {
                        end = spaceIndex;
                    }

                    if (end <= 0)
                        end = s.Length;

                    spaceIndex = s.IndexOf(",", start, StringComparison.Ordinal);
                    if (spaceIndex >= 0) end = Math.Min(end, spaceIndex);

                    spaceIndex = s.IndexOf("[", start, StringComparison.Ordinal);
                    if (spaceIndex >= 0) end = Math.Min(end, spaceIndex);

                    spaceIndex = s.IndexOf(">", start, StringComparison.Ordinal);
                    if (spaceIndex >= 0) end = Math.Min(end, spaceIndex);

                    string v = s.Substring(start, end - start);

                    
                    if (!((v.Contains("\"")) || (v.Contains("="))))
                    {
                        if (!FVariables.ContainsKey(v) && v != "?activator" && v != "?event")
                        {
                            FCounter++;
                            FVariables.Add(v, "?v" + FCounter);
                        }
                    }
                }
                if (start >= 0)
                    index = start + 1;
                else
                    index = start;
            }
            s = Update(s);
            return s;
        }

        /// <summary>
        /// Splits a node's value at its first top-level "-&gt;" into the target, kept as the value,
        /// and the assigned expression, added as a SetTo child. Example: "(a-&gt;b) -&gt; c"
        /// becomes value "(a-&gt;b)" with SetTo "c".
        /// </summary>
        private static void ExpandSetTo(MetaTextLine line)
        {
            if (!string.IsNullOrEmpty(line.Value))
            {
                string key = line.KeyValue;

                int i = FindArrow(key);

                // An arrow at the very start leaves no target, so "*" marks the assignment for
                // ExpandStoreSections to move into a Store.
                if (i == 0)
                {
                    string k = "*";
                    string val = key.Substring(i + 2).Trim();
                    line.KeyValue = k;
                    line.AddChildren("SetTo", val);
                }
                else
                if (i > 0)
                {
                    string k = key.Substring(0, i).Trim();
                    string val = key.Substring(i + 2).Trim();
                    line.KeyValue = k;
                    line.AddChildren("SetTo", val);
                }
            }

            foreach (var l in line.Nodes)
            {
                ExpandSetTo(l);
            }
        }

        /// <summary>
        /// Returns the index of the first "-&gt;" that is outside &lt;...&gt;, (...) and {...}
        /// groups, or -1. A closing character without a matching opening one is ignored, so the
        /// depth counters never go below zero.
        /// </summary>
        private static int FindArrow(string x)
        {
            int i = 0;

            int inlineStates = 0;
            int arrayStates = 0;
            int subStates = 0;
            int codeStates = 0;


            while (i < x.Length)
            {
                switch (x[i])
                {
                    case '-':
                        // The arrow counts only when every depth counter is zero.
                        if ((inlineStates == 0) && (arrayStates == 0) && (subStates == 0) && (codeStates == 0))
                        {
                            if (((i + 1) < x.Length) && (x[i + 1] == '>'))
                                return i;
                        }
                        break;
                    case '<': // lambda start
                        inlineStates++;
                        break;
                    case '>': // lambda end
                        if (inlineStates > 0)
                            inlineStates--;
                        break;
                    case '(': // array start
                        arrayStates++;
                        break;
                    case ')': // array end
                        if (arrayStates > 0)
                            arrayStates--;
                        break;
                    case '{':
                        subStates++;
                        break;
                    case '}':
                        if (subStates > 0)
                            subStates--;
                        break;
                }
                i++;
            }

            // An arrow that exists but sits only inside a group is logged as skipped.
            var j = x.IndexOf("->", StringComparison.Ordinal);
            if (j != -1)
                Console.WriteLine("Skipped: " + x);

            return -1;
        }

        /// <summary>
        /// Renumbers the steps of Receive, Verify and Send blocks with zero-padded numeric keys,
        /// recursing through the tree. CollapseSend later looks steps up by these keys.
        /// </summary>
        private static void UpdateStepNumbers(MetaTextLine line)
        {
            if ((line.Key == "Receive") || (line.Key == "Verify"))
            {
                int nodesCount = line.Nodes.Count;
                // The padding width comes from the total child count, including the Default,
                // Ignore and Set children that keep their keys. Twelve children give a width of 2,
                // so the keys are "00", "01" and so on.
                int padding = nodesCount.ToString().Length;
                int s = 0;
                foreach (MetaTextLine node in line.Nodes)
                {
                    if (node.Key != "Default" && node.Key != "Ignore" && node.Key != "Set")
                    {
                        node.Key = s.ToString(CultureInfo.InvariantCulture).PadLeft(padding, '0');
                        s = s + 1;
                    }
                    foreach (MetaTextLine subNode in node.Nodes)
                    {
                        // Inside each step, the "*" entries left without any children are removed.
                        var toRemove = subNode.FilterNodes(x => x.KeyValue == "*" && x.Nodes.Count == 0);
                        subNode.RemoveNodes(toRemove);
                    }
                }
            }
            else
            if (line.Key == "Send")
            {
                // Only a Send with an empty value has numbered steps; its Receive child keeps its
                // key.
                if (string.IsNullOrEmpty(line.KeyValue))
                {
                    int nodesCount = line.Nodes.Count;
                    int padding = nodesCount.ToString(CultureInfo.InvariantCulture).Length;
                    int s = 0;
                    foreach (MetaTextLine node in line.Nodes)
                    {
                        if (node.Key != "Receive")
                        {
                            node.Key = s.ToString(CultureInfo.InvariantCulture).PadLeft(padding, '0');
                            s = s + 1;
                        }
                    }
                }

            }

            foreach (var ll in line.Nodes)
            {
                UpdateStepNumbers(ll);
            }
        }

        /// <summary>
        /// Folds a Send that holds a single step into the Send itself, recursing through the tree.
        /// </summary>
        private static void CollapseSend(MetaTextLine line)
        {
            if (line.Key == "Send")
            {
                if (string.IsNullOrEmpty(line.KeyValue))
                {
                    int nodesCount = line.Nodes.Count;
                    // Set and Receive children do not count as steps.
                    if (line.QueryNode("Set") != null) nodesCount--;
                    if (line.QueryNode("Receive") != null) nodesCount--;

                    if (nodesCount == 1)
                    {
                        // The lone step is found by key "0", the key UpdateStepNumbers gives the
                        // first numbered child when there are fewer than ten children. The Send
                        // takes its value.
                        MetaTextLine single = line.QueryNode("0");
                        line.KeyValue = single.KeyValue;
                        line.RemoveNode(single);
                        // Each child of the removed step is inserted at the same position it held
                        // in that step.
                        foreach (var l2 in single.Nodes)
                        {
                            line.Insert(single.Nodes.IndexOf(l2), l2);
                        }
                    }
                }

                // A Send whose value is "?activator.TargetId" has its Value set to "Raise".
                if (line.KeyValue == "?activator.TargetId")
                    line.Value = "Raise";
            }

            foreach (var line2 in line.Nodes)
            {
                CollapseSend(line2);
            }
        }
    }
}
