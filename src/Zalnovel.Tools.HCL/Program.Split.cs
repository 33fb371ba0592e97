/*
 * Rewrites a state-machine tree of MetaTextLine nodes so that handlers become smaller. A machine's
 * States hold Transitions whose nodes carry a Handler child naming a handler by key. The methods
 * clone or cut a handler, append the new handlers under the handlers node, and point the matching
 * Handler references at them. Where a send and its receive are split apart, each affected
 * transition is redirected to a fresh state named "@es" plus FGeneratedHandlersCount, and new
 * transitions lead from there back to the transition's old value. FNewHandlers caches generated
 * handler names for one pass and is cleared at the start of each top-level method, so repeated
 * transitions reuse one handler. A separate group rewrites "?activator." references, either by
 * substituting stored values or by mapping them to hashed local variable names.
 */
using System;
using System.Collections.Generic;
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Refactoring;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace Zalnovel.Tools.HCL
{
    public partial class Program
    {
        /// <summary>
        /// Rewrites one expression by replacing activator references with values from store's child
        /// nodes, and recurses into "&lt;op:args&gt;" forms. newval always receives a value. The
        /// result is true when a substitution was made, or when a rebuilt bracket form differs from
        /// the input text.
        /// </summary>
        private static bool TransformExpression(string expr, MetaTextLine store, out string newval)
        {
            // Empty or null input yields an empty string and false.
            if (String.IsNullOrEmpty(expr))
            {
                newval = "";
                return false;
            }

            // Each child of store pairs a key with a replacement value. The first child whose key
            // matches wins, so the order of store decides between overlapping keys.
            foreach (var l in store.Nodes)
            {
                // Exact match after trimming: "?activator.pos" with a child keyed pos replaces the
                // whole expression with that child's value.
                if (expr.Trim() == "?activator." + l.Key)
                {
                    newval = l.KeyValue;
                    return true;
                }
                if (expr.Trim().StartsWith("?activator." + l.Key + "."))
                {
                    // The prefix "?activator." is 11 characters, so skipping Key.Length + 11 keeps
                    // the member path. For example, "?activator.pos.x" with key pos and value "?v"
                    // becomes "?v.x".
                    newval = l.KeyValue + expr.Trim().Substring(l.Key.Length + 11);
                    return true;
                }
            }

            // A bracketed form is split into an operator before the first colon and an argument
            // list after it. A colon at index 0, or no colon at all, leaves the expression
            // unchanged.
            if (expr.StartsWith("<") && expr.EndsWith(">"))
            {
                var p = expr.IndexOf(':');
                if (p > 0)
                {
                    var op = expr.Substring(1, p - 1);
                    // The slice drops the colon and the closing bracket, and ParseInstructions
                    // turns the rest into arguments. Each argument is transformed recursively and
                    // kept as is when no substitution applies.
                    var str = ParseInstructions(expr.Substring(p + 1, expr.Length - p - 2));
                    var news = "<" + op + ":";
                    foreach (var s in str)
                    {
                        string t;
                        if (!TransformExpression(s, store, out t)) t = s;
                        news += t;
                        news += ",";
                    }
                    // Removes the comma left after the last argument; with no arguments the form
                    // keeps its colon, as in "<op:>".
                    if (news.EndsWith(","))
                    {
                        news = news.Substring(0, news.Length - 1);
                    }
                    news += ">";
                    newval = news;
                    // Compares the rebuilt text rather than tracking a flag, so the result is true
                    // only when the rebuilt string differs from the original.
                    return newval != expr;
                }
            }

            // Anything else passes through unchanged with false.
            newval = expr;
            return false;
        }

        /// <summary>
        /// Derives a name as the lowercase hex of the input's MD5 hash, so the same input always
        /// gives the same name.
        /// </summary>
        private static string MakeLocalVariableName(string varname)
        {
            // Encoding.ASCII turns characters outside ASCII into '?', so inputs that differ only
            // in such characters hash the same.
            var aData = Encoding.ASCII.GetBytes(varname);
            using MD5 md5 = new MD5CryptoServiceProvider();
            var endData = md5.ComputeHash(aData);
            string r = "";
            foreach (var b in endData)
            {
                // Each byte gives two hex digits, so the result is 32 characters long.
                r += b.ToString("x2");
            }
            return r;
        }
        /// <summary>
        /// Walks a code tree and replaces "?activator.name" values with local variable names kept
        /// in tostore, keyed by name. depth counts levels from the first call. New mappings are
        /// created only above depth 3, while deeper nodes only reuse mappings already made.
        /// </summary>
        private static void RemoveActivatorInCodeTree(MetaTextLine l, Dictionary<string, string> tostore, int depth)
        {
            // Only the trimmed value is tested, and a match replaces the node's whole value.
            var e = l.KeyValue.Trim();
            if (e.StartsWith("?activator."))
            {
                // Skips the 11-character prefix, so "?activator.count" gives n = "count"; a dotted
                // path such as "a.b" is kept whole as the key here.
                var n = e.Substring(11);
                if (!String.IsNullOrEmpty(n))
                {
                    // At depth 3 or more an unseen name is left as it is, since no mapping exists
                    // for it.
                    if (!tostore.ContainsKey(n) && depth < 3)
                    {
                        // The local name is "?" followed by the hash of the fixed prefix plus the
                        // name, so equal names map to equal locals.
                        var lname = "?" + MakeLocalVariableName("gvHCL" + n);
                        tostore.Add(n, lname);
                    }

                    // Rechecks the dictionary because the add above may have been skipped by the
                    // depth limit.
                    if (tostore.ContainsKey(n)) l.KeyValue = tostore[n];
                }
            }
            else if (e.Contains("?activator.") && e.StartsWith("<") && e.EndsWith(">"))
            {
                //Ищем в выражениях присваивания
                var p = e.IndexOf(':');
                // A value in the bracketed form is rebuilt by CompressLambda, which replaces the
                // activator arguments inside it.
                if (p > 0)
                    l.KeyValue = CompressLambda(tostore, depth, e, p);
            }
            // Children are visited one level deeper after the node itself, whether or not the node
            // changed.
            foreach (var n in l.Nodes)
            {
                RemoveActivatorInCodeTree(n, tostore, depth + 1);
            }
        }

        /// <summary>
        /// Rebuilds a "&lt;op:args&gt;" string from expression, where k is the index of its first
        /// colon, and replaces each "?activator.name" argument with its local variable name from
        /// tostore. Unlike RemoveActivatorInCodeTree, it adds mappings at any depth and skips
        /// dotted names. depth is passed unchanged to nested forms.
        /// </summary>
        private static string CompressLambda(IDictionary<string, string> tostore, int depth, string expression, int k)
        {
            var op = expression.Substring(1, k - 1);
            var str = ParseInstructions(expression.Substring(k + 1, expression.Length - k - 2));
            var news = "<" + op + ":";
            foreach (var e in str)
            {
                if (e.StartsWith("?activator."))
                {
                    var n = e.Substring(11);
                    // Only simple names get a local: "?activator.x" is mapped, while
                    // "?activator.x.y" and a bare "?activator." are copied unchanged.
                    if (!String.IsNullOrEmpty(n) && !n.Contains("."))
                    {

                        if (!tostore.ContainsKey(n))
                        {
                            var lname = "?" + MakeLocalVariableName("gvHCL" + n);
                            tostore.Add(n, lname);
                        }

                        if (tostore.ContainsKey(n)) news += tostore[n];
                        else news += e;
                    }
                    else
                        news += e;
                }
                else
                {
                    // Nested bracketed arguments that still mention an activator are rebuilt
                    // recursively with the same dictionary, so a name gets the same local at every
                    // level.
                    if (e.Contains("?activator.") && e.StartsWith("<") && e.EndsWith(">"))
                    {
                        //Ищем в выражениях присваивания
                        var p = e.IndexOf(':');
                        if (p > 0)
                            news += CompressLambda(tostore, depth, e, p);
                        else
                            news += e;
                    }
                    else
                        news += e;
                }
                news += ",";
            }
            // Strips the trailing comma; an empty argument list leaves "<op:>".
            if (news.EndsWith(","))
            {
                news = news.Substring(0, news.Length - 1);
            }
            news += ">";
            return news;
        }
        #region SimplifyVerifyHandler

        /// <summary>
        /// Points every Handler reference to handler at a copy built by
        /// RegenerateHandlerWithDefault for the transition's key. Transitions with the same
        /// activator share one new handler through the FNewHandlers cache, which is cleared here.
        /// </summary>
        private static void SimplifyVerifyHandlerWithDefault(MetaTextLine handler, MetaTextLine handlers, MetaTextLine machine)
        {
            FNewHandlers.Clear();
            MetaTextLine states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (MetaTextLine state in states.Nodes)
                {
                    MetaTextLine transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (MetaTextLine tr in transitions.Nodes)
                        {
                            MetaTextLine h = tr.QueryNode("Handler");
                            if (h != null)
                            {
                                if (h.KeyValue == handler.Key)
                                {
                                    h.KeyValue = RegenerateHandlerWithDefault(handlers, handler, tr.Key);
                                    // FixParents runs after each regeneration because the new
                                    // handler was just appended under handlers.
                                    FixParents(handlers);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Trims a handler whose single Verify has exactly one reaction with two children and a
        /// value other than "-". A childless child that is not Send, Raise, Set or Continue is
        /// removed. When both children qualify, the last one found is removed.
        /// </summary>
        private static void TrySimplifyVerify(MetaTextLine h)
        {
            if (h.Nodes.Count != 1) return;
            if (h.Nodes[0].Key != "Verify") return;
            if (h.Nodes[0].Nodes.Count != 1) return;
            var l = h.Nodes[0].Nodes[0];
            if (l.KeyValue == "-") return;
            if (l.Nodes.Count != 2) return;

            MetaTextLine default_node = null;
            for (int i = 0; i != l.Nodes.Count; i++)
            {
                if (l.Nodes[i].Key != "Send" && l.Nodes[i].Key != "Raise" && l.Nodes[i].Key != "Set" && l.Nodes[i].Key != "Continue")
                    if (l.Nodes[i].Nodes.Count == 0)
                        default_node = l.Nodes[i];
            }
            if (default_node != null)
            {
                l.RemoveNode(default_node);
            }
        }
        private static void SimplifyVerifyHandler(MetaTextLine handler, MetaTextLine handlers, MetaTextLine machine)
        {
            FNewHandlers.Clear();
            // Transitions are collected first and rewired after the scan, so new states are added
            // under States only once the loop over States has finished.
            List<MetaTextLine> parents = new List<MetaTextLine>();

            MetaTextLine states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (MetaTextLine state in states.Nodes)
                {
                    MetaTextLine transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (MetaTextLine tr in transitions.Nodes)
                        {
                            MetaTextLine h = tr.QueryNode("Handler");
                            if (h != null)
                            {
                                if (h.KeyValue == handler.Key)
                                {
                                    h.KeyValue = GetVerifySection(handlers, handler);
                                    parents.Add(tr);
                                }
                            }
                        }
                    }
                }
                foreach (var parent in parents)
                {
                    // Keeps the transition's current value, which is about to be replaced by the
                    // new state key, e.g. "@es7" when the counter is 7.
                    var oldHandlerInUse = parent.KeyValue;
                    var newState = "@es" + FGeneratedHandlersCount;
                    FGeneratedHandlersCount++;
                    parent.KeyValue = newState;
                    var newStateNode = states.AddNode(newState);
                    newStateNode.AddChildren("IsEndState", "False");
                    var newStateTransition = newStateNode.AddChildren("Transitions", "1");
                    newStateTransition.AddChildren("Kernel.Shift", oldHandlerInUse);
                    // The receive handler is cached under the original key plus "V", so every
                    // rewired transition reuses one copy.
                    var handlerName = GetVerifyReceiveSection(handlers, handler);
                    var activators = GetVerifyReceiveActivatorsSection(handler);
                    foreach (var act in activators)
                    {
                        var newTransition = newStateTransition.AddChildren(act, oldHandlerInUse);
                        newTransition.AddChildren("Handler", handlerName);
                    }
                }
            }
        }

        /// <summary>
        /// Collects activators from the Receive under the first reaction of the handler's first
        /// node, skipping reactions whose value is "-". "Default" is added when that Receive has a
        /// Default child, and the HashSet removes duplicates across reactions.
        /// </summary>
        private static IEnumerable<string> GetVerifyReceiveActivatorsSection(MetaTextLine handler)
        {
            var result = new HashSet<string>();
            // Relies on the shape that CanSimplifyVerifyHandler checks: a Verify with one reaction
            // holding a Send with a Receive.
            MetaTextLine recv = handler.Nodes[0].Nodes[0].QueryNode("Send").QueryNode("Receive");
            foreach (var n in recv.Nodes)
            {
                if (n.KeyValue != "-")
                    result.UnionWith(H.FindActivatorsInSection(n));
            }
            if (recv.QueryNode("Default") != null) result.Add("Default");
            return result;
        }

        /// <summary>
        /// Builds the receive-only handler: a clone renamed through its Value, whose children are
        /// replaced by the Send's Receive section renamed to Verify, with kind "2".
        /// </summary>
        private static string GetVerifyReceiveSection(MetaTextLine handlers, MetaTextLine handler)
        {
            // The "V" suffix keeps this entry apart from the verify-part entry, which is stored
            // under the plain key in the same cache.
            if (FNewHandlers.ContainsKey(handler.Key + "V")) return FNewHandlers[handler.Key + "V"];

            var newhandler = handler.Clone();
            // Assigning Value in the "name : value" form gives the clone the new key that the code
            // reads back below.
            newhandler.Value = QueryNewHandlerName() + " : 2";

            handlers.AddChildren(newhandler);
            // Receive is taken from the clone before Clear, then attached again as the only child.
            MetaTextLine ver = newhandler.Nodes[0].Nodes[0].QueryNode("Send").QueryNode("Receive");
            newhandler.Clear();
            newhandler.AddChildren(ver);
            ver.Key = "Verify";
            FNewHandlers.Add(handler.Key + "V", newhandler.Key);
            return newhandler.Key;
        }

        /// <summary>
        /// Builds the verify-part handler: a clone that keeps the original kind "1" and otherwise
        /// uses "2", with Receive removed from the Send of its first reaction. The result is cached
        /// under the original key.
        /// </summary>
        private static string GetVerifySection(MetaTextLine handlers, MetaTextLine handler)
        {
            if (FNewHandlers.ContainsKey(handler.Key)) return FNewHandlers[handler.Key];

            var newhandler = handler.Clone();
            if (handler.KeyValue != "1")
                newhandler.Value = QueryNewHandlerName() + " : 2";
            else
                newhandler.Value = QueryNewHandlerName() + " : 1";
            // Reports each extracted handler on the console.
            Console.WriteLine("[AI] Выделение секции verify в {0}", newhandler.Key);
            handlers.AddChildren(newhandler);
            newhandler.Nodes[0].Nodes[0].QueryNode("Send").RemoveNode("Receive");
            FNewHandlers.Add(handler.Key, newhandler.Key);
            return newhandler.Key;
        }

        /// <summary>
        /// Accepts only a handler whose single child is Verify with exactly one reaction, no Ignore
        /// under Verify, a Send with a Receive in that reaction, and no Continue in it. This is the
        /// shape that SimplifyVerifyHandler's helpers index into directly.
        /// </summary>
        private static bool CanSimplifyVerifyHandler(MetaTextLine l)
        {
            if (l.Nodes.Count != 1) return false;
            if (l.Nodes[0].Key != "Verify") return false;
            if (l.Nodes[0].Nodes.Count != 1) return false;
            if (l.Nodes[0].QueryNode("Ignore") != null) return false;
            if (l.Nodes[0].Nodes[0].QueryNode("Send") == null) return false;
            if (l.Nodes[0].Nodes[0].QueryNode("Send").QueryNode("Receive") == null) return false;
            // With one reaction, this loop checks just that reaction for a Continue child.
            foreach (var n in l.Nodes[0].Nodes)
            {
                if (n.QueryNode("Continue") != null) return false;
            }
            return true;
        }

        /// <summary>
        /// Redirects every Handler reference equal to toRemove to newHandler across all states; the
        /// handler node itself stays in place.
        /// </summary>
        private static void ChangeHandlerTo(MetaTextLine machine, string newHandler, string toRemove)
        {
            MetaTextLine states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (MetaTextLine state in states.Nodes)
                {
                    MetaTextLine transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (MetaTextLine tr in transitions.Nodes)
                        {
                            MetaTextLine ref_to_handler = tr.QueryNode("Handler");
                            if (ref_to_handler != null)
                            {
                                if (ref_to_handler.KeyValue == toRemove)
                                    ref_to_handler.KeyValue = newHandler;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Treats two handlers as equal when value and child count match and each child of h1 has a
        /// child with the same key in h2 that MetaTextLine.IsEqual accepts. Children are matched by
        /// key, so their order does not matter.
        /// </summary>
        private static bool CompareHandlers(MetaTextLine h1, MetaTextLine h2)
        {
            if (h1.Nodes.Count != h2.Nodes.Count || h1.KeyValue != h2.KeyValue) return false;
            foreach (var l in h1.Nodes)
            {
                var l2 = h2.QueryNode(l.Key);
                if (l2 == null || !MetaTextLine.IsEqual(l, l2))
                    return false;
            }
            return true;
        }
        #endregion
        #region SimplifyHandler

        private static void SimplifyHandler(MetaTextLine handler, MetaTextLine handlers, MetaTextLine machine)
        {
            FNewHandlers.Clear();
            List<MetaTextLine> parents = new List<MetaTextLine>();

            MetaTextLine states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (MetaTextLine state in states.Nodes)
                {
                    MetaTextLine transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (MetaTextLine tr in transitions.Nodes)
                        {
                            MetaTextLine h = tr.QueryNode("Handler");
                            if (h != null)
                            {
                                if (h.KeyValue == handler.Key)
                                {
                                    h.KeyValue = GetSendSection(handlers, handler);
                                    FixParents(handlers);
                                    // Rewiring waits until the scan over States has finished,
                                    // since it adds states to that collection.
                                    parents.Add(tr);
                                }
                            }
                        }
                    }
                }
                foreach (var parent in parents)
                {
                    var oldHandlerInUse = parent.KeyValue;
                    var newState = "@es" + FGeneratedHandlersCount;
                    FGeneratedHandlersCount++;
                    parent.KeyValue = newState;
                    var newStateNode = states.AddNode(newState);
                    newStateNode.AddChildren("IsEndState", "False");
                    var newStateTransition = newStateNode.AddChildren("Transitions", "1");
                    newStateTransition.AddChildren("Kernel.Shift", oldHandlerInUse);
                    var handlerName = GetReceiveSection(handlers, handler);
                    var activators = GetReceiveActivatorsSection(handler);
                    foreach (var act in activators)
                    {
                        var newTransition = newStateTransition.AddChildren(act, oldHandlerInUse);
                        newTransition.AddChildren("Handler", handlerName);
                    }
                }
            }
        }

        /// <summary>
        /// Activators come from every reaction of the Receive under the first node, plus "Default"
        /// when that Receive has a Default child. Unlike the verify variant, reactions valued "-"
        /// are not skipped.
        /// </summary>
        private static IEnumerable<string> GetReceiveActivatorsSection(MetaTextLine handler)
        {
            var result = new HashSet<string>();
            MetaTextLine recv = handler.Nodes[0].QueryNode("Receive");
            foreach (var n in recv.Nodes)
            {
                result.UnionWith(H.FindActivatorsInSection(n));
            }
            if (recv.QueryNode("Default") != null)
                result.Add("Default");
            return result;
        }

        /// <summary>
        /// Send-only copy: keeps kind "1" and uses "2" otherwise, drops Receive from the first
        /// node, and caches the name under the handler key.
        /// </summary>
        private static string GetSendSection(MetaTextLine handlers, MetaTextLine handler)
        {
            if (FNewHandlers.ContainsKey(handler.Key)) return FNewHandlers[handler.Key];

            var newhandler = handler.Clone();
            if (handler.KeyValue != "1")
                newhandler.Value = QueryNewHandlerName() + " : 2";
            else
                newhandler.Value = QueryNewHandlerName() + " : 1";
            handlers.AddChildren(newhandler);
            newhandler.Nodes[0].RemoveNode("Receive");
            FNewHandlers.Add(handler.Key, newhandler.Key);
            return newhandler.Key;
        }

        /// <summary>
        /// Receive-only copy: replaces the clone's children with its Receive section renamed
        /// Verify, and caches it under key plus "V" so it does not collide with the send-only copy.
        /// </summary>
        private static string GetReceiveSection(MetaTextLine handlers, MetaTextLine handler)
        {
            if (FNewHandlers.ContainsKey(handler.Key + "V")) return FNewHandlers[handler.Key + "V"];

            var newhandler = handler.Clone();
            newhandler.Value = QueryNewHandlerName() + " : 2";
            handlers.AddChildren(newhandler);
            MetaTextLine ver = newhandler.Nodes[0].QueryNode("Receive");
            newhandler.Clear();
            newhandler.AddChildren(ver);
            ver.Key = "Verify";
            FNewHandlers.Add(handler.Key + "V", newhandler.Key);
            return newhandler.Key;
        }

        /// <summary>
        /// Accepts a handler with one Send or Raise node holding a Receive that has no Ignore child
        /// and no reaction with a Continue child.
        /// </summary>
        private static bool CanSimplifyHandler(MetaTextLine l)
        {
            if (l.Nodes.Count != 1) return false;
            if (l.Nodes[0].Key != "Send" && l.Nodes[0].Key != "Raise") return false;
            MetaTextLine recv = l.Nodes[0].QueryNode("Receive");
            if (recv == null || recv.QueryNode("Ignore") != null) return false;
            foreach (var n in recv.Nodes)
            {
                if (n.QueryNode("Continue") != null) return false;
            }
            return true;
        }

        #endregion
        #region SplitSendReceiveHandler

        private static bool SplitSendReceiveHandler(MetaTextLine handler, MetaTextLine handlers, MetaTextLine machine)
        {
            FNewHandlers.Clear();

            MetaTextLine states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (MetaTextLine state in states.Nodes)
                {
                    MetaTextLine transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (MetaTextLine tr in transitions.Nodes)
                        {
                            MetaTextLine h = tr.QueryNode("Handler");
                            if (h != null)
                            {
                                if (h.KeyValue == handler.Key)
                                {
                                    // GetFirstHandler has no cache, so each call appends a new
                                    // handler.
                                    h.KeyValue = GetFirstHandler(handlers, handler);
                                    var oldHandlerInUse = tr.KeyValue;

                                    var newState = "@es" + FGeneratedHandlersCount;
                                    FGeneratedHandlersCount++;
                                    // The old value was captured above, before the transition is
                                    // pointed at the new state.
                                    tr.KeyValue = newState;

                                    var newStateNode = states.AddNode(newState);

                                    var newStateTransition = newStateNode.AddChildren("Transitions", "1");
                                    newStateNode.AddChildren("IsEndState", "False");
                                    IEnumerable<string> receiveActivators;
                                    var handlerName = GetSecondHandler(handlers, handler, out receiveActivators);
                                    foreach (var a in receiveActivators)
                                    {
                                        var newTransition = newStateTransition.AddChildren(a, oldHandlerInUse);
                                        newTransition.AddChildren("Handler", handlerName);
                                    }
                                    // Both trees gained children, so parent links are refreshed
                                    // for each before returning.
                                    FixParents(handlers);
                                    FixParents(states);
                                    // FCounter counts successful splits.
                                    FCounter++;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Creates a handler of the original kind ("1" stays "1", anything else becomes "2") filled
        /// with copies of the handler's nodes stripped of Receive.
        /// </summary>
        private static string GetFirstHandler(MetaTextLine handlers, MetaTextLine handler)
        {
            MetaTextLine first_handler;
            if (handler.KeyValue != "1")
                first_handler = handlers.AddChildren(QueryNewHandlerName(), "2");
            else
                first_handler = handlers.AddChildren(QueryNewHandlerName(), "1");
            first_handler.AddRange(Extract1stSection(handler));
            return first_handler.Key;
        }

        /// <summary>
        /// Creates a kind "2" handler holding the Receive section as Verify, and returns the
        /// activators found in it. A Default reaction contributes the name "Default" instead of
        /// being searched.
        /// </summary>
        private static string GetSecondHandler(MetaTextLine handlers, MetaTextLine handler, out IEnumerable<string> activators)
        {
            MetaTextLine second_handler = handlers.AddChildren(QueryNewHandlerName(), "2");
            var receiveActivators = new HashSet<string>();
            var ac = ExtractReceiveSection(handler);
            second_handler.AddChildren(ac);
            foreach (var l in ac.Nodes)
            {
                if (l.Key == "Default") receiveActivators.Add("Default");
                else receiveActivators.UnionWith(H.FindActivatorsInSection(l));
            }
            activators = receiveActivators;
            return second_handler.Key;
        }

        /// <summary>
        /// Each top-level node is cloned before Receive is removed, so the original handler stays
        /// intact.
        /// </summary>
        private static List<MetaTextLine> Extract1stSection(MetaTextLine handler)
        {
            List<MetaTextLine> result = new List<MetaTextLine>();
            foreach (MetaTextLine l in handler.Nodes)
            {
                MetaTextLine sl = l.Clone();
                sl.RemoveNode("Receive");
                result.Add(sl);
            }
            return result;
        }

        /// <summary>
        /// Reads Receive from a Send directly under handler and returns a clone renamed Verify; a
        /// Raise node is not searched here.
        /// </summary>
        private static MetaTextLine ExtractReceiveSection(MetaTextLine handler)
        {
            MetaTextLine send = handler.QueryNode("Send");
            var result = send.QueryNode("Receive").Clone();
            result.Key = "Verify";
            return result;
        }
        #endregion
        /// <summary>
        /// Finds the first transition whose Handler names h and splits it with the five-argument
        /// overload, returning at once so h stays in handlers. When no transition names h, h is
        /// removed from handlers. When the machine has no States, nothing changes.
        /// </summary>
        private static void RemoveReceive(MetaTextLine h, MetaTextLine handlers, MetaTextLine machine)
        {
            MetaTextLine states = machine.QueryNode("States");
            if (states == null) return;
            {
                foreach (MetaTextLine state in states.Nodes)
                {
                    MetaTextLine transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (MetaTextLine tr in transitions.Nodes)
                        {
                            MetaTextLine h2 = tr.QueryNode("Handler");
                            if (h2 != null)
                            {
                                if (h.Key == h2.KeyValue)
                                {
                                    RemoveReceive(h, handlers, states, state, tr);
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            handlers.RemoveNode(h);
        }

        private static string NewState()
        {
            string newState = "@es" + FGeneratedHandlersCount;
            FGeneratedHandlersCount++;
            return newState;
        }

        /// <summary>
        /// Moves each reaction's Receive into a state of its own. The transition is sent to a new
        /// post-verify state, and its handler is replaced by a copy whose reactions raise a
        /// numbered Kernel.Pulse message or Kernel.Shift. The post-verify state routes Pulse i to a
        /// state whose transitions run reaction i's receive handler and lead to the transition's
        /// old value.
        /// </summary>
        private static void RemoveReceive(MetaTextLine h, MetaTextLine handlers, MetaTextLine states, MetaTextLine state, MetaTextLine transition)
        {
            var post_verify = states.AddChildren(NewState(), "");
            var post_verify_t = post_verify.AddChildren("Transitions", "1");
            post_verify.AddChildren("IsEndState", "False");
            var verify_section = h.QueryNode("Verify");
            var shiftNeeded = false;
            // i counts every Verify reaction, including those without Receive, so it lines up with
            // the numbering in RemoveReceiveSectionsFromHandler.
            var i = 0;
            if (verify_section != null)
            {
                foreach (var vers in verify_section.Nodes)
                {
                    var send_raise_section = vers.QueryNode("Send") ?? vers.QueryNode("Raise");
                    if (send_raise_section != null)
                    {
                        var receive_section = send_raise_section.QueryNode("Receive");
                        if (receive_section != null)
                        {
                            var after_receive = states.AddChildren(NewState(), "");
                            after_receive.AddChildren("IsEndState", "False");
                            var h_key = MakeHandlerFromReceive(handlers, receive_section);
                            // The D2 format pads to two digits: reaction 3 gives "Kernel.Pulse03",
                            // and reaction 12 gives "Kernel.Pulse12".
                            post_verify_t.AddChildren(string.Format("Kernel.Pulse{0:D2}", i), after_receive.Key);
                            var after_receive_t = after_receive.AddChildren("Transitions", "1");
                            // Activators are read back from the new handler's Verify, so every
                            // reaction of the receive section contributes.
                            var activators = FindHandlerActivators(handlers.QueryNode(h_key));

                            foreach (var activator in activators)
                            {
                                after_receive_t.AddChildren(activator, transition.KeyValue).AddChildren("Handler", h_key);
                            }
                        }
                        else shiftNeeded = true;
                    }
                    else shiftNeeded = true;
                    i++;
                }
                // One shared Kernel.Shift serves all reactions without Receive and leads straight
                // to the old value.
                if (shiftNeeded) post_verify_t.AddChildren("Kernel.Shift", transition.KeyValue);
                transition.KeyValue = post_verify.Key;
                // The handler is swapped last, after post-verify is complete; the original handler
                // h is not modified.
                transition.QueryNode("Handler").KeyValue = RemoveReceiveSectionsFromHandler(handlers, h);
            }
        }

        /// <summary>
        /// Copies the handler under a new name and walks its Verify reactions in order. Receive is
        /// removed from each Send or Raise, which then raises "Kernel.PulseNN" with NN the reaction
        /// index. A Send or Raise without Receive raises Kernel.Shift, and a reaction with neither
        /// gets a new Raise of Kernel.Shift.
        /// </summary>
        private static string RemoveReceiveSectionsFromHandler(MetaTextLine handlers, MetaTextLine handler)
        {
            var n = handler.Clone();
            n.Key = QueryNewHandlerName();
            var v = n.QueryNode("Verify");
            var i = 0;
            // Expects a Verify node; RemoveReceive calls this only when one exists.
            foreach (var vers in v.Nodes)
            {
                var sr = vers.QueryNode("Send") ?? vers.QueryNode("Raise");
                if (sr != null)
                {
                    var r = sr.QueryNode("Receive");
                    if (r != null)
                    {
                        sr.RemoveNode(r);
                        AddRaiseToReaction(vers, sr, string.Format("Kernel.Pulse{0:D2}", i));
                    }
                    else
                    {
                        AddRaiseToReaction(vers, sr, "Kernel.Shift");
                    }
                }
                else
                {
                    vers.AddChildren("Raise", "").AddChildren("Kernel.Shift", "1");
                }
                i++;
            }
            handlers.AddChildren(n);
            return n.Key;
        }

        /// <summary>
        /// Appends msg to a reaction. For Raise, msg becomes a child with value "1". For a Send
        /// with an empty value, a new indexed section addressed to H.Registers.Self carries msg.
        /// For a Send with a value, the old Send moves under a new Send as section "01", and a
        /// section "02" to H.Registers.Self carries msg. Other keys are ignored.
        /// </summary>
        private static void AddRaiseToReaction(MetaTextLine section, MetaTextLine reaction, string msg)
        {
            switch (reaction.Key)
            {
                case "Send":
                    if (string.IsNullOrEmpty(reaction.KeyValue))
                    {
                        // Refactor.QueryNextSectionIndex supplies the key of the next section, so
                        // the new one follows the existing ones.
                        reaction.AddChildren(Refactor.QueryNextSectionIndex(reaction), H.Registers.Self).AddChildren(msg, "1");
                    }
                    else
                    {
                        // The Send is detached before it is renamed and nested under the new Send
                        // as a child.
                        section.RemoveNode(reaction);
                        var s = section.AddChildren("Send", "");
                        reaction.Key = "01";
                        s.AddChildren(reaction);
                        s.AddChildren("02", H.Registers.Self).AddChildren(msg, "1");
                    }
                    break;
                case "Raise":
                    reaction.AddChildren(msg, "1");
                    break;
            }
        }

        /// <summary>
        /// Unions the activators of every reaction under the handler's Verify. The handler must
        /// have a Verify node, which MakeHandlerFromReceive provides.
        /// </summary>
        private static HashSet<string> FindHandlerActivators(MetaTextLine handler)
        {
            var activators = new HashSet<string>();
            var receive_section = handler.QueryNode("Verify");
            foreach (var n in receive_section.Nodes)
            {
                activators.UnionWith(H.FindActivatorsInSection(n));
            }
            return activators;
        }

        /// <summary>
        /// Appends a kind "2" handler whose only child is a clone of section renamed Verify, and
        /// returns the new name.
        /// </summary>
        private static string MakeHandlerFromReceive(MetaTextLine handlers, MetaTextLine section)
        {
            var name = QueryNewHandlerName();
            var newhandler = handlers.AddChildren(name, "2");
            var s = section.Clone();
            s.Key = "Verify";
            newhandler.AddChildren(s);
            return name;
        }

        #region Split

        /// <summary>
        /// Splits a handler by activator, where handler.Value is a set of activators. A transition
        /// whose key is in that set gets a copy trimmed to that activator. Other transitions get
        /// the overload that also takes the set. Results are cached by activator in FNewHandlers.
        /// </summary>
        private static void SplitHandler(KeyValuePair<MetaTextLine, HashSet<string>> handler, MetaTextLine handlers, MetaTextLine machine)
        {
                FNewHandlers.Clear();
                MetaTextLine states = machine.QueryNode("States");
                if (states != null)
                {
                    foreach (MetaTextLine state in states.Nodes)
                    {
                        MetaTextLine transitions=state.QueryNode("Transitions");
                        if (transitions != null)
                        {
                            foreach (MetaTextLine t in transitions.Nodes)
                            {
                                MetaTextLine h = t.QueryNode("Handler");
                                if (h != null)
                                {
                                    if (h.KeyValue == handler.Key.Key)
                                    {
                                        if (handler.Value.Contains(t.Key))
                                        {
                                            h.KeyValue = RegenerateHandler(handlers, handler.Key, t.Key);
                                        }
                                        else
                                        {
                                            h.KeyValue = RegenerateHandler(handlers, handler.Key, handler.Value, t.Key);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Parent links are refreshed once, after all regenerations.
                    FixParents(handlers);
                }
            }

        /// <summary>
        /// Gives each non-Default transition using handler a copy trimmed to its own activator;
        /// Default transitions keep the original handler.
        /// </summary>
        private static void SplitHandler(MetaTextLine handler, MetaTextLine handlers, MetaTextLine machine)
        {
            FNewHandlers.Clear();
            MetaTextLine states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (MetaTextLine state in states.Nodes)
                {
                    MetaTextLine transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (MetaTextLine t in transitions.Nodes)
                        {
                            MetaTextLine h = t.QueryNode("Handler");
                            if (h != null)
                            {
                                if (h.KeyValue == handler.Key)
                                {
                                    if (t.Key != "Default")
                                    {
                                        h.KeyValue = RegenerateHandler(handlers, handler, t.Key);
                                        FixParents(handlers);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the handler already built for this activator in the current pass, or else
        /// shrinks and then simplifies a fresh copy. The cache is keyed by activator alone, so each
        /// top-level split clears it before working on one handler.
        /// </summary>
        private static string RegenerateHandler(MetaTextLine handlers, MetaTextLine handler, string activator)
        {
            if (FNewHandlers.ContainsKey(activator)) return FNewHandlers[activator];

            MetaTextLine new_handler = ShrinkHandler(handlers, handler, activator);
            SimplifyVerify(new_handler, activator);
            return new_handler.Key;
        }

        /// <summary>
        /// Passes the toRemove set to the matching ShrinkHandler overload, and shares the
        /// activator-keyed cache with the other overloads.
        /// </summary>
        private static string RegenerateHandler(MetaTextLine handlers, MetaTextLine handler, HashSet<string> toRemove, string activator)
        {
            if (FNewHandlers.ContainsKey(activator)) return FNewHandlers[activator];

            MetaTextLine new_handler = ShrinkHandler(handlers, handler, toRemove, activator);
            SimplifyVerify(new_handler, activator);
            return new_handler.Key;
        }

        /// <summary>
        /// Builds the copy with ShrinkHandlerWithDefault, then simplifies it the same way.
        /// </summary>
        private static string RegenerateHandlerWithDefault(MetaTextLine handlers, MetaTextLine handler, string activator)
        {
            if (FNewHandlers.ContainsKey(activator)) return FNewHandlers[activator];

            MetaTextLine new_handler = ShrinkHandlerWithDefault(handlers, handler, activator);
            SimplifyVerify(new_handler, activator);
            return new_handler.Key;
        }

        /// <summary>
        /// Collapses a Verify with exactly one reaction. A Default reaction has its children moved
        /// up into the handler, and Verify is dropped. A reaction valued "*" with exactly two
        /// children is replaced by the child FindReaction picks. Other shapes are returned
        /// unchanged.
        /// </summary>
        private static MetaTextLine SimplifyVerify(MetaTextLine handler, string activator)
        {
            MetaTextLine verify_section = handler.QueryNode("Verify");
            if (verify_section != null)
            {
                if (verify_section.Nodes.Count == 1)
                {
                    if (verify_section.Nodes[0].Key == "Default")
                    {
                        handler.AddRange(verify_section.Nodes[0].Nodes);
                        handler.RemoveNode(verify_section);
                    }
                    else if (verify_section.Nodes[0].KeyValue == "*")
                    {
                        if (verify_section.Nodes[0].Nodes.Count != 2) return handler;
                        MetaTextLine tofind = FindReaction(verify_section.Nodes[0], activator);
                        handler.RemoveNode(verify_section);
                        handler.AddChildren(tofind);
                    }
                }
            }
            return handler;
        }

        /// <summary>
        /// Returns the first child whose key differs from activator, or null when all children
        /// match it. With children keyed "a" and "b" and activator "a", it returns "b".
        /// </summary>
        private static MetaTextLine FindReaction(MetaTextLine l, string activator)
        {
            foreach (MetaTextLine n in l.Nodes)
            {
                if (n.Key != activator) return n;
            }
            return null;
        }

        /// <summary>
        /// Builds a handler of the original kind holding a Verify that keeps only the reactions
        /// whose activators include activator. Each kept reaction loses its non-keyword children
        /// other than activator; for "Default", every reaction is kept and trimmed the same way.
        /// The result is registered in FNewHandlers under activator.
        /// </summary>
        private static MetaTextLine ShrinkHandler(MetaTextLine handlers, MetaTextLine handler, string activator)
        {
            MetaTextLine newHandler;
            if (handler.KeyValue != "1")
                newHandler = handlers.AddChildren(QueryNewHandlerName(), "2");
            else
                newHandler = handlers.AddChildren(QueryNewHandlerName(), "1");
            var verify = newHandler.AddNode("Verify");
            var verify_section = handler.QueryNode("Verify");
            if (verify_section != null)
            {
                foreach (var reaction in verify_section.Nodes)
                {
                    // H.FindActivatorsInSection decides relevance, so reactions that never mention
                    // the activator are left out of the copy.
                    if (activator == "Default" || H.FindActivatorsInSection(reaction).Contains(activator))
                    {
                        var n = reaction.Clone();
                        var rem = new List<MetaTextLine>();
                        foreach (var vr in n.Nodes)
                        {
                            if (!H.IsKeyword(vr.Key))
                                if (vr.Key != activator)
                                    rem.Add(vr);

                        }
                        // Removals are collected first and applied after the loop, since the loop
                        // iterates n.Nodes.
                        n.RemoveNodes(rem);
                        verify.AddChildren(n);
                    }
                }
            }
            // Dictionary.Add throws if the activator is already present; RegenerateHandler
            // prevents this by checking the cache first.
            FNewHandlers.Add(activator, newHandler.Key);

            return newHandler;
        }

        #endregion
    }
}
