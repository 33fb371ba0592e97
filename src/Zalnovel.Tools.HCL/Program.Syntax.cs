/*
 * Rewrites handler trees built from MetaTextLine nodes by working on each handler's "Verify"
 * sections. It collapses sections that differ only in reaction values into one body plus value
 * mappings, drops duplicate or catch-all sections, and strips conditions that repeat the activator
 * kind. It also splits handlers whose sections nest a "Receive" into chained handlers linked into
 * a state machine. ParseReceiveSection splits a section into one activator and its keyword
 * reaction nodes. CompareTrees and FindDifferences then find the paths whose values vary, and
 * GenerateMapping turns each into an expression with a "##P##" placeholder. The shared FCounter
 * gives new store variables unique "?x" names, and SimplifyMachine merges equivalent "@es" states
 * until no pair remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Model;
using Zalnovel.Core;
using Zalnovel.Refactoring;

namespace Zalnovel.Tools.HCL
{
    public partial class Program
    {
        /// <summary>
        /// Handles a Verify whose sections are all "-" forms. Every section needs exactly one
        /// childless activator, and all activators must share one Key. The first section's reaction
        /// must also have its key structure in every other reaction. For each path whose value
        /// varies, it maps each activator's value to that section's value, builds a mapping, and
        /// writes the expression into a cloned body. On false, body and mappings may be partly
        /// filled and must be ignored.
        /// </summary>
        static bool CanExtendedVerifyBeReducedWithMapping(MetaTextLine verify, out List<MetaTextLine> mappings, out MetaTextLine body)
        {
            // The out parameters are assigned before any early return so that every path leaves
            // them defined.
            body = null;
            mappings = new List<MetaTextLine>();

            // ! verify  расширенная секция. True/False core

            // разбиваем каждую секцию на активатор и реация
            // активатор должен быть всегда пустым
            // между reaction-ами должно быть отличие только в той части, 
            // где присутствую определения реакции

            List<ReceiveSection> parts = new List<ReceiveSection>();

            foreach (MetaTextLine part in verify.Nodes)
            {
                // A single section that is not a "-" form rejects the whole Verify, so a mixed
                // list never gets a partial result.
                if (part.KeyValue != "-") return false;

                // ParseReceiveSection returns null when a section has more than one non-keyword
                // child.
                ReceiveSection s = ParseReceiveSection(part);
                if (s == null) return false; // слишко сложная форма
                parts.Add(s);
            }


            foreach (ReceiveSection s in parts)
            {
                // The activator must exist and be a leaf, because only its Key and KeyValue are
                // used below.
                if (s.Activator == null || s.Activator.NodesCount > 0) return false;
            }

            // провеем, чтобы активатор был одинаковым
            for (int i = 1; i < verify.Nodes.Count; i++)
            {
                // parts holds one entry per verify node, so indexing parts by the node count stays
                // in range.
                if (parts[i].Activator.Key != parts[0].Activator.Key) return false;
                // CompareTrees is one-directional: nodes present only in a later reaction are not
                // noticed here.
                if (!CompareTrees(parts[0].Reaction, parts[i].Reaction)) return false;
            }


            // находим все отличия

            HashSet<string> diffrs = new HashSet<string>();

            for (int i = 1; i < verify.Nodes.Count; i++)
            {
                // Paths are collected relative to an empty root, and a path that varies in several
                // sections is added to the set once. A null result from FindDifferences makes the
                // Verify unreducible.
                List<Difference> ds = FindDifferences("", parts[0].Reaction, parts[i].Reaction);
                if (ds == null) return false;
                foreach (Difference d in ds)
                {
                    // The HashSet keeps each differing path once, even when several sections
                    // differ on it.
                    diffrs.Add(d.Root);
                }
            }

            // для каждого отличия добавить в reaction[0] 
            // и добавить его в orders

            string activatorOrder = parts[0].Activator.Key;

            // body is a detached root that holds clones of the first reaction, so rewriting its
            // values leaves the Verify tree untouched.
            body = new MetaTextLine(0, "");
            foreach (MetaTextLine dn in parts[0].Reaction) body.AddChild(dn.Clone());

            // Each differing path becomes one mapping, filled from the values every section holds
            // at that path.
            foreach (string key in diffrs)
            {
                UnifiedDifference ud = new UnifiedDifference();
                ud.Root = key;

                foreach (ReceiveSection r in parts)
                {
                    // The first character of the root path is dropped to get a path relative to
                    // the reaction, the leading separator shown by the "\Store\" test below.
                    MetaTextLine dif = r.QueryReactionNode(key.Substring(1));
                    // Every section must carry the differing node; otherwise there is no value to
                    // map for it.
                    if (dif == null) return false;
                    ud.Values.Add(dif.KeyValue);
                }


                // теперь делаем мэппинг

                Dictionary<string, string> map = new Dictionary<string, string>();
                // Map keys are the activators' KeyValues, so two sections with the same activator
                // value make Dictionary.Add throw.
                for (int i = 0; i < verify.Nodes.Count; i++)
                {
                    if (parts[i].Activator != null)
                    {
                        map.Add(parts[i].Activator.KeyValue, ud.Values[i]);
                    }
                    else map.Add("*", ud.Values[i]);
                }

                // The second argument is true when the differing path lies under Store.
                MappingDescriptor md = GenerateMapping(map, key.StartsWith("\\Store\\"));
                if (md != null)
                {
                    // The matching node in the cloned body gets the expression with its
                    // placeholder replaced. For example, an expression "f(##P##)" with activator
                    // key "k" becomes "f(k)".
                    MetaTextLine line = body.Select(ud.Root.Substring(1));
                    line.KeyValue = md.Expression.Replace("##P##", activatorOrder);
                    // Only non-null mapping definitions are handed back to the caller.
                    if (md.Mapping != null) mappings.Add(md.Mapping);
                }
                else return false;

            }

            return true;
        }

        /// <summary>
        /// Returns true only for a bool-to-bool mapping whose Map node has exactly two entries,
        /// True to True and False to False, which is an identity map. m must have Type1 and Type2
        /// children, and a Map child when both are bool.
        /// </summary>
        static bool IsDirectMapping(MetaTextLine m)
        {
            string k1 = m.QueryNode("Type1").KeyValue;
            string k2 = m.QueryNode("Type2").KeyValue;
            if (k1 == k2 && k2 == "bool")
            {
                MetaTextLine map = m.QueryNode("Map");
                if (map.NodesCount != 2) return false;

                return map.CheckSubKeyValue("True", "True") && map.CheckSubKeyValue("False", "False");
            }
            return false;
        }

        /// <summary>
        /// Пытается произвести слияние однородных секций
        /// </summary>
        static bool MergeVerifySectionsWithMapping(MetaTextLine handler, out List<MetaTextLine> mappings, out MetaTextLine body)
        {
            body = null;
            mappings = new List<MetaTextLine>();

            MetaTextLine verify = handler.QueryNode("Verify");
            if (verify == null) return false;
            if (verify.Nodes.Count <= 1) return false;


            List<MetaTextLine> compatible = FindMergableSections(verify);

            foreach (MetaTextLine c in compatible)
            {
            }

            return false;
        }

        static List<MetaTextLine> FindMergableSections(MetaTextLine verify)
        {
            List<MetaTextLine> compatibles = new List<MetaTextLine>();

            return compatibles;
        }

        /// <summary>
        /// Tries to replace a multi-section Verify with one reaction body. Every section must have
        /// the same child count and KeyValue, and one activator whose Key and KeyValue match the
        /// first section's. The first activator has exactly one child, whose Key names a Store
        /// variable and whose KeyValue labels that section. At most one other section may have a
        /// childless activator, and it maps to "*". Each differing reaction path is then filled
        /// with a mapping expression over the shared Store variable.
        /// </summary>
        static bool CanVerifyBeReducedWithMapping(MetaTextLine handler, out List<MetaTextLine> mappings, out MetaTextLine body)
        {
            body = null;
            mappings = new List<MetaTextLine>();

            MetaTextLine verify = handler.QueryNode("Verify");
            if (verify == null) return false;
            if (verify.Nodes.Count <= 1) return false;

            // считаем, что reaction совпадают с точностью до верхнего уровня


            int l = verify.Nodes[0].NodesCount;
            // This cheap shape check runs before any parsing, so mismatched Verify blocks fail
            // fast.
            for (int i = 1; i < verify.Nodes.Count; i++)
            {
                if (verify.Nodes[i].NodesCount != l) return false;
                if (verify.Nodes[i].KeyValue != verify.Nodes[0].KeyValue) return false;
            }

            List<ReceiveSection> sections = new List<ReceiveSection>();

            foreach (MetaTextLine n in verify.Nodes)
            {
                // All KeyValues were shown equal above, so the first node decides. When it is "-",
                // every section is a "-" form and the extended variant takes over.
                if (n.KeyValue == "-") return CanExtendedVerifyBeReducedWithMapping(verify, out mappings, out body);

                ReceiveSection s = ParseReceiveSection(n);
                if (s == null) return false; //  разбор не удался
                sections.Add(s);
            }


            // The first activator's single child supplies both the variable name and the mapping
            // key for that section.
            if (sections[0].Activator.NodesCount != 1) return false;

            bool emptyHasReaction = false;

            for (int i = 1; i < verify.Nodes.Count; i++)
            {
                if (sections[i].Activator.Key != sections[0].Activator.Key
                    || sections[i].Activator.KeyValue != sections[0].Activator.KeyValue)
                    return false;

                // A section may differ in activator child count only by having none, which makes
                // it the catch-all. Only one such section is allowed, since a second would also
                // map to "*".
                if (sections[i].Activator.NodesCount != sections[0].Activator.NodesCount)
                {
                    if (sections[i].Activator.NodesCount != 0) return false;
                    if (emptyHasReaction) return false;
                    emptyHasReaction = true;
                }


                // Reactions must share the first section's key structure; only values may differ.
                if (!CompareTrees(sections[0].Reaction, sections[i].Reaction)) return false;
            }


            // вычесляем все изменения в reaction


            HashSet<string> diffrs = new HashSet<string>();

            for (int i = 1; i < verify.Nodes.Count; i++)
            {
                List<Difference> ds = FindDifferences("", sections[0].Reaction, sections[i].Reaction);
                if (ds == null) return false;
                // The set keeps each differing path once across all pairwise comparisons with
                // section 0.
                foreach (Difference d in ds) diffrs.Add(d.Root);
            }

            // The body starts as clones of the first reaction; the values at the differing paths
            // are overwritten below.
            body = new MetaTextLine(0, "");
            foreach (MetaTextLine dn in sections[0].Reaction) body.AddChild(dn.Clone());

            foreach (string key in diffrs)
            {
                UnifiedDifference ud = new UnifiedDifference();
                ud.Root = key;

                foreach (ReceiveSection r in sections)
                {
                    MetaTextLine dif = r.QueryReactionNode(key.Substring(1));
                    if (dif == null) return false;
                    ud.Values.Add(dif.KeyValue);
                }


                // теперь делаем мэппинг

                string activatorOrder = sections[0].Activator.Nodes[0].Key;

                Dictionary<string, string> map = new Dictionary<string, string>();
                for (int i = 0; i < verify.Nodes.Count; i++)
                {
                    // Sections with a childless activator contribute the "*" key, the catch-all
                    // value.
                    if (sections[i].Activator.Nodes.Count > 0)
                    {
                        map.Add(sections[i].Activator.Nodes[0].KeyValue, ud.Values[i]);
                    }
                    else map.Add("*", ud.Values[i]);
                }

                // попробуем объединить значения в скобках
                // e.g. {sq3 : 0} -> 0, {sq1 : 0} -> 1, все другие -> 0 -> <oneof:{sq1 : 0}, sq3> -> ...


                map = ExpandOneOfInMapping(map);


                MappingDescriptor md = GenerateMapping(map, key.StartsWith("\\Store\\"));
                if (md != null)
                {
                    // The Store variable is reused when it already exists, so several differing
                    // paths in one body share one variable.
                    MetaTextLine storeLine = body.QueryOrCreateNode("Store");
                    MetaTextLine storeVar = storeLine.QueryNode(activatorOrder);
                    if (storeVar == null)
                    {
                        // FCounter is shared across calls, so successive new variables are named
                        // "?x1", "?x2" and so on, and never repeat within a run.
                        FCounter++;
                        string unicName = "?x" + FCounter;
                        storeVar = storeLine.AddChildren(activatorOrder, unicName);
                    }

                    MetaTextLine line = body.Select(ud.Root.Substring(1));
                    // The placeholder is replaced by the variable name, for example "?x3", rather
                    // than by the activator key as in the extended form.
                    line.KeyValue = md.Expression.Replace("##P##", storeVar.KeyValue);
                    if (md.Mapping != null) mappings.Add(md.Mapping);
                }
                else return false;

            }

            return true;
        }

        /// <summary>
        /// Checks whether a True/False descriptor describes negation: True must map to False and
        /// False to True. A "*" entry is checked only against the True or False entries enumerated
        /// before it. If True came first, "*" must give True; if False came first, "*" must give
        /// False. Other keys are skipped, and an empty descriptor yields true. For example, {True:
        /// False, *: True} passes.
        /// </summary>
        static bool IsNotFunction(Dictionary<string, string> descriptor)
        {
            bool hasTrue = false;
            bool hasFalse = false;
            foreach (KeyValuePair<string, string> pair in descriptor)
            {
                switch (pair.Key)
                {
                    case "True":
                        hasTrue = true;
                        if (pair.Value != "False") return false;
                        break;
                    case "False":
                        hasFalse = true;
                        if (pair.Value != "True") return false;
                        break;
                    case "*":
                        if (hasTrue && pair.Value != "True") return false;
                        if (hasFalse) if (pair.Value != "False") return false;
                        break;
                    default:
                        continue;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies a mapping and expands "&lt;oneof:...&gt;" lambda keys. Substring(7, Length - 8)
        /// strips the seven-character "&lt;oneof:" prefix and the closing "&gt;". Each item that
        /// ParseInstructions returns from the rest becomes a key with the original value. An
        /// expanded item equal to a key already present makes Add throw.
        /// </summary>
        static Dictionary<string, string> ExpandOneOfInMapping(Dictionary<string, string> mapping)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            foreach (KeyValuePair<string, string> pair in mapping)
            {
                if (MetaText.IsLambda(pair.Key) && pair.Key.StartsWith("<oneof:"))
                {
                    string kk = pair.Key.Substring(7, pair.Key.Length - 8);
                    string[] set = ParseInstructions(kk);

                    foreach (string v in set)
                    {
                        result.Add(v, pair.Value);
                    }
                }
                else result.Add(pair.Key, pair.Value);
            }

            return result;
        }

        /// <summary>
        /// Returns true when every node in r1 has a node with the same key in r2 whose subtree
        /// matches recursively. Values are not compared, and extra nodes in r2 are allowed. With
        /// duplicate keys, only the first match in r2 is used.
        /// </summary>
        static bool CompareTrees(List<MetaTextLine> r1, List<MetaTextLine> r2)
        {
            foreach (MetaTextLine n in r1)
            {
                MetaTextLine n2 = Find(r2, n.Key);
                if (n2 == null) return false;
                if (!CompareTrees(n, n2)) return false;
            }

            return true;
        }

        /// <summary>
        /// This is the per-node counterpart: it matches children by key through QueryNode and
        /// recurses into each pair.
        /// </summary>
        static bool CompareTrees(MetaTextLine l1, MetaTextLine l2)
        {
            foreach (MetaTextLine n in l1.Nodes)
            {
                MetaTextLine n2 = l2.QueryNode(n.Key);
                if (n2 == null) return false;
                if (!CompareTrees(n, n2)) return false;
            }

            return true;
        }

        /// <summary>
        /// A linear search that returns the first node with the given key, or null when none
        /// matches.
        /// </summary>
        static MetaTextLine Find(IEnumerable<MetaTextLine> l, string key)
        {
            foreach (MetaTextLine nn in l)
            {
                if (nn.Key == key) return nn;
            }

            return null;
        }


        /// <summary>
        /// Keyword children go to Reaction in their original order. The single non-keyword child
        /// becomes Activator, and a second one makes the section too complex, so the method returns
        /// null. Activator stays null when there is none. The same node objects are stored, not
        /// clones.
        /// </summary>
        static ReceiveSection ParseReceiveSection(MetaTextLine node)
        {
            ReceiveSection s = new ReceiveSection();
            foreach (MetaTextLine n in node.Nodes)
            {
                if (Zalnovel.Core.H.IsKeyword(n.Key)) s.Reaction.Add(n);
                else
                {
                    if (s.Activator != null) return null;
                    s.Activator = n;
                }
            }

            return s;
        }


        /// <summary>
        /// For each section with exactly one activator node, removes later sections whose single
        /// activator node is equal. A "*" section removes such sections whatever their key value;
        /// any other section removes only those with the same KeyValue. The loop bound reads Count
        /// each time, so removals shorten the scan. Returns true if anything was removed.
        /// </summary>
        static bool TryRemoveRedundantSections(MetaTextLine h)
        {
            MetaTextLine verify = h.QueryNode("Verify");
            if (verify == null) return false;

            bool changed = false;
            // The last section has no later sections to compare with, so the loop stops one short.
            for (int i = 0; i < verify.Nodes.Count - 1; i++)
            {
                MetaTextLine s = verify.Nodes[i];


                IList<MetaTextLine> receives = H.FindActivatorNodesInSection(s);
                if (receives.Count != 1) continue;

                List<MetaTextLine> redun = new List<MetaTextLine>();

                // select all same or more general
                if (verify.Nodes[i].KeyValue == "*")
                {
                    for (int j = i + 1; j < verify.Nodes.Count; j++)
                    {
                        IList<MetaTextLine> receives2 = H.FindActivatorNodesInSection(verify.Nodes[j]);
                        if (receives2.Count == 1 && MetaTextLine.IsEqual(receives[0], receives2[0])) redun.Add(verify.Nodes[j]);
                    }
                }
                else
                {
                    for (int j = i + 1; j < verify.Nodes.Count; j++)
                    {
                        if (verify.Nodes[j].KeyValue == verify.Nodes[i].KeyValue)
                        {
                            IList<MetaTextLine> receives2 = H.FindActivatorNodesInSection(verify.Nodes[j]);
                            if (receives2.Count == 1 && MetaTextLine.IsEqual(receives[0], receives2[0])) redun.Add(verify.Nodes[j]);
                        }
                    }
                }

                verify.RemoveNodes(redun);
                changed |= redun.Count > 0;

            }

            return changed;
        }

        /// <summary>
        /// In each "-" section, drops the "?event.Kind" condition when its value is the activator
        /// wrapped in angle brackets. For example, activator "Click" removes the condition with
        /// value "&lt;Click&gt;". Only the section's children change, so iterating over
        /// verify.Nodes stays valid.
        /// </summary>
        static void TryCompressConditionEvent(MetaTextLine h, string activator)
        {
            MetaTextLine verify = h.QueryNode("Verify");
            if (verify == null) return;

            foreach (MetaTextLine par in verify.Nodes)
            {
                if (par.KeyValue == "-")
                {
                    MetaTextLine ev = par.QueryNode("?event.Kind");
                    if (ev != null)
                    {
                        if (ev.KeyValue == ("<" + activator + ">")) par.RemoveNode(ev);
                    }
                }

            }
        }



        /// <summary>
        /// Same as the event variant, but for the "?activator.Kind" condition.
        /// </summary>
        static void TryCompressConditionActivator(MetaTextLine h, string activator)
        {
            MetaTextLine verify = h.QueryNode("Verify");
            if (verify == null) return;

            foreach (MetaTextLine par in verify.Nodes)
            {
                if (par.KeyValue == "-")
                {
                    MetaTextLine ev = par.QueryNode("?activator.Kind");
                    if (ev != null)
                    {
                        if (ev.KeyValue == ("<" + activator + ">")) par.RemoveNode(ev);
                    }
                }

            }
        }




        /// <summary>
        /// Needs at least two sections, none of them a "-" form or "Default", and each with a
        /// Receive in its reaction. The distinct Receive nodes found there decide the split: two go
        /// to the double disjoin and three to the triple one. Any other count, or any failed check,
        /// returns the empty list. The helpers fill and return the same list.
        /// </summary>
        static IEnumerable<MetaTextLine> TryDisjoinCommonPart(MetaTextLine h, MetaTextLine machine)
        {
            List<MetaTextLine> disjoined = new List<MetaTextLine>();
            // пример h3 - понятен только при сдвоенной развязке

            MetaTextLine verify = h.QueryNode("Verify");
            if (verify == null) return disjoined;
            if (verify.Nodes.Count < 2) return disjoined;


            List<MetaTextLine> reactions = new List<MetaTextLine>();

            foreach (MetaTextLine sec in verify.Nodes)
            {
                if (sec.KeyValue == "-") return disjoined;
                if (sec.Key == "Default") return disjoined;
                MetaTextLine rctn = QueryReceiveFromReaction(sec);
                if (rctn == null) return disjoined;

                reactions.Add(rctn);
            }

            IList<MetaTextLine> list = MetaTextLine.FindUniqueNodes(reactions);

            switch (list.Count)
            {
                case 2: // обычный сдвоенный дисджоин
                    return TryDisjoinCommonPart2Parts(h, machine, list, disjoined);
                case 3: // тройной дисджоин - нужен для h3
                    return TryDisjoinCommonPart3Parts(h, machine, list, disjoined);
            }


            return disjoined;
        }


        /// <summary>
        /// One receive must be nested in the other: every section of the outer one must carry a
        /// Receive equal to the inner one. The inner becomes ga and the outer oa, and their
        /// activator sets must not overlap. It then builds three handlers: n clones h, hs2 holds
        /// oa's sections, and both have Receive stripped. hs3 holds ga unchanged. It links them in
        /// the machine and returns them in the order n, hs2, hs3.
        /// </summary>
        static IEnumerable<MetaTextLine> TryDisjoinCommonPart2Parts(MetaTextLine h, MetaTextLine machine, IList<MetaTextLine> reactions, List<MetaTextLine> result)
        {
            MetaTextLine ga, oa;

            MetaTextLine r1 = reactions[0];
            MetaTextLine r2 = reactions[1];

            // r1 holding r2 in all its sections makes r2 the inner part; the next branch tries the
            // reverse.
            if (IsAllReceivePathsContainsSection(r1, r2))
            {
                ga = r2;
                oa = r1;
            }
            else if (IsAllReceivePathsContainsSection(r2, r1))
            {
                ga = r1;
                oa = r2;
            }
            else return result;

            HashSet<string> origin = new HashSet<string>();
            foreach (MetaTextLine node in ga.Nodes)
            {
                origin.UnionWith(H.FindActivatorsInSection(node));
            }

            HashSet<string> second = new HashSet<string>();
            foreach (MetaTextLine node in oa.Nodes)
            {
                second.UnionWith(H.FindActivatorsInSection(node));
            }

            if (Intersect(origin, second).Count > 0)
            {
                // несколько секций соответствуют одному и тому же состоянию
                return result;
            }


            MetaTextLine n = h.Clone();
            // Every new handler gets a fresh name before the machine links are built, because
            // MakeLoopAndChainInMachine refers to them by key.
            n.Key = QueryNewHandlerName();
            RemoveReceiveFromReactionsInAllSections(n.QueryNode("Verify"));

            MetaTextLine hs2 = new MetaTextLine(0, "H : 2");
            hs2.Key = QueryNewHandlerName();
            hs2.AddChildren(oa.Clone());
            // The cloned receive is renamed "Verify", so its sections become the new handler's
            // verify sections.
            hs2.Nodes[0].Key = "Verify";
            RemoveReceiveFromReactionsInAllSections(hs2.Nodes[0]);

            MetaTextLine hs3 = new MetaTextLine(0, "H : 2");
            hs3.Key = QueryNewHandlerName();
            hs3.AddChildren(ga.Clone());
            hs3.Nodes[0].Key = "Verify";

            MakeLoopAndChainInMachine(machine, h.Key, n.Key, hs3.Key, hs2.Key, origin, second);

            result.Add(n);
            result.Add(hs2);
            result.Add(hs3);

            return result;

        }

        /// <summary>
        /// Three-receive version. The pairs (0,1), (1,0), (0,2) and (2,0) are tried in turn to find
        /// an inner ga inside an outer oa, and the remaining receive becomes ta. ta must also
        /// contain ga in all its sections. The three activator sets must be pairwise disjoint. Four
        /// handlers result, in the order n, hs2, ht2, hs3.
        /// </summary>
        static IEnumerable<MetaTextLine> TryDisjoinCommonPart3Parts(MetaTextLine h, MetaTextLine machine, IList<MetaTextLine> reactions, List<MetaTextLine> result)
        {
            MetaTextLine ga, oa, ta;

            if (IsAllReceivePathsContainsSection(reactions[0], reactions[1]))
            {
                ga = reactions[1];
                oa = reactions[0];
                ta = reactions[2];
            }
            else if (IsAllReceivePathsContainsSection(reactions[1], reactions[0]))
            {
                ga = reactions[0];
                oa = reactions[1];
                ta = reactions[2];
            }
            else if (IsAllReceivePathsContainsSection(reactions[0], reactions[2]))
            {
                ga = reactions[2];
                oa = reactions[0];
                ta = reactions[1];
            }
            else if (IsAllReceivePathsContainsSection(reactions[2], reactions[0]))
            {
                ga = reactions[0];
                oa = reactions[2];
                ta = reactions[1];
            }
            else return result; //  экзотический случае - нет

            // проверяем, что вложения есть
            if (!IsAllReceivePathsContainsSection(ta, ga)) return result;

            HashSet<string> origin = new HashSet<string>();
            foreach (MetaTextLine node in ga.Nodes)
            {
                origin.UnionWith(H.FindActivatorsInSection(node));
            }

            HashSet<string> second = new HashSet<string>();
            foreach (MetaTextLine node in oa.Nodes)
            {
                second.UnionWith(H.FindActivatorsInSection(node));
            }

            if (Intersect(origin, second).Count > 0)
            {
                // несколько секций соответствуют одному и тому же состоянию
                return result;
            }


            HashSet<string> third = new HashSet<string>();
            foreach (MetaTextLine node in ta.Nodes)
            {
                third.UnionWith(H.FindActivatorsInSection(node));
            }

            if (Intersect(origin, third).Count > 0) return result;

            // не может совпадать в 3x-х состояниях значения - в том числе пересекать 2
            if (Intersect(second, third).Count > 0) return result;


            MetaTextLine n = h.Clone();
            n.Key = QueryNewHandlerName();
            RemoveReceiveFromReactionsInAllSections(n.QueryNode("Verify"));

            MetaTextLine hs2 = new MetaTextLine(0, "H : 2");
            hs2.Key = QueryNewHandlerName();
            hs2.AddChildren(oa.Clone());
            hs2.Nodes[0].Key = "Verify";
            RemoveReceiveFromReactionsInAllSections(hs2.Nodes[0]);

            MetaTextLine ht2 = new MetaTextLine(0, "H : 2");
            ht2.Key = QueryNewHandlerName();
            ht2.AddChildren(ta.Clone());
            ht2.Nodes[0].Key = "Verify";
            RemoveReceiveFromReactionsInAllSections(ht2.Nodes[0]);

            MetaTextLine hs3 = new MetaTextLine(0, "H : 2");
            hs3.Key = QueryNewHandlerName();
            hs3.AddChildren(ga.Clone());
            hs3.Nodes[0].Key = "Verify";

            MakeLoopAndChainInMachine(machine, h.Key, n.Key, hs3.Key, hs2.Key, ht2.Key, origin, second, third);

            result.Add(n);
            result.Add(hs2);
            result.Add(ht2);
            result.Add(hs3);

            return result;

        }

        /// <summary>
        /// Returns the items of s1 that s2 also contains, in s1 order; any duplicates in s1 are
        /// kept.
        /// </summary>
        static IList<string> Intersect(IEnumerable<string> s1, IEnumerable<string> s2)
        {
            List<string> l = new List<string>();
            foreach (string s in s1)
            {
                if (s2.Contains(s)) l.Add(s);
            }

            return l;
        }


        /// <summary>
        /// True only when section has children and each child has a Receive in its reaction that
        /// IsEqual reports equal to part. A childless section yields false.
        /// </summary>
        static bool IsAllReceivePathsContainsSection(MetaTextLine section, MetaTextLine part)
        {
            if (section.Nodes.Count == 0) return false;

            foreach (MetaTextLine node in section.Nodes)
            {
                MetaTextLine rc = QueryReceiveFromReaction(node);
                if (rc == null) return false;
                if (!MetaTextLine.IsEqual(rc, part)) return false;
            }

            return true;
        }

        static void SimplifyMachine(MetaTextLine states)
        {
            List<KeyValuePair<MetaTextLine, MetaTextLine>> eq = new List<KeyValuePair<MetaTextLine, MetaTextLine>>();

            // сначала находим все реакции @es
            // потом находим пары эквивалентных
            // потом заменяем второй эквивалент

            do
            {
                eq.Clear();


                List<MetaTextLine> sels = new List<MetaTextLine>();
                foreach (MetaTextLine reaction in states.Nodes)
                {
                    if (reaction.Key.StartsWith("@es")) sels.Add(reaction);
                }

                // The cap of 100 bounds one pass; pairs left over are found again in the next
                // pass.
                for (int i = 0; i < sels.Count - 1 && eq.Count < 100; i++)
                {
                    for (int j = i + 1; j < sels.Count && eq.Count < 100; j++)
                    {
                        if (CompareStates(sels[i], sels[j]))
                        {
                            eq.Add(new KeyValuePair<MetaTextLine, MetaTextLine>(sels[i], sels[j]));
                        }
                    }
                }

                foreach (KeyValuePair<MetaTextLine, MetaTextLine> p in eq)
                {
                    // A state can be the second member of several pairs; RemoveNode succeeds only
                    // the first time, so its links are redirected once.
                    if (states.RemoveNode(p.Value))
                    {
                        System.Console.WriteLine("[AI] Удаление состояния {0}", p.Value.Key);

                        ChangeLinksTo(p.Value.Key, p.Key.Key, states);
                    }
                }


                sels.Clear();
            } while (eq.Count > 0);

        }


        /// <summary>
        /// Rewrites each section that CanStandartizeSection accepts into the "*" form. It adds an
        /// activator child with value "0" and moves every "?activator.X" condition under it as "X"
        /// with the same value. For example, "?activator.Kind : &lt;A&gt;" becomes "Kind :
        /// &lt;A&gt;" under the activator node.
        /// </summary>
        static bool SimplifyVerifySectionsType(MetaTextLine verify, string activator)
        {
            bool changed = false;

            foreach (MetaTextLine par in verify.Nodes)
            {
                if (CanStandartizeSection(par))
                {
                    MetaTextLine active = par.AddChildren(activator, "0");
                    // Removal is deferred to a list because removing from par.Nodes inside its own
                    // foreach would break the enumeration.
                    List<MetaTextLine> toRemove = new List<MetaTextLine>();

                    foreach (MetaTextLine child in par.Nodes)
                    {
                        if (child.Key.StartsWith("?activator."))
                        {
                            // Substring(11) strips the eleven-character "?activator." prefix.
                            active.AddChildren(child.Key.Substring(11), child.KeyValue);
                            toRemove.Add(child);
                        }
                    }

                    par.RemoveNodes(toRemove);
                    par.KeyValue = "*";
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Acts only on a Verify with more than one section, and only when every "*" section has
        /// the activator node. The last section is removed if it is "*" and either has no children
        /// or holds just the activator with value "1". At most one section is removed, and the
        /// return value reports whether it was.
        /// </summary>
        static bool RemoveRedundantVerifySections(MetaTextLine verify, string activator)
        {
            List<MetaTextLine> toRemove = new List<MetaTextLine>();

            if (verify.Nodes.Count > 1)
            {
                foreach (MetaTextLine child in verify.Nodes)
                {
                    if (child.KeyValue == "*")
                    {
                        if (child.QueryNode(activator) == null) return false;
                    }
                }

                for (int i = 0; i < verify.Nodes.Count; i++)
                {
                    MetaTextLine child = verify.Nodes[i];
                    if (child.KeyValue == "*")
                    {
                        // Because && binds tighter than ||, this reads as a lone activator node
                        // with value "1", or else no children at all.
                        if (child.NodesCount == 1 && child.Nodes[0].Key == activator && child.Nodes[0].KeyValue == "1" ||
                            child.NodesCount == 0)
                        {
                            if (i == verify.Nodes.Count - 1) toRemove.Add(child);
                        }

                    }
                }

                verify.RemoveNodes(toRemove);

            }

            return toRemove.Count > 0;
        }

        /// <summary>
        /// Accepts a "-" section whose children are all keywords or leaf "?activator." conditions.
        /// A "-" section with no children qualifies.
        /// </summary>
        static bool CanStandartizeSection(MetaTextLine section)
        {
            if (section.KeyValue != "-") return false;

            foreach (MetaTextLine child in section.Nodes)
            {
                if (!H.IsKeyword(child.Key) && (!child.Key.StartsWith("?activator.") || child.Nodes.Count != 0)) return false;
            }

            return true;
        }

        /// <summary>
        /// Splits a handler into two. vh is a renamed clone with Receive stripped from every
        /// section's Send or Raise. vhs is a new handler that takes v itself as a child, without
        /// cloning it. The activators found in v's sections label the link that MakeChainInMachine
        /// makes from handler through vh to vhs. handler must have a Verify node.
        /// </summary>
        static IEnumerable<MetaTextLine> DisjoinReceiveFromHandler(MetaTextLine handler, MetaTextLine v, MetaTextLine machine)
        {
            List<MetaTextLine> disjoinds = new List<MetaTextLine>();

            MetaTextLine vh = handler.Clone();
            vh.Key = QueryNewHandlerName();


            MetaTextLine verifyAlt = vh.QueryNode("Verify");
            RemoveReceiveFromReactionsInAllSections(verifyAlt);

            MetaTextLine vhs = new MetaTextLine(0, "H : 2");
            vhs.Key = QueryNewHandlerName();
            vhs.AddChildren(v);

            System.Console.WriteLine("[AI] Disjoining {0} to {1} -> {2}", handler.Key, vh.Key, vhs.Key);

            HashSet<string> receives = new HashSet<string>();
            foreach (MetaTextLine vh2 in v.Nodes)
            {
                foreach (string s in H.FindActivatorsInSection(vh2))
                    receives.Add(s);
            }

            MakeChainInMachine(machine, handler.Key, vh.Key, vhs.Key, receives);

            disjoinds.Add(vh);
            disjoinds.Add(vhs);

            return disjoinds;
        }

        /// <summary>
        /// Each section must contain a Send node, or failing that a Raise node. Its Receive child
        /// is removed.
        /// </summary>
        static void RemoveReceiveFromReactionsInAllSections(MetaTextLine verify)
        {
            foreach (MetaTextLine section in verify.Nodes)
            {
                MetaTextLine send = section.QueryNode("Send") ?? section.QueryNode("Raise");
                send.RemoveNode("Receive");
            }

        }


        /// <summary>
        /// Проверить, что во вслех секциях один тот же активатор.
        /// если так, то создать новый спец-хэндлер для каждого кейса.
        /// "-" не обрабатывать
        /// </summary>
        static MetaTextLine CanReceiveBeDisjoined(MetaTextLine h)
        {
            MetaTextLine verify = h.QueryNode("Verify");
            if (verify == null) return null;
            if (verify.Nodes.Count == 0)
            {
                System.Console.WriteLine("[FATAL] Error in handler {0}", h.Key);
                return null;
            }

            List<MetaTextLine> mainReceives = new List<MetaTextLine>();
            MetaTextLine mainReceive;

            foreach (MetaTextLine n in verify.Nodes)
            {
                if (n.Key == "Default") return null;

                mainReceive = QueryReceiveFromReaction(n);
                if (mainReceive == null) return null;

                foreach (MetaTextLine n2 in mainReceive.Nodes)
                {
                    if (n2.Key == "Default") return null;
                    if (n2.KeyValue == "-") return null;
                }

                mainReceives.Add(mainReceive);
            }

            MetaTextLine final = new MetaTextLine(0, "Verify");

            int i = 0;

            foreach (MetaTextLine reaction in mainReceives)
            {

                // The snapshot is taken before each receive's sections are added, so sections of
                // the same receive are never compared with each other.
                MetaTextLine idxRankSubset = final.Clone();

                foreach (MetaTextLine sect in reaction.Nodes)
                {
                    if (i == 0)
                    {
                        final.AddChild(sect);
                    }
                    else
                    {
                        // Each section gets a fresh copy of the snapshot, so whatever
                        // DetectSectionsConflict does to its first argument does not carry over to
                        // the next section.
                        MetaTextLine rSubSet = idxRankSubset.Clone();

                        bool changed;
                        if (DetectSectionsConflict(rSubSet, sect, out changed)) return null;

                        if (changed)
                        {
                            MetaTextLine sect2 = sect.Clone();
                            sect2.Key = Refactor.QueryNextSectionIndex(final);
                            final.AddChildren(sect2);
                        }
                    }
                }

                i++;
            }

            SortSections(final);

            return final;
        }

        /// <summary>
        /// Moves every section with an activator ending in ".Default" to the end. Each moved
        /// section is re-added under a new index from QueryNextSectionIndex, and moved sections
        /// keep their relative order.
        /// </summary>
        static void SortSections(MetaTextLine unified)
        {
            List<MetaTextLine> lines = new List<MetaTextLine>();


            foreach (MetaTextLine l in unified.Nodes)
            {
                IEnumerable<string> list = H.FindActivatorsInSection(l);
                foreach (string s in list) if (s.EndsWith(".Default")) { lines.Add(l); break; }
            }

            foreach (MetaTextLine l in lines)
            {
                unified.RemoveNode(l.Key);
                // Each moved section has its Parent cleared after its key is removed and before it
                // is re-added under a new index.
                l.Parent = null;
            }

            foreach (MetaTextLine l in lines)
            {
                l.Key = Refactor.QueryNextSectionIndex(unified);
                unified.AddChildren(l);
            }

        }


    }
}
