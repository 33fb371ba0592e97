using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalnovel.Core;
using Zalnovel.Model;

namespace Zalnovel.Tools.HCL {
    internal class HNextGenerator {
        public static List<string> FMappings = new List<string>();

        public static Dictionary<string, int> FMappingsIndex = new Dictionary<string, int>();
        private static bool FIsActivator;
        private static string FMachineNamespace;

        private static int FCounter;
        public static string Self = "#25";
        public static string Activator = "#26";

        public int RegistersMax { get; set; }

        public DataSegment Data = new DataSegment();
        public MessagesSegment Messages = new MessagesSegment();
        public CodeSegment Code = new CodeSegment();

        private int FSends = 0;

        private static int QueryMappingId(string dfs, string mapping) {
            var k = dfs + "." + mapping;
            if (FMappingsIndex.TryGetValue(k, out var id))
                return id;
            id = FMappings.Count;
            FMappingsIndex.Add(k, id);
            FMappings.Add(dfs + "/Mappings/" + mapping);
            return id;
        }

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

        private string ConvertFastRaiseHandler(MetaTextLine handler) {
            var text = "function " +
                       handler.Key +
                       "\n";

            ++FCounter;
            var text2 = "  pop\t$00\n";
            foreach (MetaTextLine metaTextLine in handler.Nodes) {
                text2 = InsertSendTo(text2, Self, metaTextLine);
                text2 += "  send\n";
            }
            text2 += "  end\n";
            text +=
                $"  local\t{FCounter}\n";
            return text + text2;
        }

        public string ConvertSendHandler(MetaTextLine handler) {
            var text = "function " +
                       handler.Key +
                       "\n";
            ++FCounter;
            var code = "  pop\t$00\n";
            var metaTextLine = handler.QueryNode("Store");
            if (metaTextLine != null && metaTextLine.KeyValue == "1") {
                code += "  push\t$00\n";
                code +=
                    $"  pop\t{Activator}\n";
            }
            GenerateStore(handler, ref code);
            GenerateSet(handler, ref code);
            GenerateSend(handler, ref code);
            GenerateRaise(handler, ref code);
            code += "  end\n";
            text +=
                $"  local\t{FCounter}\n";
            return text + code;
        }

        void GenerateRaise(MetaTextLine handler, ref string code) {
            var metaTextLine = handler.QueryNode("Raise");
            if (metaTextLine != null) {
                foreach (MetaTextLine node6 in metaTextLine.Nodes) {
                    code = InsertSendTo(code, Self, node6);
                    code = code + "  send\n";
                }
            }
        }

        void GenerateSend(MetaTextLine handler, ref string code) {
            var metaTextLine = handler.QueryNode("Send");
            if (metaTextLine != null) {
                if (string.IsNullOrEmpty(metaTextLine.KeyValue)) {
                    foreach (MetaTextLine node1 in metaTextLine.Nodes) {
                        foreach (MetaTextLine node2 in node1.Nodes) {
                            code = code + $"lSS{FSends:D2}:\n";
                            var strArray = node1.KeyValue.Split(',');
                            switch (strArray.Length) {
                                case 1:
                                    code = InsertSendTo(code, node1.KeyValue, node2);
                                    code = code + "  send\n";
                                    break;
                                case 2:
                                    break;
                                case 3:
                                    code += Convert(strArray[2].Trim());
                                    code += $"  njump\tlSS{FSends + 1:D2}\n";
                                    code = InsertSendTo(code, strArray[0].Trim(), node2);
                                    code = code + "  send\n";
                                    break;
                            }

                            ++FSends;
                        }

                        code = code + $"lSS{FSends:D2}:\n";
                        ++FSends;
                    }
                }
                else {
                    foreach (MetaTextLine node in metaTextLine.Nodes) {
                        code = InsertSendTo(code, metaTextLine.KeyValue, node);
                        code = code + "  send\n";
                    }
                }
            }
        }

        static bool IsActivator(MetaTextLine handler) {
            return (int.Parse(handler.KeyValue) & 1) == 1;
        }

        static void GenerateSet(MetaTextLine handler, ref string code) {
            var metaTextLine = handler.QueryNode("Set");
            if (metaTextLine != null) {
                if (!string.IsNullOrEmpty(metaTextLine.KeyValue)) {
                    if (metaTextLine.KeyValue == "?activator.Properties") {
                        code += FIsActivator ? "  push\t$00\n" : $"  push\t{Activator}\n";
                        code += "  lds\tProperties\n";
                        code += "  get\n";
                    }
                    else
                        code +=
                            $"  push\t{ConvertRegisterName(metaTextLine.KeyValue)}\n";
                    code += "  load\n";
                }
                foreach (MetaTextLine node in metaTextLine.Nodes) {
                    code += Convert(node.KeyValue);
                    code +=
                        $"  pop\t{ConvertRegisterName(node.Key)}\n";
                }
            }
        }

        static void GenerateStore(MetaTextLine handler, ref string code) {
            var metaTextLine = handler.QueryNode("Store");
            if (metaTextLine != null) {
                foreach (MetaTextLine node in metaTextLine.Nodes) {
                    code += GenerateGetArgument("$00", node.Key);
                    code +=
                        $"  pop\t{ConvertRegisterName(node.KeyValue)}\n";
                }
            }
        }

        static string GenerateGetArgument(string message, string param) {
            var key = $"{message}.{param}";
            if (FIndex.TryGetValue(key, out var num))
                return $"  push\t${num:D2}\n";
            if (param == "SourceId")
                param = "-2";
            if (param.EndsWith(".Length")) {
                param = param.Substring(0, param.Length - 7);
                var text = GenerateGetArgument(message, param);
                text += "  length\n";
                text += $"  peek\t${FCounter:D2}\n";
                FIndex.Add(key, FCounter);
                ++FCounter;
                return text;
            }
            if (H.IsIndexAccessExpression(param)) {
                var num2 = param.IndexOf("[");
                var text2 =
                    param.Substring(num2 + 1, param.Length - num2 - 2);
                param = param.Substring(0, num2);
                var text3 = GenerateGetArgument(message, param);
                text3 += GenerateExpression(text2);
                text3 += "  get\n";
                text3 += $"  peek\t${FCounter:D2}\n";
                FIndex.Add(key, FCounter);
                ++FCounter;
                return text3;
            }
            var text4 = $"  push\t{message}\n";
            var text6 = text4 + $"  lds\t{param}\n" + "  get\n";
            text6 +=
                $"  peek\t${FCounter:D2}\n";
            FIndex.Add(key, FCounter);
            if (FIndexCopy.Count < FBorder)
                FIndexCopy.Add(key, FCounter);
            ++FCounter;
            return text6;
        }

        public string ConvertVerifyHandler(MetaTextLine handler) {
            var text = "function " +
                       handler.Key +
                       "\n";
            ++FCounter;
            var code = "  pop\t$00\n";
            FBorder = 1000;
            GenerateStore(handler, ref code);
            FBorder = FIndexCopy.Count + 1;
            var metaTextLine1 = handler.QueryNode("Store");
            if (metaTextLine1 != null && metaTextLine1.KeyValue == "1") {
                code += "  push\t$00\n";
                code +=
                    $"  pop\t{Activator}\n";
            }
            var num1 = 0;
            var num2 = 0;
            var metaTextLine2 = handler.QueryNode("Verify");
            if (metaTextLine2 != null) {
                var str = "hclhcl";
                foreach (MetaTextLine node1 in metaTextLine2.Nodes) {
                    code += $"l{num1:D2}:\n";
                    ++num1;
                    var dictionary = new Dictionary<string, string>();
                    if (FIndex.Count > 1) {
                        FIndex.Clear();
                        foreach (KeyValuePair<string, int> keyValuePair in FIndexCopy)
                            FIndex.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                    if (node1.KeyValue == "-") {
                        foreach (MetaTextLine node3 in node1.Nodes) {
                            if (!H.IsKeyword(node3.Key)) {
                                code += Convert(node3.Key);
                                if (node3.KeyValue == "") node3.KeyValue = "null";
                                code += Convert(node3.KeyValue);
                                if (!IsVerificator(node3.KeyValue))
                                    code += "  eq\t2\n";
                                code +=
                                    $"  njump\tl{num1:D2}\n";
                                num2 = Math.Max(num2, num1);
                            }
                        }
                    }
                    else {
                        if (node1.KeyValue != "*" && str != node1.KeyValue) {
                            code += GenerateGetArgument("$00", "SourceId");
                            code += Convert(node1.KeyValue);
                            code += "  eq\t2\n";
                            code +=
                                $"  njump\tl{FindNextSectionLabelOnSourceFilter(num1, metaTextLine2, node1):D2}\n";
                            num2 = Math.Max(num2, num1);
                            str = node1.KeyValue;
                        }
                        foreach (MetaTextLine node2 in node1.Nodes) {
                            if (!H.IsKeyword(node2.Key)) {
                                foreach (MetaTextLine node3 in node2.Nodes) {
                                    code += GenerateGetArgument("$00", node3.Key);
                                    var metaTextLine3 = node3.QueryNode("SetTo");
                                    if (metaTextLine3 != null) {
                                        code +=
                                            $"  peek\t${FCounter:D2}\n";
                                        dictionary.Add(
                                            $"${FCounter:D2}", metaTextLine3.KeyValue);
                                        ++FCounter;
                                    }
                                    if (node3.KeyValue == "") node3.KeyValue = "null";
                                    code += Convert(node3.KeyValue);
                                    if (!IsVerificator(node3.KeyValue))
                                        code += "  eq\t2\n";
                                    var num3 = FindNextSectionLabel(num1, metaTextLine2, node3);
                                    code +=
                                        $"  njump\tl{num3:D2}\n";
                                    num2 = Math.Max(num2, num3);
                                }
                            }
                        }
                    }
                    foreach (KeyValuePair<string, string> keyValuePair in dictionary) {
                        code +=
                            $"  push\t{keyValuePair.Key}\n";
                        if (H.IsRegister(keyValuePair.Value))
                            code +=
                                $"  pop\t{ConvertRegisterName(keyValuePair.Value)}\n";
                        else
                            code +=
                                $"  pop\t{keyValuePair.Value}\n";
                    }
                    GenerateStore(node1, ref code);
                    GenerateSet(node1, ref code);
                    GenerateSend(node1, ref code);
                    GenerateRaise(node1, ref code);
                    code += "  end\n";
                }
                code += $"l{num1.ToString().PadLeft(2, '0')}:\n";
                if (metaTextLine2.Nodes.Count == 0 || num2 == num1)
                    code += "  end\n";
            }
            else {
                code += "  end\n";
            }
            text +=
                $"  local\t{FCounter}\n";
            return text + code;
        }

        private bool IsVerificator(string value) {
            if (!MetaText.IsLambda(value))
                return false;
            return value.Trim().StartsWith("<M:") || value.Trim().StartsWith("<L:");
        }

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

        int FindNextSectionLabel(int counter, MetaTextLine verify, MetaTextLine arg) {
            var dictionary = new Dictionary<string, string>();
            for (var index = 0;
                index < arg.Parent.Nodes.Count && !ReferenceEquals(arg.Parent.Nodes[index], arg);
                ++index)
                dictionary.Add(arg.Parent.Nodes[index].Key, arg.Parent.Nodes[index].KeyValue);
            if (counter >= verify.Nodes.Count)
                return counter;
            for (var idx = counter; idx < verify.Nodes.Count; ++idx) {
                var parent = verify.Nodes[idx].QueryNode(arg.Parent.Key);
                if (parent == null || parent.KeyValue != arg.Parent.KeyValue)
                    return idx;
                var metaTextLine = parent.QueryNode(arg.Key);
                if (metaTextLine != null &&
                    MetaTextLine.IsEqual(metaTextLine, arg))
                    continue;

                var flag = false;
                foreach (var sibling in dictionary) {
                    var metaTextLine2 = parent.QueryNode(sibling.Key);
                    if (metaTextLine2 != null) {
                        if (IsInvalidated(metaTextLine2.KeyValue, sibling.Value)) {
                            flag = true;
                            break;
                        }
                    } else {
                        break;
                    }
                }
                if (!flag)
                    return idx;
            }
            return verify.NodesCount;
        }

        private bool IsInvalidated(string late, string known) {
            if (MetaText.IsLambda(late)) {
                if (MetaText.IsLambda(known)) {
                    var functionCall1 = H.ParseFunctionCall(late);
                    var functionCall2 = H.ParseFunctionCall(known);
                    if (functionCall1.Function == "L" && functionCall2.Function == "L") {
                        foreach (var argument in functionCall1.Arguments) {
                            if (functionCall2.Arguments.Contains(argument))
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
            foreach (MetaTextLine node1 in msg.Nodes) {
                if (IsConstant(node1.KeyValue)) continue;

                code += Convert(node1.KeyValue);
                var metaTextLine = node1.QueryNode("SetTo");
                if (metaTextLine != null) {
                    if (H.IsRegister(metaTextLine.KeyValue))
                        code += $"  peek\t{ConvertRegisterName(metaTextLine.KeyValue)}\n";
                }
                code += $"  lds\t{node1.Key}\n";
                code += "  set\n";
            }
            return code;
        }

        public string GetMessagesSegment() {
            return Messages.DumpSegment();
        }

        public string GetDfsIndex(string context) {
            var str = "<root> : Kernel/TransformIndex\n";
            str += context;
            str += "\n";
            for (var index = 0; index < FMappings.Count; ++index)
                str = str + "  " + index + " : \"" + FMappings[index] +
                      "\"\n";
            return str;
        }

        static string GenerateGet(string expr) {
            var index = expr.IndexOf(".", StringComparison.InvariantCulture);
            if (index > 0) {
                var text =
                    $"  lds\t{expr.Substring(0, index)}\n";
                text += "  get\n";
                return text + GenerateGet(expr.Substring(index + 1));
            }
            if (expr == "Length") {
                const string str1 = "  length\n";
                return str1;
            }
            var str2 = $"  lds\t{expr}\n";
            return str2 + "  get\n";
        }

        public static string Convert(string data) {
            if (H.IsRegister(data))
                return $"  push\t{ConvertRegisterName(data)}\n";

            if (data.StartsWith("#"))
                return $"  push\t{data}\n";

            if (data.StartsWith("?activator.")) {
                var text = FIsActivator ? "  push\t$00\n" : $"  push\t{Activator}\n";
                return text + GenerateGet(data.Substring(11));
            }
            if (H.IsIndexAccessExpression(data)) {
                var num = data.IndexOf("[", StringComparison.Ordinal);
                var text2 =
                    data.Substring(num + 1, data.Length - num - 2);
                data = data.Substring(0, num);
                var text3 = Convert(data);
                text3 += GenerateExpression(text2);
                text3 += "  get\n";
                return text3;
            }
            if (MetaText.IsLambda(data)) {
                var functionCall = H.ParseFunctionCall(data);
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
                            if (functionCall.Arguments.Count == 1 && functionCall.Arguments[0] == "separator")
                                return $"  lds\t\"{Path.DirectorySeparatorChar}\"\n";
                            return "";
                        case "e":
                            str = Convert(functionCall.Arguments[0]);
                            if (functionCall.Arguments.Count > 1)
                                return str +
                                    $"  tobcd\t{functionCall.Arguments[1]}\n";
                            return str + "  tobcd\t6\n";
                        case "c":
                            str = Convert(functionCall.Arguments[0]);
                            return str + "  not\n";
                        case "g":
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
                return str + "  add\t2\n";
            }
        }

        static string GenerateOneOfCheck(IList<string> values) {
            var str = $"  pop\t${FCounter:D2}\n";
            var oneOfLabels = FOneOfLabels;
            foreach (var str1 in values) {
                str +=
                    $"lO{FOneOfLabels:D2}:\n";
                str +=
                    $"  push\t${FCounter:D2}\n";
                str += Convert(str1);
                str += "  eq\t2\n";
                str +=
                    $"  cjump\tlO{oneOfLabels + values.Count:D2}\n";
                ++FOneOfLabels;
            }
            var text1 = str + "  lds\tFalse\n";
            string[] strArray1 = { text1, $"  jump\tlO{FOneOfLabels + 1:D2}\n",
                $"lO{FOneOfLabels:D2}:\n", "  lds\tTrue\n",
                $"lO{FOneOfLabels + 1:D2}:\n" };
            var str2 = string.Concat(strArray1);
            FOneOfLabels += 2;
            ++FCounter;
            return str2;
        }

        static string GenerateRangeCheck(string l, string u) {
            var str1 = "";
            if (u == "..)") {
                var text1 = str1 + $"  lds\t{l.Substring(1)}\n";
                return text1 + (l.StartsWith("[") ? "  ge\n" : "  gr\n");
            }

            var str2 = str1 + $"  peek\t${FCounter:D2}\n";
            var str3 = str2 +
                       $"  lds\t{l.Substring(1)}\n";
            var str4 = str3 + (l.StartsWith("[") ? "  ge\n" : "  gr\n");
            var str5 = str4 +
                $"  push\t${FCounter:D2}\n";
            var str6 = str5 + $"  lds\t{u.Substring(0, u.Length - 1)}\n";
            var str7 = str6 + (u.EndsWith("]") ? "  le\n" : "  ls\n");
            ++FCounter;
            return str7 + "  mul\t2\n";
        }

        static string ConvertRegisterName(string data) {
            var num = data[1] - 'A';
            return "#" + num.ToString().PadLeft(2, '0');
        }

        public static bool IsConstant(string value) {
            if (value.StartsWith("?activator."))
                return false;

            if (H.IsIndexAccessExpression(value))
                return false;

            if (H.IsRegister(value))
                return false;

            return !MetaText.IsLambda(value);
        }

        public bool HasDfsIndex() {
            return FMappings.Count > 0;
        }

        private static readonly Dictionary<string, int> FIndex = new Dictionary<string, int>();
        private static Dictionary<string, int> FIndexCopy = new Dictionary<string, int>();
        private static int FBorder = 0;
        private static int FOneOfLabels = 0;

    }
}
