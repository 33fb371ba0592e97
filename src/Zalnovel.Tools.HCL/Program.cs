/*
 * Turns a folder of .utx meta-text files into a packed result. Main parses the command line, and
 * Run picks the mode from the folder's contents: handler conversion when handlers.utx exists,
 * scheme conversion when a Templates folder or scheme.utx exists, and protocol conversion
 * otherwise. Each mode works inside a freshly cleared Debug/obj folder, and Run then starts the
 * core executable to pack obj into the output. Scheme conversion expands template instances into
 * each hive's Instances and Links sections and then renumbers the links. Try/Except expansion
 * rebuilds Try children into a Verify tree of Send, Raise and Receive sections numbered through
 * the shared static counter FSections, which InstrumentTry and ExpandSchemeLinks reset themselves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Zalnovel.Ai;
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Platform;
using Zalnovel.Refactoring;

namespace Zalnovel.Tools.HCL
{
    public static class MetaTextLineExtensions
    {
        /// <summary>
        /// Looks up a child with QueryNode(key) and compares its KeyValue using ordinal string
        /// equality. A missing child yields false rather than an exception. For example, with a
        /// child "Mode : fast", ("Mode","fast") gives true and ("Mode","Fast") gives false.
        /// </summary>
        public static bool CheckSubKeyValue(this MetaTextLine root, string key, string value)
        {
            MetaTextLine q = root.QueryNode(key);
            if (q == null) return false;
            return q.KeyValue == value;
        }
    }

    public partial class Program
    {
        /// <summary>
        /// Holds an expression string together with the meta-text subtree that describes its
        /// mapping.
        /// </summary>
        private class MappingDescriptor
        {
            public string Expression { get; set; }
            public MetaTextLine Mapping { get; set; }
        }

        /// <summary>
        /// Same pairing as MappingDescriptor, but the mapping is flattened into string keys and
        /// values.
        /// </summary>
        private class UnifiedForm
        {
            public string Expression { get; set; }
            public Dictionary<string, string> Mapping { get; set; }
        }

        private class Form
        {
            public string FormName { get; set; }
            public List<string> Arguments { get; set; }
        }

        /// <summary>
        /// Records two differing values found under the same root key.
        /// </summary>
        private class Difference
        {
            public string Root { get; set; }
            public string Value1 { get; set; }
            public string Value2 { get; set; }

            public Difference(string root, string v1, string v2)
            {
                Root = root;
                Value1 = v1;
                Value2 = v2;
            }
        }

        /// <summary>
        /// Collects any number of differing values under one root. Values is created in the
        /// constructor, so callers can Add to it right away.
        /// </summary>
        private class UnifiedDifference
        {
            public string Root { get; set; }
            public List<string> Values { get; set; }

            public UnifiedDifference()
            {
                Values = new List<string>();
            }
        }

        /// <summary>
        /// Holds an activator line and the ordered reaction lines that follow it.
        /// </summary>
        private class ReceiveSection
        {
            public MetaTextLine Activator { get; set; }
            public List<MetaTextLine> Reaction { get; set; }

            public ReceiveSection()
            {
                Reaction = new List<MetaTextLine>();
            }

            /// <summary>
            /// Resolves a reaction by name. If a backslash appears after position 0, the text
            /// before it picks a reaction by key and the rest is passed to Select on that node;
            /// "Send\To" means Select("To") on the reaction keyed "Send". A leading backslash, or a
            /// name that matches no reaction, falls through to an exact key match on the whole
            /// string. Returns null when nothing matches.
            /// </summary>
            internal MetaTextLine QueryReactionNode(string v)
            {
                int f = v.IndexOf("\\", StringComparison.Ordinal);
                if (f > 0)
                {
                    string name = v.Substring(0, f);
                    string path = v.Substring(f + 1);

                    foreach (MetaTextLine node in Reaction)
                    {
                        if (node.Key == name) return node.Select(path);
                    }
                }

                foreach (MetaTextLine node in Reaction)
                {
                    if (node.Key == v) return node;
                }

                return null;
            }
        }

        /// <summary>
        /// Plain holder binding an event variable to its receive block and source line.
        /// </summary>
        public class InjectionType
        {
            public InjectionType(string eventVariable, MetaTextLine receiveBlock, MetaTextLine line)
            {
                EventVariable = eventVariable;
                ReceiveBlock = receiveBlock;
                Line = line;
            }

            public string EventVariable { get; set; }
            public MetaTextLine ReceiveBlock { get; set; }
            public MetaTextLine Line { get; set; }
        }

        private static readonly Dictionary<string, MetaTextLine> FHandlers = new Dictionary<string, MetaTextLine>();
        private static bool FChanged = true;

        // AI
        private static readonly HierarchicalTransformator FTransformator = new HierarchicalTransformator();
        private static readonly Transformator FOptimizer = new Transformator();

        private static int FUsedRegisters = 0;
        private static List<string> FAsmFiles = new List<string>();

        private static bool FNeedRegisterForActivator = false;
        private static readonly HashSet<string> FVisited = new HashSet<string>();

        // используется в автомате распознавания форм для унификации
        private static readonly Dictionary<string, string> FForms = new Dictionary<string, string>
            {
                {"<Concat:", "<A:"},
                {"<concat:", "<A:"},
                {"<format:", "<B:" },
                {"<Format:", "<B:"},
                {"<append:", "<C:"},
                {"<Append:", "<C:"},
                {"<inc:","<D:"},
                {"<dec:","<E:"},
                {"<get:","<F:"},
                {"<sizeof:","<G:"},
                {"<Copy:","<H:"},
                {"<copy:","<H:"},
                {"<substr:","<I:"},
                {"<MakeByteVector:","<J:"},
                {"<ToByteVector:","<J:"},
                {"<GetBytes:","<K:"},
                {"<oneof:","<L:"},
                {"<range:","<M:"},
                {"<regexp:","<N:"},
                {"<regex:","<N:"},
                {"<ToString:", "<O:"},
                {"<HexToInt:","<P:"},
                {"<CheckBit:", "<Q:"},
                {"<StartsWith:","<R:"},
                {"<mod:", "<S:"},
                {"<ToHex:","<T:"},
                {"<ToInt:","<U:"},
                {"<MakeEvent:","<V:"},
                {"<Platform:", "<W:"},
                {"<IfWin32:", "<X:"},
                {"<lhs:", "<Y:"},
                {"<rhs:", "<Z:"},
                {"<Mask:", "<a:"},
                {"<MakeDictionary:", "<b:"},
                {"<Not:", "<c:"},
                {"<not:", "<c:"},
                {"<BcdToInt:", "<d:"},
                {"<IntToBcd:", "<e:"},
                {"<GetNow:", "<f:"},
                {"<Transform:", "<g:"},
                {"<Recognize:", "<h:"},
                {"<TestAndSet:", "<i:"},
                {"<TestAndReset:", "<j:"},
                {"<Compress:", "<k:"},
                {"<GetPanCrc:", "<l:"},
                {"<mul:", "<m:"},
                {"<MakeByteVectorMap:", "<n:"},
                {"<MakeArray:", "<o:"},
                {"<ToArray:", "<o:"},
                {"<MakeSelector:", "<p:"},
                {"<Select:", "<q:"},
                {"<ToCygdrive:", "<r:"},
                {"<?:", "<s:"},
                {"<eval:", "<t:"},
            };

        // используется в автома тичесеом режиме для воссоздания правил
        private static readonly Dictionary<string, string> FActivatorRule = new Dictionary<string, string>();

        // шаблоны для отложенной конвертации
        private static readonly List<DslTemplate> FDslTemplates = new List<DslTemplate>();

        // автомат распознавания форм для унификации
        private static int FMappingsCounter = 0;
        /// <summary>
        /// Root of an in-memory "Hcl" tree. Static initializers run in textual order, so this must
        /// stay above FHclMappings, which adds its "Mappings" child during type initialization.
        /// </summary>
        private static readonly MetaTextLine FHclTransforms = new MetaTextLine(0, "Hcl");
        private static readonly MetaTextLine FHclMappings = FHclTransforms.AddChildren("Mappings", "");
        private static readonly Dictionary<string, string> FNewHandlers = new Dictionary<string, string>();
        private static int FGeneratedHandlersCount = 0;
        private static readonly List<InjectionType> FInjections = new List<InjectionType>();
        private static readonly List<string> FHandlersToDelete = new List<string>();

        #region Код выхода

        /// <summary>
        /// Exit code that Run returns when no exception escapes. During handler conversion, a
        /// nonzero value selects the failure message instead of "Conversion completed.".
        /// </summary>
        private static int FCode = 0;

        #endregion

        #region Поддержка локальных переменных

        private static readonly Dictionary<string, string> FVariables = new Dictionary<string, string>();
        private static int FCounter = 0;
        private static readonly List<string> FGlobalVariables = new List<string>();
        private static readonly Dictionary<string, int> FGlobalVariablesUsage = new Dictionary<string, int>();
        private static readonly Dictionary<string, IList<string>> FGlobalVariableTypes = new Dictionary<string, IList<string>>();
        private static int FMaxUsedRegister = 0;
        private static int FSections = 0;
        private static int FMaxLocalVariableIndex = 9;

        #endregion

        #region Вспомогательные процедуры поддержки прерывания Try-Except в Activator'е

        /// <summary>
        /// Walks the whole tree recursively. Wherever a node has a Try child, the Try and Except
        /// children are replaced by the Verify tree that InstrumentTry builds. An Except without a
        /// Try is left untouched. The recursion runs after the replacement, so it also descends
        /// into the new Verify node.
        /// </summary>
        private static void ExpandTryExcept(string root, MetaTextLine line)
        {
            MetaTextLine pTry = line.QueryNode("Try");
            MetaTextLine pExcept = line.QueryNode("Except");
            if (pTry != null)
            {
                MetaTextLine verify = InstrumentTry(root, pTry, pExcept);
                line.RemoveNode(pTry);
                line.RemoveNode(pExcept);
                line.AddChildren(verify);
            }

            foreach (MetaTextLine node in line.Nodes)
            {
                ExpandTryExcept(root, node);
            }
        }

        /// <summary>
        /// Restarts section numbering at 1 for each Try block and starts attaching at a fresh
        /// Verify node. It returns that root Verify, not the last active node that Instrument
        /// returns.
        /// </summary>
        private static MetaTextLine InstrumentTry(string root, MetaTextLine pTry, MetaTextLine pExcept)
        {
            if (pTry == null) return null;
            FSections = 0;
            MetaTextLine verify = new MetaTextLine(0, "Verify");
            MetaTextLine active = verify;
            active = Instrument(root, ref active, pTry, pExcept);
            return verify;
        }

        /// <summary>
        /// Handles the children of pTry in order, dispatching on the prefix of each trimmed action.
        /// active is the node where new sections attach; it moves as Receive, Send and Raise
        /// sections open and is carried both by ref and by the return value. Nested Try/Except
        /// children are skipped, and actions matching no prefix are ignored.
        /// </summary>
        private static MetaTextLine Instrument(string root, ref MetaTextLine active, MetaTextLine pTry, MetaTextLine except)
        {
            foreach (MetaTextLine node in pTry.Nodes)
            {
                if ((node.Key == "Try") || (node.Key == "Except")) continue;
                string action = node.KeyValue.Trim();
                if (action.StartsWith("Receive"))
                {
                    // Drops the 7 characters of "Receive" without trimming, so "Receive Ack"
                    // leaves " Ack".
                    action = action.Substring(7);
                    if (active.Key != "Verify")
                    {
                        // к этому моменту состояния Send и Raise уже должны быть завершены
                        // и верификация входящих сообщение должна уже проходить
                        // открываем новую секцию в Верификации
                        active = active.AddNode("Receive");
                    }

                    // The counter is shared with Send sections and numbered catch branches, so
                    // numbers rise across the whole Try block.
                    FSections++;
                    // Produces a line text such as "3: Ack" for the third section of the block.
                    MetaTextLine section = new MetaTextLine(0, FSections + ":" + action);
                    section.AddRange(node.Nodes);
                    active.AddChildren(section);

                    // добавляем обработку исключения
                    if ((active.QueryNode("Default") == null) && except != null)
                    {
                        // With several Except children, each becomes its own branch: a Default
                        // child becomes a node named by its Value, and any other child gets a new
                        // numbered section "n : key value". With exactly one child, everything is
                        // wrapped in a single Default node. With zero children, nothing is added.
                        // The whole step is skipped when active already has a Default child.
                        if (except.Nodes.Count != 1)
                        {
                            foreach (MetaTextLine catchNode in except.Nodes)
                            {
                                MetaTextLine command;
                                if (catchNode.Key == "Default")
                                    command = new MetaTextLine(0, catchNode.Value);
                                else
                                {
                                    FSections++;
                                    command = new MetaTextLine(0, FSections + " : " + catchNode.KeyValue);
                                }

                                foreach (MetaTextLine cn in catchNode.Nodes)
                                {
                                    // The catch children are cloned so the same Except block can
                                    // attach to several Receive sections without sharing nodes.
                                    command.AddChildren(cn.Clone());
                                }

                                active.AddChildren(command);
                            }
                        }
                        else
                        {
                            MetaTextLine defNode = new MetaTextLine(0, "Default");
                            // это НЕ синхронизация
                            foreach (MetaTextLine cn in except.Nodes)
                            {
                                defNode.AddChildren(cn.Clone());
                            }

                            active.AddChildren(defNode);
                        }
                    }

                    // текущая секция - это приём, все последующие действия должны проходить в неё
                    active = section;
                    continue;
                }

                if (action.StartsWith("Send"))
                {
                    // Strips "Send" and trims, so "Send Req" becomes "Req".
                    action = action.Substring(4).Trim();
                    // Consecutive Send actions share one Send node. The first Send on a fresh
                    // Verify renames that node to Send instead of nesting under it.
                    if (active.Key != "Send")
                    {
                        if (active.Key == "Verify") active.Key = "Send"; // прикрепляем новую секцию к текущей ветке
                        else
                        {
                            active = active.AddNode("Send"); // начинаем новую ветку исполнения
                        }
                    }

                    FSections++;
                    // For example, with FSections at 1, "Send Req" adds child "1" with value "Req"
                    // and moves the action's children under it.
                    MetaTextLine sendSection = active.AddChildren(FSections.ToString(), action);
                    sendSection.AddRange(node.Nodes);
                    continue;
                }

                if (action.StartsWith("foreach"))
                {
                    // Unrolls a loop. For each array value, the node is cloned, the loop variable
                    // is substituted into the clone, and the clone is instrumented recursively, so
                    // each iteration appends at the current active node in order.
                    string foreachCondition = action.Substring(7).Trim();
                    if (foreachCondition.StartsWith("(") && foreachCondition.EndsWith(")"))
                        foreachCondition = foreachCondition.Substring(1, foreachCondition.Length - 2);
                    // IndexOf(" in ")+1 points at the "i" of "in". When that text is missing, the
                    // result is 0 and the first "in" anywhere is used. Example: "x in [1,2]" gives
                    // n=2, varName "x" and arrDesc "[1,2]".
                    int n = foreachCondition.IndexOf(" in ", StringComparison.Ordinal) + 1;
                    if (n == 0) n = foreachCondition.IndexOf("in");
                    string varName = foreachCondition.Substring(0, n).Trim();
                    string arrDesc = foreachCondition.Substring(n + 2).Trim();
                    IEnumerable<string> arrValues = MetaText.ParseArray(arrDesc);

                    foreach (string cycleValue in arrValues)
                    {
                        Dictionary<string, string> pairs = new Dictionary<string, string>();
                        pairs.Add(varName, cycleValue);
                        MetaTextLine proc = node.Clone();
                        Refactor.UpdateProcedureBody(proc, pairs);
                        active = Instrument(root, ref active, proc, except);
                    }

                    continue;
                }

                if (action.StartsWith("Call"))
                {
                    // Removes optional angle brackets, then loads Templates/<name>.utx under root.
                    string procName = action.Substring(4).Trim();
                    if (procName.StartsWith("<") && procName.EndsWith(">")) procName = procName.Substring(1, procName.Length - 2);
                    MetaTextLine doc = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + "Templates" + Path.DirectorySeparatorChar + procName + ".utx");
                    MetaTextLine call = doc.QueryNode("Procedure");
                    if (call != null)
                    {
                        Dictionary<string, string> varDescriptors = new Dictionary<string, string>();
                        foreach (MetaTextLine mask in call.Nodes)
                        {
                            // Defaults come from the Procedure section's children, and Add throws
                            // if a key repeats there. The call node's children then override them
                            // through the indexer, which can also introduce new keys.
                            varDescriptors.Add(mask.Key, mask.KeyValue);
                        }

                        foreach (MetaTextLine prop in node.Nodes)
                        {
                            varDescriptors[prop.Key] = prop.KeyValue;
                        }

                        MetaTextLine template = doc.QueryNode("Template");
                        MetaTextLine body = template;
                        // The parsed Template section is substituted and instrumented in place.
                        // The file is parsed anew on every Call, so no tree is shared between
                        // calls.
                        Refactor.UpdateProcedureBody(body, varDescriptors);
                        active = Instrument(root, ref active, body, except);
                    }
                    else
                    {
                        // A template without a Procedure section aborts the whole conversion; Run
                        // catches the exception and returns -1.
                        throw new Exception("Ошибка обработки " + root + Path.DirectorySeparatorChar + "handlers.utx : Процедура " + procName + " не определена.");
                    }
                    continue;
                }

                if (action.StartsWith("Raise"))
                {
                    // Consecutive Raise actions share one Raise node, and a fresh Verify is
                    // renamed to Raise. Children are appended directly, without a numbered
                    // section.
                    if (active.Key != "Raise")
                    {
                        if (active.Key == "Verify")
                        {
                            active.Key = "Raise";
                        }
                        else
                        {
                            active = active.AddNode("Raise");
                        }
                    }

                    active.AddRange(node.Nodes);
                    continue;
                }
            }
            return active;
        }

        #endregion

        #region Процедуры конертации протокола

        /// <summary>
        /// Copies every .utx file from root into obj. After an IOException it waits 800 ms and
        /// retries once; a second failure propagates. For each module.utx found (case-insensitive),
        /// RewriteModuleUtx is called with root and obj rather than the file path.
        /// </summary>
        private static void ConvertProtocol(string root, string debug, string obj)
        {
            List<string> protocols = new List<string>();
            foreach (string file in Directory.EnumerateFiles(root, "*.utx"))
            {
                string fname = Path.GetFileName(file);
                try
                {
                    LongFile.Copy(file, obj + Path.DirectorySeparatorChar + fname);
                }
                catch (IOException)
                {
                    Console.WriteLine("[WARNING] Проблема доступа к файлу: " + file);
                    Thread.Sleep(800);
                    LongFile.Copy(file, obj + Path.DirectorySeparatorChar + fname);
                }

                if (fname.ToLower() == "module.utx")
                {
                    protocols.Add(obj + Path.DirectorySeparatorChar + fname);
                }
            }

            foreach (string file in protocols)
            {
                Console.WriteLine("Processing protocol: {0}", file);
                RewriteModuleUtx(root, obj, FindGoal(root));
            }
        }

        /// <summary>
        /// Registers the rules on the static transformators each time it is called, then converts
        /// and packs. Every exception along the way is printed and turned into -1.
        /// </summary>
        private static int Run(CommandLineArguments args)
        {
            // Укомплектовали трансформатор правилами:
            FTransformator.AddRule(new RaiseActivatorTransform());
            FTransformator.AddRule(new RaiseEventTransform());
            FTransformator.AddRule(new AnswerTransform());
            FTransformator.AddRule(new AnswerShortTransform());
            FTransformator.AddRule(new SentToTargetTransform());
            FTransformator.AddRule(new SentSelfTargetTransform());
            FTransformator.AddRule(new SentSelfTargetTransform2());

            FOptimizer.AddRule(new MinimizeVerificationsTransform());
            FOptimizer.AddRule(new MinimizeVerificationsTransformDual());

            try
            {
                string config = args.Input;
                string output = args.Output;

                string core = args.CorePath;
                // The quotes are stripped independently, so a lone leading or trailing quote is
                // removed as well.
                if (config.StartsWith("\"")) config = config.Substring(1);
                if (config.EndsWith("\"")) config = config.Substring(0, config.Length - 1);

                // The toolchain root is the folder that contains the core executable.
                FToolchainRoot = Path.GetDirectoryName(core); // корень тулчейна нужен для составления путей

                // The same redirected, shell-less process is used by both branches; only its
                // arguments are set inside them.
                Process p = new Process();
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;

                if (File.Exists(config + Path.DirectorySeparatorChar + "handlers.utx"))
                {
                    string debug = config + Path.DirectorySeparatorChar + "Debug";
                    string obj = config + Path.DirectorySeparatorChar + "Debug" + Path.DirectorySeparatorChar + "obj";
                    PrepareTemporaryFolder(debug, obj);

                    // Any args.Native value other than "-native" or "-hnext" leaves both flags
                    // false.
                    bool native = (args.Native == "-native");
                    bool useHNext = (args.Native == "-hnext");

                    Convert(config, debug, obj, native, useHNext);
                    if (FCode == 0)
                    {
                        Console.WriteLine("Conversion completed.");
                    }
                    else
                    {
                        Console.WriteLine("[FATAL] Conversion failed.");
                    }

                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.Arguments = "-main Eldavel.Framework.UtxTransformer.Scheme -mode \"pack\" -inputdir \"" + obj + "\" -output \"" + output + "\"";
                }
                else
                {
                    string debug = config + Path.DirectorySeparatorChar + "Debug";
                    string obj = config + Path.DirectorySeparatorChar + "Debug" + Path.DirectorySeparatorChar + "obj";
                    PrepareTemporaryFolder(debug, obj);

                    // Если в папке присутствует подпапка Templates или файл scheme.utx - конвертация схемы,
                    // в противном случае - конвертация протокола.
                    if (Directory.Exists(config + Path.DirectorySeparatorChar + "Templates") ||
                        File.Exists(config + Path.DirectorySeparatorChar + "scheme.utx") ||
                        File.Exists(config + Path.DirectorySeparatorChar + "Scheme.utx")
                        )
                    {
                        ConvertScheme(config, debug, obj);
                    }
                    else
                    {
                        ConvertProtocol(config, debug, obj);
                    }

                    Console.WriteLine("Conversion completed.");

                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.Arguments = "-main Eldavel.Framework.UtxTransformer.Scheme -mode \"pack\" -inputdir \"" + obj + "\" -output \"" + output + "\"";
                }

                p.StartInfo.FileName = core;
                Console.WriteLine("Starting : {0}", core);

                // ReadToEnd blocks until the child closes its output, so the loop usually runs
                // once. A nonzero packer exit code is passed to RegisterError.
                if (p.Start())
                {
                    while (!p.HasExited)
                    {
                        string vs = p.StandardOutput.ReadToEnd();
                        Console.Write(vs);
                    }
                    if (p.ExitCode != 0) RegisterError("Упаковщик завершился с кодом " + p.ExitCode);
                }

                return FCode;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return -1;
            }
        }
        #endregion

        #region Процедуры конвертации схемы

        /// <summary>
        /// Every copied .utx except module, watermark and ui (case-insensitive) counts as a scheme
        /// and is rewritten in its obj copy, so the files in root stay unchanged. RewriteModuleUtx
        /// then runs once.
        /// </summary>
        private static void ConvertScheme(string root, string debug, string obj)
        {
            List<string> schemes = new List<string>();
            foreach (string file in Directory.GetFiles(root, "*.utx"))
            {
                string fname = Path.GetFileName(file);
                LongFile.Copy(file, obj + Path.DirectorySeparatorChar + fname);
                string nm = fname.ToLower();
                if ((nm != "module.utx") && (nm != "watermark.utx") && (nm != "ui.utx"))
                {
                    schemes.Add(obj + Path.DirectorySeparatorChar + fname);
                }
            }

            foreach (string s in schemes)
            {
                Console.WriteLine("Processing scheme: {0}", s);
                UpdateScheme(root, s);
            }

            RewriteModuleUtx(root, obj, FindGoal(root));
        }

        private static void UpdateScheme(string root, string s)
        {
            // A file that fails to parse is left as copied.
            MetaTextLine scheme = MetaTextParser.ParseFile(s);
            if (scheme == null) return;

            foreach (MetaTextLine layerNode in scheme.Nodes)
            {
                // Templates are expanded before inline links, so instances brought in from
                // templates can carry Links children that ExpandSchemeLinks then converts.
                if (layerNode.Key == "<root>") continue;
                foreach (MetaTextLine hiveNode in layerNode.Nodes)
                {
                    UpdateSchemeHive(root, hiveNode);
                    ExpandSchemeLinks(hiveNode);
                }
            }

            Console.WriteLine("Writing file: {0}", s);
            string text = scheme.Serialize("").TrimStart();
            // The result is written back in code page 1251.
            File.WriteAllBytes(s, Encoding.GetEncoding(1251).GetBytes(text));
        }

        /// <summary>
        /// Moves each instance's own Links children into the hive's Links section as "directed"
        /// links from the instance to the link key. The role is the link's value, or its key when
        /// the value is empty. Expects the hive to have both Instances and Links.
        /// </summary>
        private static void ExpandSchemeLinks(MetaTextLine hive)
        {
            MetaTextLine instances = hive.QueryNode("Instances");
            MetaTextLine links = hive.QueryNode("Links");

            // Temporary numeric keys continue after the existing links and are replaced by the
            // renumbering below.
            FSections = links.Nodes.Count; // качество обратного связывания нод можно нарушить путём созданий новых связей

            List<MetaTextLine> clean = new List<MetaTextLine>();
            foreach (MetaTextLine node in instances.Nodes)
            {
                MetaTextLine nodeLinks = node.QueryNode("Links");
                if (nodeLinks != null)
                {
                    clean.Add(node);
                    foreach (MetaTextLine link in nodeLinks.Nodes)
                    {
                        FSections++;
                        MetaTextLine directLink = links.AddChildren(FSections.ToString(), "directed");
                        directLink.AddChildren("To", link.Key);
                        directLink.AddChildren("From", node.Key);
                        string role = string.IsNullOrEmpty(link.KeyValue) ? link.Key : link.KeyValue;
                        directLink.AddChildren("Role", role);
                        // A Create value in the instance's Links section is copied onto every link
                        // generated from that instance.
                        MetaTextLine create = nodeLinks.QueryNode("Create");
                        if (create != null)
                            directLink.AddChildren("Create", create.KeyValue);
                    }
                }
            }

            // Removal happens after the loop because instances is being enumerated above.
            foreach (MetaTextLine node in clean)
            {
                node.RemoveNode("Links");
            }

            int autoInc = 0;
            int padLength = 2;
            // Keys are zero-padded: 99 links give "01".."99", while 100 links give "001".."100".
            if (links.Nodes.Count > 99) padLength = 3;
            foreach (MetaTextLine link in links.Nodes)
            {
                autoInc++;
                link.Key = autoInc.ToString().PadLeft(padLength, '0');
            }
            FixParents(instances);
            FixParents(links);
        }

        /// <summary>
        /// Replaces each instance whose value names a file in root/Templates with that template's
        /// Instances and Links sections. The instance's children override the template's Properties
        /// defaults, and unknown properties only warn. A template missing a section registers an
        /// error and leaves the instance in place, because the instance is removed only after all
        /// checks pass.
        /// </summary>
        private static void UpdateSchemeHive(string root, MetaTextLine hive)
        {
            List<MetaTextLine> clean = new List<MetaTextLine>();

            MetaTextLine instances = hive.QueryNode("Instances");
            MetaTextLine links = hive.QueryNode("Links");

            // Candidates are gathered first because the second loop changes instances.
            foreach (MetaTextLine node in instances.Nodes)
            {
                if (File.Exists(root + Path.DirectorySeparatorChar + "Templates" + Path.DirectorySeparatorChar + node.KeyValue + ".utx"))
                {
                    clean.Add(node);
                }
            }

            foreach (MetaTextLine node in clean)
            {
                // Вырежем узел и вставим шаблон
                Console.WriteLine("Expanding template " + node.KeyValue + " for node " + node.Key);
                MetaTextLine doc = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + "Templates" + Path.DirectorySeparatorChar + node.KeyValue + ".utx");
                if (doc != null)
                {
                    doc = doc.QueryNode("Template");
                    if (doc == null)
                    {
                        RegisterError(string.Format("Template file {0} is malformed!", node.KeyValue + ".utx"));
                        continue;
                    }
                    // сначала займёмся передачей переменных
                    Dictionary<string, string> args = new Dictionary<string, string>();
                    MetaTextLine properties = doc.QueryNode("Properties") ?? doc.AddNode("Properties");
                    foreach (MetaTextLine property in node.Nodes)
                    {
                        MetaTextLine p = properties.QueryNode(property.Key);
                        if (p == null)
                        {
                            Console.WriteLine("[WARNING] Template {0} does not have property {1}!", node.KeyValue, property.Key);
                        }
                        else p.KeyValue = property.KeyValue;
                    }

                    foreach (MetaTextLine p in properties.Nodes)
                        args.Add(p.Key, p.KeyValue);

                    MetaTextLine tplInstances = doc.QueryNode("Instances");
                    if (tplInstances == null)
                    {
                        RegisterError(string.Format("Could not find Instances section in scheme template {0}!", node.KeyValue + ".utx"));
                        continue;
                    }
                    Refactor.UpdateProcedureBody(tplInstances, args);

                    MetaTextLine tplLinks = doc.QueryNode("Links");
                    if (tplLinks == null)
                    {
                        RegisterError(string.Format("Could not find Links section in scheme template {0}!", node.KeyValue + ".utx"));
                        continue;
                    }
                    Refactor.UpdateProcedureBody(tplLinks, args);

                    instances.RemoveNode(node);

                    // корректируем связи в шаблоне
                    foreach (MetaTextLine tlink in tplLinks.Nodes)
                    {
                        MetaTextLine from = tlink.QueryNode("From");
                        MetaTextLine to = tlink.QueryNode("To");

                        if (from != null)
                        {
                            // Link endpoints that name a template instance get the same prefix as
                            // the copied nodes. For example, inner "B" in instance "A" becomes
                            // "A.B"; endpoints outside the template stay as they are.
                            if (tplInstances.QueryNode(from.KeyValue) != null)
                                from.KeyValue = node.Key + "." + from.KeyValue;
                        }

                        if (to != null)
                        {
                            if (tplInstances.QueryNode(to.KeyValue) != null)
                                to.KeyValue = node.Key + "." + to.KeyValue;
                        }
                        // Temporary key such as "T_A_5" when four links already exist; the
                        // renumbering below replaces it.
                        tlink.Key = node.KeyValue + "_" + node.Key + "_" + (links.Nodes.Count + 1);
                        links.AddChildren(tlink);
                    }

                    // копируем ноды шаблона
                    foreach (MetaTextLine tnode in tplInstances.Nodes)
                    {
                        // Template nodes are renamed and moved straight from the parsed document
                        // into the hive.
                        tnode.Key = node.Key + "." + tnode.Key;
                        instances.AddChildren(tnode);
                    }
                }
            }

            int autoInc = 0;
            int padLength = 2;
            if (links.Nodes.Count > 99) padLength = 3;
            foreach (MetaTextLine link in links.Nodes)
            {
                autoInc++;
                link.Key = autoInc.ToString().PadLeft(padLength, '0');
            }
            FixParents(instances);
            FixParents(links);
        }

        #endregion

        #region Анализ переходов к нативному режиму обработки протокола

        /// <summary>
        /// True when any activator under Verify has a reaction (Raise checked before Send) that
        /// itself contains a Receive child. A handler without Verify gives false.
        /// </summary>
        private static bool CanRemoveReceiveSections(MetaTextLine handler)
        {
            MetaTextLine verify = handler.QueryNode("Verify");
            if (verify == null) return false;

            foreach (MetaTextLine activator in verify.Nodes)
            {
                MetaTextLine reaction = activator.QueryNode("Raise") ?? activator.QueryNode("Send");

                if (reaction != null)
                {
                    if (reaction.QueryNode("Receive") != null) return true;
                }
            }

            return false;
        }
        #endregion

        #region Процедуры работы с файловой системой

        /// <summary>
        /// First tries one recursive delete and ignores any error. If the folder still exists, it
        /// deletes files and subfolders one by one, and errors in that pass propagate. After the
        /// second pass the folder itself remains, emptied.
        /// </summary>
        private static void ClearFolder(string folderName)
        {
            // массированная атака на все деректории:
            try
            {
                Directory.Delete(folderName, true);
            }
            catch (Exception)
            {
            }

            // точечная атака по списку
            DirectoryInfo dir = new DirectoryInfo(folderName);

            if (dir.Exists)
            {
                foreach (FileInfo fi in dir.GetFiles()) { fi.Delete(); };

                foreach (DirectoryInfo di in dir.GetDirectories())
                {
                    ClearFolder(di.FullName);
                    di.Delete();
                }
            }
        }

        /// <summary>
        /// Errors while clearing Debug are printed, except DirectoryNotFoundException, and never
        /// stop the run. Because obj sits inside Debug, clearing Debug also removes stale obj
        /// output before both folders are recreated with platform separators.
        /// </summary>
        private static void PrepareTemporaryFolder(string debug, string obj)
        {
            try
            {
                if (Directory.Exists(debug)) ClearFolder(debug);
            }
            catch (Exception e)
            {
                if (!(e is DirectoryNotFoundException)) Console.WriteLine("[FATAL] {0}", e.Message);
            }

            Directory.CreateDirectory(debug.Replace("\\", "" + Path.DirectorySeparatorChar));
            Directory.CreateDirectory(obj.Replace("\\", "" + Path.DirectorySeparatorChar));
        }
        #endregion

        /// <summary>
        /// If the arguments fail to parse, usage is printed and 0x70000001 is returned without
        /// running a conversion.
        /// </summary>
        private static int Main(string[] args)
        {
            ConsoleExtensions.SetConsoleFont("Lucida Console"); // шрифт с псевдографикой
            Console.OutputEncoding = Encoding.GetEncoding(1251);

            Console.WriteLine("[ZALNOVEL] Компилятор HCL [Code Warrior]");
            Console.WriteLine("Версия: " + BuildInfo.BuildId);
            Console.WriteLine("© 2000-2018, Zalnovel Softworks");
            Console.WriteLine();

            Console.WriteLine("Анализ параметров командной строки:");
            CommandLineArguments ars = CommandLineArgumentsParser.ParseArguments<CommandLineArguments>(args);

            if (ars == null)
            {
                Console.WriteLine("[ERROR] Ошибка разбора параметров командной строки");
                CommandLineArgumentsParser.PrintDocumentation<CommandLineArguments>("hcl.exe");
                return 0x70000001;
            }
            return Run(ars);
        }

        /// <summary>
        /// Maps ExitCodes.SUCCESS to 0; every other code prints an unknown-error message and
        /// returns 0x70000000.
        /// </summary>
        private static int Fail(ExitCodes code)
        {
            switch (code)
            {
                case ExitCodes.SUCCESS:
                    return 0;
            }

            Console.WriteLine("[ERROR] Неизвестная ошибка");
            return 0x70000000;
        }
    }
}
