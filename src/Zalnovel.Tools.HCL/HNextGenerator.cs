/*
 * Translates a tree of MetaTextLine handler definitions into text for a stack-based assembly
 * language, with one "function" per handler. ConvertHandler resets the per-handler static state
 * and dispatches on the handler's KeyValue to the fast-raise, verify or send converter. Each
 * converter pops the incoming message into slot $00 and appends "local N" once generation has
 * counted the slots it used. The Generate* helpers append Store, Set, Send and Raise blocks in
 * that order, and Convert turns every value text (register, activator path, index expression,
 * lambda call or literal) into push code. Temporary slots, argument caches and one-of labels live
 * in static fields shared by all instances, while message registration and send labels belong to
 * each instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalnovel.Core;
using Zalnovel.Model;

namespace Zalnovel.Tools.HCL {
    internal class HNextGenerator {
        /// <summary>
        /// Mapping paths collected from "g" lambdas; an entry's position is the id emitted by
        /// "convert". They are static, so ids and the index written by GetDfsIndex are shared by
        /// every generator and are not cleared per handler.
        /// </summary>
        public static List<string> FMappings = new List<string>();

        /// <summary>
        /// Lookup from "dfs.mapping" to its id in FMappings, so a repeated mapping reuses its first
        /// id.
        /// </summary>
        public static Dictionary<string, int> FMappingsIndex = new Dictionary<string, int>();
        /// <summary>
        /// True when the current handler's KeyValue is odd; then the activator is the incoming
        /// message in $00 rather than the Activator register.
        /// </summary>
        private static bool FIsActivator;
        /// <summary>
        /// Key of the handler's parent, used in Convert to qualify undotted lambda calls.
        /// </summary>
        private static string FMachineNamespace;

        /// <summary>
        /// Next free local slot number. It is incremented for $00 and for every temporary peeked
        /// slot, and is written as the "local" count after the body is generated.
        /// </summary>
        private static int FCounter;
        /// <summary>
        /// Fixed register names in the same "#NN" form that ConvertRegisterName produces; Self is
        /// the target of Raise and fast-raise sends, and Activator holds a saved activator message.
        /// </summary>
        public static string Self = "#25";
        public static string Activator = "#26";

        public int RegistersMax { get; set; }

        public DataSegment Data = new DataSegment();
        public MessagesSegment Messages = new MessagesSegment();
        public CodeSegment Code = new CodeSegment();

        /// <summary>
        /// Numbers the lSS labels in GenerateSend. ConvertHandler does not reset this instance
        /// field, so labels stay unique across all handlers converted by one generator.
        /// </summary>
        private int FSends = 0;

        /// <summary>
        /// Example: QueryMappingId("A", "m") on an empty table stores "A/Mappings/m" and returns 0;
        /// a second call with the same pair returns 0 without adding anything.
        /// </summary>
        private static int QueryMappingId(string dfs, string mapping) {
            var k = dfs + "." + mapping;
            if (FMappingsIndex.TryGetValue(k, out var id))
                return id;
            id = FMappings.Count;
            FMappingsIndex.Add(k, id);
            FMappings.Add(dfs + "/Mappings/" + mapping);
            return id;
        }

        /// <summary>
        /// Must be called for each handler: it resets the slot counter and argument caches, and
        /// sets the namespace and activator flag that Convert and InsertSendTo read. IsActivator
        /// parses KeyValue as an int, so a non-numeric KeyValue throws before the dispatch.
        /// </summary>
        public string ConvertHandler(MetaTextLine handler) {
            FMachineNamespace = handler.Parent.Key;
            FCounter = 0;
            FIsActivator = IsActivator(handler);
            FIndex.Clear();
            FIndexCopy.Clear();
            switch (handler.KeyValue) {
                case "1":
                    return ConvertFastRaiseHandler(handler);
                case "2":
                case "3":
                case "66":
                case "19":
                case "35":
                case "67":
                    return ConvertVerifyHandler(handler);
                default:
                    return ConvertSendHandler(handler);
            }
        }

        /// <summary>
        /// Sends every child of the handler to Self in order; the body has only $00 and no Store,
        /// Set or Send blocks.
        /// </summary>
        private string ConvertFastRaiseHandler(MetaTextLine handler) {
            var text = "function " +
                       handler.Key +
                       "\n";

            // Reserves slot $00 for the incoming message popped on the next line.
            ++FCounter;
            var code = "  pop\t$00\n";
            foreach (MetaTextLine message in handler.Nodes) {
                code = InsertSendTo(code, Self, message);
                code += "  send\n";
            }
            code += "  end\n";
            text +=
                $"  local\t{FCounter}\n";
            return text + code;
        }

        /// <summary>
        /// Builds the default handler: an optional activator save, then the Store, Set, Send and
        /// Raise blocks, then end. Registers written by Store are visible to the Set, Send and
        /// Raise code that follows.
        /// </summary>
        public string ConvertSendHandler(MetaTextLine handler) {
            var text = "function " +
                       handler.Key +
                       "\n";
            ++FCounter;
            var code = "  pop\t$00\n";
            var store = handler.QueryNode("Store");
            // A Store with KeyValue "1" copies the incoming message into the Activator register
            // before any argument is read.
            if (store != null && store.KeyValue == "1") {
                code += "  push\t$00\n";
                code +=
                    $"  pop\t{Activator}\n";
            }
            GenerateStore(handler, ref code);
            GenerateSet(handler, ref code);
            GenerateSend(handler, ref code);
            GenerateRaise(handler, ref code);
            code += "  end\n";
            // The local count is written only now because temporaries are allocated while the body
            // is generated.
            text +=
                $"  local\t{FCounter}\n";
            return text + code;
        }

        /// <summary>
        /// Sends each Raise child to Self; a missing Raise node adds nothing.
        /// </summary>
        void GenerateRaise(MetaTextLine handler, ref string code) {
            var raise = handler.QueryNode("Raise");
            if (raise != null) {
                foreach (MetaTextLine message in raise.Nodes) {
                    code = InsertSendTo(code, Self, message);
                    code = code + "  send\n";
                }
            }
        }

        /// <summary>
        /// Without a Send value, each child is a section whose KeyValue is a target spec split on
        /// commas. One part sends to that target. Three parts evaluate parts[2] and use njump to
        /// skip the send when it fails. Two parts emit only the label. With a Send value, every
        /// child is sent to that one target.
        /// </summary>
        void GenerateSend(MetaTextLine handler, ref string code) {
            var send = handler.QueryNode("Send");
            if (send != null) {
                if (string.IsNullOrEmpty(send.KeyValue)) {
                    foreach (MetaTextLine section in send.Nodes) {
                        foreach (MetaTextLine message in section.Nodes) {
                            // Each message gets its own label, so a failed condition jumps to the
                            // next message's label, FSends + 1. Example: a section of two messages
                            // starting at FSends 0 yields lSS00, lSS01 and a closing lSS02,
                            // leaving FSends at 3.
                            code = code + $"lSS{FSends:D2}:\n";
                            var parts = section.KeyValue.Split(',');
                            switch (parts.Length) {
                                case 1:
                                    code = InsertSendTo(code, section.KeyValue, message);
                                    code = code + "  send\n";
                                    break;
                                case 2:
                                    break;
                                case 3:
                                    code += Convert(parts[2].Trim());
                                    code += $"  njump\tlSS{FSends + 1:D2}\n";
                                    code = InsertSendTo(code, parts[0].Trim(), message);
                                    code = code + "  send\n";
                                    break;
                            }

                            ++FSends;
                        }

                        // Closing label for the section, and the njump target of its last message.
                        code = code + $"lSS{FSends:D2}:\n";
                        ++FSends;
                    }
                }
                else {
                    foreach (MetaTextLine node in send.Nodes) {
                        code = InsertSendTo(code, send.KeyValue, node);
                        code = code + "  send\n";
                    }
                }
            }
        }

        /// <summary>
        /// Example: KeyValue "3" gives true and "2" gives false; non-numeric text makes int.Parse
        /// throw.
        /// </summary>
        static bool IsActivator(MetaTextLine handler) {
            return (int.Parse(handler.KeyValue) & 1) == 1;
        }

        /// <summary>
        /// When Set has a value, the object it names is pushed and loaded first.
        /// "?activator.Properties" reads Properties from the activator ($00 in an activator
        /// handler); any other value is converted as a register. Each child then evaluates its
        /// value and pops it into the register named by its key.
        /// </summary>
        static void GenerateSet(MetaTextLine handler, ref string code) {
            var set = handler.QueryNode("Set");
            if (set != null) {
                if (!string.IsNullOrEmpty(set.KeyValue)) {
                    if (set.KeyValue == "?activator.Properties") {
                        code += FIsActivator ? "  push\t$00\n" : $"  push\t{Activator}\n";
                        code += "  lds\tProperties\n";
                        code += "  get\n";
                    }
                    else
                        code +=
                            $"  push\t{ConvertRegisterName(set.KeyValue)}\n";
                    code += "  load\n";
                }
                foreach (MetaTextLine node in set.Nodes) {
                    code += Convert(node.KeyValue);
                    code +=
                        $"  pop\t{ConvertRegisterName(node.Key)}\n";
                }
            }
        }

        /// <summary>
        /// Each child copies argument node.Key of the incoming message into the register named by
        /// node.KeyValue. Reads go through GenerateGetArgument, so an argument that was already
        /// read reuses its slot.
        /// </summary>
        static void GenerateStore(MetaTextLine handler, ref string code) {
            var store = handler.QueryNode("Store");
            if (store != null) {
                foreach (MetaTextLine node in store.Nodes) {
                    code += GenerateGetArgument("$00", node.Key);
                    code +=
                        $"  pop\t{ConvertRegisterName(node.KeyValue)}\n";
                }
            }
        }

        /// <summary>
        /// Returns code that leaves message.param on the stack and caches the slot holding it in
        /// FIndex under "message.param", so later reads of the same key emit only a push. ".Length"
        /// and index suffixes first recurse on the base, then apply length or the index and cache
        /// the result in a fresh slot.
        /// </summary>
        static string GenerateGetArgument(string message, string param) {
            var key = $"{message}.{param}";
            if (FIndex.TryGetValue(key, out var register))
                return $"  push\t${register:D2}\n";
            // SourceId is fetched under the field name "-2", while the cache key keeps the name
            // SourceId.
            if (param == "SourceId")
                param = "-2";
            if (param.EndsWith(".Length")) {
                // 7 is the length of ".Length". Example: "Items.Length" reads Items, then emits
                // length and caches the result.
                param = param.Substring(0, param.Length - 7);
                var text = GenerateGetArgument(message, param);
                text += "  length\n";
                text += $"  peek\t${FCounter:D2}\n";
                FIndex.Add(key, FCounter);
                ++FCounter;
                return text;
            }
            if (H.IsIndexAccessExpression(param)) {
                var bracket = param.IndexOf("[");
                // Takes the text between the first "[" and the final character. Example: "Data[2]"
                // gives the base "Data" and the index "2".
                var index =
                    param.Substring(bracket + 1, param.Length - bracket - 2);
                param = param.Substring(0, bracket);
                var text = GenerateGetArgument(message, param);
                text += GenerateExpression(index);
                text += "  get\n";
                text += $"  peek\t${FCounter:D2}\n";
                FIndex.Add(key, FCounter);
                ++FCounter;
                return text;
            }
            var code = $"  push\t{message}\n" + $"  lds\t{param}\n" + "  get\n";
            code +=
                $"  peek\t${FCounter:D2}\n";
            FIndex.Add(key, FCounter);
            // Only plain field reads enter the snapshot, and only while it holds fewer than
            // FBorder entries; ConvertVerifyHandler sets this limit.
            if (FIndexCopy.Count < FBorder)
                FIndexCopy.Add(key, FCounter);
            ++FCounter;
            return code;
        }

        /// <summary>
        /// Builds a handler whose Verify children are tried in order as sections labelled l00, l01
        /// and so on. The first section whose checks all pass runs its own Store, Set, Send and
        /// Raise blocks and ends; a failed check jumps to a later section label. The final label
        /// after the last section is where execution lands when no section applies.
        /// </summary>
        public string ConvertVerifyHandler(MetaTextLine handler) {
            var text = "function " +
                       handler.Key +
                       "\n";
            ++FCounter;
            var code = "  pop\t$00\n";
            // Up to 1000 of the handler's Store reads are kept in FIndexCopy. After that, the
            // limit lets exactly one more plain argument read join the snapshot.
            FBorder = 1000;
            GenerateStore(handler, ref code);
            FBorder = FIndexCopy.Count + 1;
            var store = handler.QueryNode("Store");
            // Here the activator is saved after the Store reads, unlike in ConvertSendHandler.
            if (store != null && store.KeyValue == "1") {
                code += "  push\t$00\n";
                code +=
                    $"  pop\t{Activator}\n";
            }
            var label = 0;
            var maxJump = 0;
            var verify = handler.QueryNode("Verify");
            if (verify != null) {
                // Source of the last emitted SourceId filter; a section with the same source as
                // that filter does not repeat the check.
                var source = "hclhcl";
                foreach (MetaTextLine section in verify.Nodes) {
                    code += $"l{label:D2}:\n";
                    ++label;
                    var setTo = new Dictionary<string, string>();
                    // Slots cached in an earlier section may not have been filled when a jump
                    // lands here, so the cache is reset to the snapshot. The reset happens only
                    // when FIndex holds more than one entry.
                    if (FIndex.Count > 1) {
                        FIndex.Clear();
                        foreach (KeyValuePair<string, int> pair in FIndexCopy)
                            FIndex.Add(pair.Key, pair.Value);
                    }
                    // A "-" section holds plain conditions. Each non-keyword key is converted and
                    // compared to its value, and any mismatch jumps to the next section.
                    if (section.KeyValue == "-") {
                        foreach (MetaTextLine condition in section.Nodes) {
                            if (!H.IsKeyword(condition.Key)) {
                                code += Convert(condition.Key);
                                // An empty expected value is compared as the text "null"; the
                                // assignment changes the node itself.
                                if (condition.KeyValue == "") condition.KeyValue = "null";
                                code += Convert(condition.KeyValue);
                                // <M: and <L: lambdas already leave their own comparison result
                                // from a range or one-of check, so no eq is added.
                                if (!IsVerificator(condition.KeyValue))
                                    code += "  eq\t2\n";
                                code +=
                                    $"  njump\tl{label:D2}\n";
                                maxJump = Math.Max(maxJump, label);
                            }
                        }
                    }
                    else {
                        // Other sections first filter on the message's SourceId, unless their key
                        // is "*" or equals the last filtered source. A mismatch jumps past the
                        // directly following sections that have the same source.
                        if (section.KeyValue != "*" && source != section.KeyValue) {
                            code += GenerateGetArgument("$00", "SourceId");
                            code += Convert(section.KeyValue);
                            code += "  eq\t2\n";
                            code +=
                                $"  njump\tl{FindNextSectionLabelOnSourceFilter(label, verify, section):D2}\n";
                            maxJump = Math.Max(maxJump, label);
                            source = section.KeyValue;
                        }
                        foreach (MetaTextLine activator in section.Nodes) {
                            if (!H.IsKeyword(activator.Key)) {
                                foreach (MetaTextLine argument in activator.Nodes) {
                                    code += GenerateGetArgument("$00", argument.Key);
                                    // An argument with a SetTo child is also stored in a fresh
                                    // slot and recorded, so its value is assigned only after all
                                    // checks of the section pass.
                                    var target = argument.QueryNode("SetTo");
                                    if (target != null) {
                                        code +=
                                            $"  peek\t${FCounter:D2}\n";
                                        setTo.Add(
                                            $"${FCounter:D2}", target.KeyValue);
                                        ++FCounter;
                                    }
                                    if (argument.KeyValue == "") argument.KeyValue = "null";
                                    code += Convert(argument.KeyValue);
                                    if (!IsVerificator(argument.KeyValue))
                                        code += "  eq\t2\n";
                                    // The jump target skips later sections that would fail for the
                                    // same reason; see FindNextSectionLabel.
                                    var next = FindNextSectionLabel(label, verify, argument);
                                    code +=
                                        $"  njump\tl{next:D2}\n";
                                    maxJump = Math.Max(maxJump, next);
                                }
                            }
                        }
                    }
                    // Reached only when no check jumped away. Each recorded slot is pushed and
                    // popped into a register (named through ConvertRegisterName) or into the
                    // target name as written.
                    foreach (KeyValuePair<string, string> pair in setTo) {
                        code +=
                            $"  push\t{pair.Key}\n";
                        if (H.IsRegister(pair.Value))
                            code +=
                                $"  pop\t{ConvertRegisterName(pair.Value)}\n";
                        else
                            code +=
                                $"  pop\t{pair.Value}\n";
                    }
                    GenerateStore(section, ref code);
                    GenerateSet(section, ref code);
                    GenerateSend(section, ref code);
                    GenerateRaise(section, ref code);
                    code += "  end\n";
                }
                // Final label, numbered with the section count; PadLeft gives the same text as a
                // D2 format for these values.
                code += $"l{label.ToString().PadLeft(2, '0')}:\n";
                // An end is added here only when there are no sections or some jump targets this
                // label; otherwise the code before it already finished with the last section's
                // end.
                if (verify.Nodes.Count == 0 || maxJump == label)
                    code += "  end\n";
            }
            else {
                code += "  end\n";
            }
            text +=
                $"  local\t{FCounter}\n";
            return text + code;
        }

        /// <summary>
        /// True only for lambdas that start with "&lt;M:" or "&lt;L:" after trimming, which are the
        /// range and one-of checks that push their own result.
        /// </summary>
        private bool IsVerificator(string value) {
            if (!MetaText.IsLambda(value))
                return false;
            return value.Trim().StartsWith("<M:") || value.Trim().StartsWith("<L:");
        }

        /// <summary>
        /// counter is the index of the section after the current one. Returns the first later
        /// section whose source differs from this one, or the section count (the final label) if
        /// none does. Example: with sources A, A, B and current section 0, counter is 1; index 1
        /// matches, so 2 is returned.
        /// </summary>
        int FindNextSectionLabelOnSourceFilter(int counter,
            MetaTextLine verify,
            MetaTextLine section) {
            if (counter >= verify.Nodes.Count)
                return counter;
            if (section.KeyValue == "*")
                return counter;
            for (var index = counter; index < verify.Nodes.Count; ++index) {
                if (verify.Nodes[index].KeyValue != section.KeyValue)
                    return index;
            }
            return verify.NodesCount;
        }

        /// <summary>
        /// Finds the first later section that could still pass after argument arg failed. A section
        /// without the same activator, or with a different activator value, is returned at once. A
        /// section is skipped when it repeats the identical check, or when an earlier sibling of
        /// arg, already passed by now, has a value there that IsInvalidated says cannot match.
        /// </summary>
        int FindNextSectionLabel(int counter, MetaTextLine verify, MetaTextLine arg) {
            var siblings = new Dictionary<string, string>();
            // Collects the siblings before arg; a duplicate sibling key makes Dictionary.Add
            // throw.
            for (var index = 0;
                index < arg.Parent.Nodes.Count && !ReferenceEquals(arg.Parent.Nodes[index], arg);
                ++index)
                siblings.Add(arg.Parent.Nodes[index].Key, arg.Parent.Nodes[index].KeyValue);
            // For the last section, counter already equals the section count, which is the final
            // label.
            if (counter >= verify.Nodes.Count)
                return counter;
            for (var idx = counter; idx < verify.Nodes.Count; ++idx) {
                var parent = verify.Nodes[idx].QueryNode(arg.Parent.Key);
                if (parent == null || parent.KeyValue != arg.Parent.KeyValue)
                    return idx;
                var same = parent.QueryNode(arg.Key);
                if (same != null &&
                    MetaTextLine.IsEqual(same, arg))
                    continue;

                var invalidated = false;
                foreach (var sibling in siblings) {
                    var late = parent.QueryNode(sibling.Key);
                    if (late != null) {
                        if (IsInvalidated(late.KeyValue, sibling.Value)) {
                            invalidated = true;
                            break;
                        }
                    } else {
                        // A sibling missing from the later section stops the scan and leaves that
                        // section valid; siblings after the missing one are not checked.
                        break;
                    }
                }
                if (!invalidated)
                    return idx;
            }
            return verify.NodesCount;
        }

        /// <summary>
        /// late is a later section's expected value and known is the value that already passed.
        /// Both can hold when one-of (L) lists share an alternative or an L list contains the plain
        /// value; otherwise they conflict whenever the texts differ. Example: known "3" with late
        /// "4" returns true.
        /// </summary>
        private bool IsInvalidated(string late, string known) {
            if (MetaText.IsLambda(late)) {
                if (MetaText.IsLambda(known)) {
                    var lateCall = H.ParseFunctionCall(late);
                    var knownCall = H.ParseFunctionCall(known);
                    if (lateCall.Function == "L" && knownCall.Function == "L") {
                        foreach (var argument in lateCall.Arguments) {
                            if (knownCall.Arguments.Contains(argument))
                                return false;
                        }
                    }
                } else {
                    var functionCall = H.ParseFunctionCall(late);
                    if (functionCall.Function == "L") {
                        foreach (var str in functionCall.Arguments) {
                            if (str == known)
                                return false;
                        }
                    }
                }
            } else if (MetaText.IsLambda(known)) {
                var functionCall = H.ParseFunctionCall(known);
                if (functionCall.Function == "L") {
                    foreach (var str in functionCall.Arguments) {
                        if (str == late)
                            return false;
                    }
                }
            }

            return late != known;
        }

        /// <summary>
        /// Appends code that pushes the target and then the message. "?event" resends the incoming
        /// message and "?activator" resends the activator; anything else creates the registered
        /// message and sets each non-constant field. The caller appends the send instruction.
        /// </summary>
        string InsertSendTo(string code, string target, MetaTextLine msg) {
            code += Convert(target);
            if (msg.Key == "?event") {
                code += "  resend\t$00\n";
                return code;
            }

            if (msg.Key == "?activator") {
                code += FIsActivator ? "  resend\t$00\n" : $"  resend\t{Activator}\n";
                return code;
            }

            code += $"  message\t{Messages.RegisterMessage(msg)}\n";
            foreach (MetaTextLine field in msg.Nodes) {
                // Constant field values emit no code here.
                if (IsConstant(field.KeyValue)) continue;

                code += Convert(field.KeyValue);
                var setTo = field.QueryNode("SetTo");
                if (setTo != null) {
                    // A SetTo that names a register also copies the field's value into that
                    // register before the field is set.
                    if (H.IsRegister(setTo.KeyValue))
                        code += $"  peek\t{ConvertRegisterName(setTo.KeyValue)}\n";
                }
                code += $"  lds\t{field.Key}\n";
                code += "  set\n";
            }
            return code;
        }

        public string GetMessagesSegment() {
            return Messages.DumpSegment();
        }

        /// <summary>
        /// Writes a header line, the caller's context, then one line per mapping of the form id :
        /// "path", with ids matching the convert operands.
        /// </summary>
        public string GetDfsIndex(string context) {
            var str = "<root> : Kernel/TransformIndex\n";
            str += context;
            str += "\n";
            for (var index = 0; index < FMappings.Count; ++index)
                str = str + "  " + index + " : \"" + FMappings[index] +
                      "\"\n";
            return str;
        }

        /// <summary>
        /// Walks a dotted path from the object on the stack, one lds/get pair per segment. Example:
        /// "Properties.Name" gives lds Properties, get, lds Name, get; a final "Length" segment
        /// emits length instead.
        /// </summary>
        static string GenerateGet(string expr) {
            var index = expr.IndexOf(".", StringComparison.InvariantCulture);
            if (index > 0) {
                var text =
                    $"  lds\t{expr.Substring(0, index)}\n";
                text += "  get\n";
                return text + GenerateGet(expr.Substring(index + 1));
            }
            if (expr == "Length")
                return "  length\n";
            return $"  lds\t{expr}\n" + "  get\n";
        }

        /// <summary>
        /// Returns code that pushes the value of data. Checks run in order: register, "#" name,
        /// activator path, index access, lambda call, and finally a literal loaded with lds. Most
        /// lambda calls convert their arguments in reverse, so the last is pushed first; for
        /// example, A(x, y) gives push y, push x, lds "", add 3.
        /// </summary>
        public static string Convert(string data) {
            if (H.IsRegister(data))
                return $"  push\t{ConvertRegisterName(data)}\n";

            if (data.StartsWith("#"))
                return $"  push\t{data}\n";

            if (data.StartsWith("?activator.")) {
                var text = FIsActivator ? "  push\t$00\n" : $"  push\t{Activator}\n";
                // 11 is the length of "?activator."; the rest is a dotted path for GenerateGet.
                return text + GenerateGet(data.Substring(11));
            }
            if (H.IsIndexAccessExpression(data)) {
                var bracket = data.IndexOf("[", StringComparison.Ordinal);
                var index =
                    data.Substring(bracket + 1, data.Length - bracket - 2);
                data = data.Substring(0, bracket);
                var text = Convert(data);
                text += GenerateExpression(index);
                text += "  get\n";
                return text;
            }
            if (MetaText.IsLambda(data)) {
                var functionCall = H.ParseFunctionCall(data);
                // A lambda that fails to parse, or an M or g call with the wrong argument count,
                // yields the marker line "lambda!".
                if (functionCall != null) {
                    string str;
                    switch (functionCall.Function) {
                        case "A":
                            str = "";
                            foreach (var argument in functionCall.Arguments)
                                str = Convert(argument) + str;
                            return str + "  lds\t\"\"\n" +
                                $"  add\t{functionCall.Arguments.Count + 1}\n";
                        case "C":
                            str = "";
                            foreach (var argument in functionCall.Arguments)
                                str = Convert(argument) + str;
                            return str +
                                $"  append\t{functionCall.Arguments.Count}\n";
                        case "F": {
                            str = "";
                            foreach (var argument in functionCall.Arguments)
                                str += Convert(argument);
                            return str + "  get\n";
                        }
                        // With one argument the second operand is the literal 1, so D(x) adds 1 to
                        // x, and E(x) below subtracts 1.
                        case "D":
                            str = "";
                            if (functionCall.Arguments.Count <= 1)
                                str += "  lds\t1\n";
                            else
                                str += Convert(functionCall.Arguments[1]);
                            return str + Convert(functionCall.Arguments[0]) +
                                "  add\t2\n";
                        case "E":
                            str = "";
                            if (functionCall.Arguments.Count <= 1)
                                str += "  lds\t1\n";
                            else
                                str += Convert(functionCall.Arguments[1]);
                            return str + Convert(functionCall.Arguments[0]) +
                                "  sub\t2\n";
                        case "H":
                            str = "";
                            switch (functionCall.Arguments.Count) {
                                case 2:
                                    foreach (var argument in functionCall.Arguments)
                                        str = Convert(argument) + str;
                                    str += "  scall\tSystem.Vector.Copy\n";
                                    break;
                                case 3:
                                    foreach (var argument in functionCall.Arguments)
                                        str = Convert(argument) + str;
                                    str += "  scall\tSystem.Vector.Copy@1\n";
                                    break;
                                // Pushes arguments 3, 1 and 0 in that order; argument counts other
                                // than 2, 3 and 4 produce no code.
                                case 4:
                                    str =
                                        Convert(functionCall.Arguments[0]) +
                                         str;
                                    str =
                                        Convert(functionCall.Arguments[1]) +
                                         str;
                                    str =
                                        Convert(functionCall.Arguments[3]) +
                                         str;
                                    str +=
                                        "  scall\tSystem.Vector.Shrink\n";
                                    break;
                            }
                            return str;
                        case "I":
                            str = "";
                            if (functionCall.Arguments.Count != 3)
                                return str;
                            foreach (var argument in functionCall.Arguments)
                                str = Convert(argument) + str;
                            return str + "  scall\tSystem.String.Substring@1\n";
                        case "J":
                            str = "";
                            foreach (var argument in functionCall.Arguments)
                                str = Convert(argument) + str;
                            return str +
                                $"  append\t{functionCall.Arguments.Count}\n";
                        case "K":
                            str = "";
                            foreach (var argument in functionCall.Arguments)
                                str = Convert(argument) + str;
                            return str +
                                $"  tobytes\t{functionCall.Arguments.Count}\n";
                        case "L":
                            return GenerateOneOfCheck(functionCall.Arguments);
                        case "M":
                            if (functionCall.Arguments.Count == 2)
                                return GenerateRangeCheck(functionCall.Arguments[0], functionCall.Arguments[1]);
                            break;
                        case "O":
                            str = "";
                            foreach (var argument in functionCall.Arguments)
                                str = Convert(argument) + str;
                            return str +
                                $"  tostring\t{functionCall.Arguments.Count}\n";
                        case "S":
                            str = "";
                            foreach (var argument in functionCall.Arguments)
                                str = Convert(argument) + str;
                            return str +
                                $"  mod\t{functionCall.Arguments.Count}\n";
                        case "T":
                            str = "";
                            foreach (var argument in functionCall.Arguments)
                                str = Convert(argument) + str;
                            return str +
                                $"  tohex\t{functionCall.Arguments.Count}\n";
                        case "U":
                            str = Convert(functionCall.Arguments[0]);
                            return str + "  toint\n";
                        case "Y":
                            str = "";
                            foreach (var argument in functionCall.Arguments)
                                str = Convert(argument) + str;
                            return str +
                                $"  lhs\t{functionCall.Arguments.Count}\n";
                        case "Z":
                            str = "";
                            foreach (var argument in functionCall.Arguments)
                                str = Convert(argument) + str;
                            return str +
                                $"  rhs\t{functionCall.Arguments.Count}\n";
                        case "W":
                            // Only W("separator") produces code, loading the host's directory
                            // separator character.
                            if (functionCall.Arguments.Count == 1 && functionCall.Arguments[0] == "separator")
                                return $"  lds\t\"{Path.DirectorySeparatorChar}\"\n";
                            return "";
                        case "e":
                            str = Convert(functionCall.Arguments[0]);
                            // The optional second argument becomes the tobcd operand; without it
                            // the operand is 6.
                            if (functionCall.Arguments.Count > 1)
                                return str +
                                    $"  tobcd\t{functionCall.Arguments[1]}\n";
                            return str + "  tobcd\t6\n";
                        case "c":
                            str = Convert(functionCall.Arguments[0]);
                            return str + "  not\n";
                        case "g":
                            // Expects (dfs, mapping, value): the value is pushed and converted
                            // with the id of that mapping.
                            if (functionCall.Arguments.Count == 3) {
                                str = Convert(functionCall.Arguments[2]);
                                var mappingId = QueryMappingId(functionCall.Arguments[0], functionCall.Arguments[1]);
                                return str + $"  convert\t{mappingId}\n";
                            }
                            break;
                        default: {
                            var text = "";
                            foreach (var argument in functionCall.Arguments)
                                text = Convert(argument) + text;
                            // Names starting with "System." become scall; other dotted names are
                            // called as written; undotted names are qualified with the handler's
                            // parent key.
                            if (functionCall.Function.StartsWith("System."))
                                text +=
                                    $"  scall\t{functionCall.Function}\n";
                            else if (functionCall.Function.IndexOf(".") > 0)
                                text +=
                                    $"  call\t{functionCall.Function}\n";
                            else
                                text +=
                                    $"  call\t{FMachineNamespace}.{functionCall.Function}\n";
                            return text;
                        }
                    }
                }
                return "lambda!\n";
            }
            return $"  lds\t{data}\n";
        }

        /// <summary>
        /// Builds the index of an index access while the container is on the stack. "a-b" and "a+b"
        /// split at the first "-" (checked before "+"): the container is peeked into a new slot, b
        /// is pushed, the slot is pushed back and a is read from it (or its length for "Length"),
        /// then sub or add combines them. Example: "Length-1" gives peek $NN, lds 1, push $NN,
        /// length, sub 2.
        /// </summary>
        static string GenerateExpression(string idx) {
            var str = "";
            if (idx.Contains("-")) {
                var index = idx.IndexOf("-", StringComparison.InvariantCulture);
                var expr = idx.Substring(0, index);
                str += $"  peek\t${FCounter:D2}\n";
                str += Convert(idx.Substring(index + 1));
                str +=
                    $"  push\t${FCounter:D2}\n";
                str = expr != "Length" ? str + Convert(expr) + "  get\n" : str + "  length\n";
                ++FCounter;
                return str + "  sub\t2\n";
            }
            if (!idx.Contains("+")) return $"  lds\t{idx}\n";
            {
                var index = idx.IndexOf("+", StringComparison.InvariantCulture);
                var expr = idx.Substring(0, index);
                str += $"  peek\t${FCounter:D2}\n";
                str += Convert(idx.Substring(index + 1));
                str +=
                    $"  push\t${FCounter:D2}\n";
                str = expr != "Length" ? str + Convert(expr) + "  get\n" : str + "  length\n";
                ++FCounter;
                return str + "  add\t2\n";
            }
        }

        /// <summary>
        /// Tests the value on top of the stack against each candidate and leaves True or False.
        /// Example with two candidates and FOneOfLabels 0: the tests at lO00 and lO01 cjump to lO02
        /// on a match; otherwise False is loaded and control jumps to lO03, while lO02 loads True.
        /// FOneOfLabels ends at 4 and is never reset.
        /// </summary>
        static string GenerateOneOfCheck(IList<string> values) {
            var str = $"  pop\t${FCounter:D2}\n";
            var oneOfLabels = FOneOfLabels;
            foreach (var value in values) {
                str +=
                    $"lO{FOneOfLabels:D2}:\n";
                str +=
                    $"  push\t${FCounter:D2}\n";
                str += Convert(value);
                str += "  eq\t2\n";
                str +=
                    $"  cjump\tlO{oneOfLabels + values.Count:D2}\n";
                ++FOneOfLabels;
            }
            str += "  lds\tFalse\n" + $"  jump\tlO{FOneOfLabels + 1:D2}\n" +
                $"lO{FOneOfLabels:D2}:\n" + "  lds\tTrue\n" +
                $"lO{FOneOfLabels + 1:D2}:\n";
            FOneOfLabels += 2;
            ++FCounter;
            return str;
        }

        /// <summary>
        /// l starting with "[" gives an inclusive lower bound (ge), anything else gr; u ending with
        /// "]" gives an inclusive upper bound (le), otherwise ls. Example: M("[1", "10)") gives
        /// peek $NN, lds 1, ge, push $NN, lds 10, ls, mul 2. An upper bound of "..)" emits only the
        /// lower compare, without a slot.
        /// </summary>
        static string GenerateRangeCheck(string l, string u) {
            if (u == "..)")
                return $"  lds\t{l.Substring(1)}\n" + (l.StartsWith("[") ? "  ge\n" : "  gr\n");

            var str = $"  peek\t${FCounter:D2}\n";
            str += $"  lds\t{l.Substring(1)}\n";
            str += l.StartsWith("[") ? "  ge\n" : "  gr\n";
            str += $"  push\t${FCounter:D2}\n";
            str += $"  lds\t{u.Substring(0, u.Length - 1)}\n";
            str += u.EndsWith("]") ? "  le\n" : "  ls\n";
            ++FCounter;
            return str + "  mul\t2\n";
        }

        /// <summary>
        /// Uses only the second character, as an offset from 'A'. Example: a name whose second
        /// character is 'C' becomes "#02"; a name shorter than two characters throws.
        /// </summary>
        static string ConvertRegisterName(string data) {
            var index = data[1] - 'A';
            return "#" + index.ToString().PadLeft(2, '0');
        }

        /// <summary>
        /// A value counts as constant unless it is an activator path, an index access, a register
        /// or a lambda.
        /// </summary>
        public static bool IsConstant(string value) {
            if (value.StartsWith("?activator."))
                return false;

            if (H.IsIndexAccessExpression(value))
                return false;

            if (H.IsRegister(value))
                return false;

            return !MetaText.IsLambda(value);
        }

        /// <summary>
        /// True once any g mapping has been registered by any generator, since FMappings is static.
        /// </summary>
        public bool HasDfsIndex() {
            return FMappings.Count > 0;
        }

        /// <summary>
        /// Cache from "message.param" to the slot holding that argument; it is cleared for each
        /// handler.
        /// </summary>
        private static readonly Dictionary<string, int> FIndex = new Dictionary<string, int>();
        /// <summary>
        /// Snapshot of argument slots filled before the Verify sections, restored at the start of
        /// each section.
        /// </summary>
        private static Dictionary<string, int> FIndexCopy = new Dictionary<string, int>();
        /// <summary>
        /// Upper limit on the number of FIndexCopy entries.
        /// </summary>
        private static int FBorder = 0;
        /// <summary>
        /// Next lO label number for one-of checks.
        /// </summary>
        private static int FOneOfLabels = 0;

    }
}
