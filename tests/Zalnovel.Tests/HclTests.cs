/*
 * Runs hcl end to end on a copy of the g-12 example, and tests its parts on their own: DSL
 * templates, structural matching, transformation rules and verification minimizing. CopyModule
 * builds a fresh goal folder and Hcl runs the program on it. The tests then read handlers.utx,
 * Gate.utx and module.utx under Debug/obj, and the pack two folders above the module. Tests that
 * change the module write to its files after CopyModule and before Hcl.
 */
using System.IO;
using System.Linq;
using Xunit;
using Zalnovel.Ai;
using Zalnovel.Model;
using Zalnovel.Tools.HCL;

namespace Zalnovel.Tests
{
    public class HclTests
    {
        /// <summary>Copies the example goal into a new folder: &lt;tmp&gt;/g-12/modules/Gate, references, include.</summary>
        internal static string CopyModule()
        {
            var source = Path.Combine(Programs.Root, "examples", "hcl", "g-12");
            var goal = Path.Combine(Programs.TempDir(), "g-12");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).Where(f => !f.Contains("Debug")))
            {
                var target = Path.Combine(goal, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Directory.CreateDirectory(Path.Combine(goal, "include"));
            return Path.Combine(goal, "modules", "Gate");
        }

        /// <summary>
        /// Writes the pack as gate.pack in the goal folder, next to modules. Passes the core with
        /// its full path under Programs.Bin, and appends any extra options last.
        /// </summary>
        internal static int Hcl(string module, string options, out string output)
        {
            var pack = Path.Combine(module, "..", "..", "gate.pack");
            return Programs.Run("hcl", $"-mode m -inputdir \"{module}\" -output \"{pack}\" \"{Programs.Bin}/core\" {options}", out output);
        }

        [Fact]
        public void ConvertsHandlersAndPacksThem()
        {
            var module = CopyModule();
            Assert.Equal(0, Hcl(module, "", out var output));
            Assert.Contains("Conversion completed.", output);

            var obj = Path.Combine(module, "Debug", "obj");
            var handlers = Programs.Read(Path.Combine(obj, "handlers.utx")).Replace("\r", "");
            // Call merged into Set, the DSL template into Raise, Answer into Send, globals into registers
            Assert.StartsWith("Gate\n\tOnStart : 45\n\t\tSet\n\t\t\t$C : 2\n\t\tSend : $B\n\t\t\tPay.Request : 1\n\t\t\t\tAmount : $A\n\t\tRaise\n\t\t\tPay.Notice : 1\n\t\t\t\tNote : \"start\"\n\tOnReply : 3\n", handlers);
            Assert.Contains("\t\t\t\tSend : $D\n\t\t\t\t\tPay.Failed : 1\n", handlers);
            Assert.DoesNotContain("Answer", handlers);
            Assert.DoesNotContain("Call", handlers);
            Assert.DoesNotContain("Try", handlers);
            Assert.Contains("\tHlr0 : 69\n\t\tSend : $B\n\t\t\tPay.Cancel : 1\n", handlers);
            // The handler made for the Pay.Abort catch is Hlr0. Gate.utx names it on the
            // transition with target @es1, and handlers.utx has a matching Hlr0 entry of type 69.
            Assert.Contains("\t\t\t\tPay.Abort : @es1\n\t\t\t\t\tHandler : Hlr0\n", Programs.Read(Path.Combine(obj, "Gate.utx")).Replace("\r", ""));

            var moduleUtx = Programs.Read(Path.Combine(obj, "module.utx")).Replace("\r", "");
            // In the default mode, globals become registers, and module.utx declares them as
            // Variable entries. The goal folder's name ends the file as the Goal line.
            Assert.Contains("\t\t\tVariable : $B\n", moduleUtx);
            Assert.EndsWith("\tGoal : g-12", moduleUtx);

            var pack = Path.Combine(module, "..", "..", "gate.pack");
            var packed = Programs.Read(pack).Replace("\r", "");
            // The pack holds module.utx under a relative path and the handlers text exactly as
            // written, so both files must be final before packing.
            Assert.Contains("./module.utx", packed);
            Assert.Contains(handlers, packed);
        }

        [Fact]
        public void NativeModeKeepsGlobalNames()
        {
            var module = CopyModule();
            // With -native, targets keep their global names such as <Host> instead of registers,
            // and module.utx declares no Variable entries.
            Assert.Equal(0, Hcl(module, "-native", out _));
            var handlers = Programs.Read(Path.Combine(module, "Debug", "obj", "handlers.utx"));
            Assert.Contains("Send : <Host>", handlers);
            Assert.DoesNotContain("Variable", Programs.Read(Path.Combine(module, "Debug", "obj", "module.utx")));
        }

        [Fact]
        public void AHandlerThatNoTransitionNamesFails()
        {
            var module = CopyModule();
            // The appended handler is named by no transition in Gate.utx. The run exits with 1,
            // reports the error code followed by the handler's name, and ends with a fatal line.
            File.AppendAllText(Path.Combine(module, "handlers.utx"), "\tOrphan\n\t\tRaise\n\t\t\tX : 1\n");
            Assert.Equal(1, Hcl(module, "", out var output));
            Assert.Contains("[ERROR] E0020004 Такой обработчик не привязан к переходам Orphan", output);
            Assert.Contains("[FATAL] Conversion failed.", output);
        }

        [Fact]
        public void ConversionKeepsEveryReaction()
        {
            var module = CopyModule();
            // The rewritten handlers cover three Calls in a row, a closure template, a
            // multi-message Send, a Verify with three different sources, a Try with an Except that
            // has a Default and a catch, and Verify sections marked "-" that have no condition.
            Programs.Write(Path.Combine(module, "handlers.utx"), "Gate\n" +
                "\tOnStart\n\t\tCall Audit\n\t\t\tLevel : 2\n\t\tCall Audit\n\t\t\tLevel : 3\n\t\tCall Audit\n\t\t\tLevel : 4\n\t\tTrace warn\n" +
                "\t\tSend\n\t\t\t0 : <Host>\n\t\t\t\tPay.Request : 1\n\t\t\t\tPay.Notice : 2\n" +
                "\tOnReply\n\t\tVerify\n" +
                "\t\t\t0 : *\n\t\t\t\tPay.Response\n\t\t\t\t\tCode : 1\n\t\t\t\tRaise\n\t\t\t\t\tPay.Seen : 1\n" +
                "\t\t\t1 : <Host>\n\t\t\t\tPay.Response\n\t\t\t\t\tCode : 0\n\t\t\t\tRaise\n\t\t\t\t\tPay.Done : 1\n" +
                "\t\t\t2 : <Result>\n\t\t\t\tPay.Response\n\t\t\t\t\tCode : 0\n\t\t\t\tRaise\n\t\t\t\t\tPay.Other : 1\n" +
                "\tOnPing\n\t\tVerify\n\t\t\t0 : <Host>\n\t\t\t\tPay.Ping\n\t\t\t\tSend : <Host>\n\t\t\t\t\tPay.Pong : 1\n\t\t\t\tRaise\n\t\t\t\t\tPay.Seen : 2\n" +
                "\tOnCancel\n\t\tTry\n\t\t\t1 : Send <Host>\n\t\t\t\tPay.Cancel : 1\n\t\t\t2 : Receive <Host>\n\t\t\t\tPay.Cancelled\n" +
                "\t\tExcept\n\t\t\tDefault\n\t\t\t\tRaise\n\t\t\t\t\tPay.Error : 1\n\t\t\t3 : <Host>\n\t\t\t\tPay.Refused\n\t\t\t\tRaise\n\t\t\t\t\tPay.Error : 2\n" +
                "\tOnCheck\n\t\tVerify\n\t\t\t0 : -\n\t\t\t\t<Amount> : 1\n\t\t\t\tRaise\n\t\t\t\t\tPay.Checked : 1\n" +
                "\t\t\t1 : -\n\t\t\t\tSet\n\t\t\t\t\t<Result> : 2\n\t\t\t\tRaise\n\t\t\t\t\tPay.Checked : 2\n");
            // OnCheck is named by two transitions to check that a shared handler is converted
            // once. The final Done state is written without a Transitions node.
            Programs.Write(Path.Combine(module, "Gate.utx"), "Gate\n\tStates\n\t\tIdle\n\t\t\tTransitions\n" +
                "\t\t\t\tPay.Start : Waiting\n\t\t\t\t\tHandler : OnStart\n\t\t\t\tPay.Abort : Idle\n\t\t\t\t\tHandler : OnCancel\n" +
                "\t\t\t\tPay.Check : Idle\n\t\t\t\t\tHandler : OnCheck\n\t\t\t\tPay.Recheck : Idle\n\t\t\t\t\tHandler : OnCheck\n" +
                "\t\tWaiting\n\t\t\tTransitions\n\t\t\t\tPay.Response : Done\n\t\t\t\t\tHandler : OnReply\n\t\t\t\tPay.Ping : Waiting\n\t\t\t\t\tHandler : OnPing\n" +
                "\t\tDone\n\t\t\tIsEndState : True\n\tOptions\n"); // a final state has no Transitions
            // The template goes into the module's Templates folder so that the "Trace warn" line
            // in OnStart is expanded during the run.
            Programs.Write(Path.Combine(module, "Templates", "Trace.dsl"), TraceDsl);
            Assert.Equal(0, Hcl(module, "", out _));

            var obj = Path.Combine(module, "Debug", "obj");
            var handlers = Programs.Read(Path.Combine(obj, "handlers.utx")).Replace("\r", "");
            Assert.DoesNotContain("Call", handlers);                            // every Call expanded, in order
            Assert.Contains("\t\tSet\n\t\t\t$C : 4\n", handlers);
            Assert.Contains("\t\tRaise\n\t\t\tPay.Log : 1\n\t\t\t\tLevel : warn\n", handlers); // the closure's argument
            Assert.Contains("\t\tSend : $B\n\t\t\tPay.Request : 1\n\t\t\tPay.Notice : 2\n", handlers); // a one-step Send keeps its order
            Assert.Contains("\t\t\t\t\tPay.Other : 1\n", handlers);              // a section of another source stays
            Assert.Contains("\tOnPing : 13\n\t\tSend : $B\n\t\t\tPay.Pong : 1\n\t\tRaise\n\t\t\tPay.Seen : 2\n", handlers);
            Assert.Contains("\t\t\t\t\tPay.Checked : 2", handlers);              // a section without a condition
            // the handler of a Default transition keeps its Default section, the other catch gets its own handler
            Assert.Contains("\t\t\t\tDefault : Idle\n\t\t\t\t\tHandler : Hlr4\n\t\t\t\tPay.Refused : Idle\n\t\t\t\t\tHandler : Hlr5\n",
                Programs.Read(Path.Combine(obj, "Gate.utx")).Replace("\r", ""));
            Assert.Contains("\tHlr4 : 1\n\t\tPay.Error : 1\n\tHlr5 : 1\n\t\tPay.Error : 2", handlers);
        }

        /// <summary>
        /// "DSL : Trace *" marks lines that start with Trace, and Format binds the next word to
        /// level. So "Trace warn" becomes the Template with level replaced: Raise, Pay.Log : 1,
        /// Level : warn.
        /// </summary>
        const string TraceDsl = "DSL : Trace *\nFormat : <level>\nTemplate\n\tRaise\n\t\tPay.Log : 1\n\t\t\tLevel : level\n";

        [Fact]
        public void DslClosureTemplateTakesItsArguments()
        {
            var file = Path.Combine(Programs.TempDir(), "Trace.dsl");
            Programs.Write(file, TraceDsl);
            // Load reads the keyword into DslString. Transform then replaces the handler's child
            // in place, which is why the test reads handler.Nodes[0] again afterward.
            var template = Core.DslTemplate.Load(file);
            Assert.Equal("Trace", template.DslString);
            var handler = Tree("H\n\tTrace warn\n");
            template.Transform(handler.Nodes[0], null);
            Assert.Equal("Raise\n\tPay.Log : 1\n\t\tLevel : warn", handler.Nodes[0].Serialize("").Trim().Replace("\r", ""));
        }

        /// <summary>
        /// Writes the text to a temporary file and returns its first top-level node.
        /// </summary>
        static MetaTextLine Tree(string text)
        {
            var file = Path.Combine(Programs.TempDir(), "t.utx");
            Programs.Write(file, text);
            return Parsing.MetaTextParser.ParseFile(file).Nodes[0];
        }

        [Fact]
        public void StructuralMatchPatterns()
        {
            // The pattern captures one node of any name as Message, an optional Set section whose
            // children form the Items collection, and the value of a required To line as Target.
            var pattern = new MetaTextLine("Answer");
            pattern.AddChildren("<sm-node(Message)>", "<sm-*>");
            pattern.AddChildren("<sm-optional-section(Set)>", "<sm-*>").AddChildren("<sm-collection(Items)>", "");
            pattern.AddChildren("To", "<sm-variable(Target)>");

            // The last argument false matches the pattern at the given node itself. The test at
            // the end passes true, which also searches the node's subtree.
            var match = StructuralMatch.Match(pattern, Tree("Answer\n\tTo : <Host>\n\tPay.Done : 1\n\tSet\n\t\ta : 1\n\t\tb : 2\n"), false);
            Assert.Equal("Pay.Done", match.QueryNamedNode("Message").Key);
            Assert.Equal(2, match.Collections["Items"].Count);
            Assert.Equal("<Host>", match.QueryPropertyValue("Target"));

            Assert.NotNull(StructuralMatch.Match(pattern, Tree("Answer\n\tTo : x\n\tPay.Done\n"), false)); // the optional section may be missing
            Assert.Null(StructuralMatch.Match(pattern, Tree("Answer\n\tTo : x\n\tA\n\tB\n"), false));      // one node expected
            Assert.Null(StructuralMatch.Match(pattern, Tree("Answer\n\tPay.Done\n"), false));              // To is required
            Assert.NotNull(StructuralMatch.Match(pattern, Tree("H\n\tAnswer\n\t\tTo : x\n\t\tM\n"), true));   // found in a subtree
        }

        /// <summary>
        /// Runs one rule over the tree and returns the transformator's firing count. The tests
        /// compare it with the number of rewrites they expect.
        /// </summary>
        static int Fire(IStructureTransformationRule rule, MetaTextLine root)
        {
            var transformator = new HierarchicalTransformator();
            transformator.AddRule(rule);
            return transformator.Fire(root);
        }

        [Fact]
        public void TransformationRules()
        {
            var raise = Tree("H\n\tRaise : ?activator\n");
            Assert.Equal(1, Fire(new RaiseActivatorTransform(), raise));
            Assert.Equal("Raise\n\t?activator", raise.Nodes[0].Serialize("").Trim().Replace("\r", ""));

            var send = Tree("H\n\tSend : <Self>\n\t\tM : 1\n");
            Assert.Equal(1, Fire(new SentSelfTargetTransform(), send));
            Assert.Equal("Raise", send.Nodes[0].Value);
            Assert.Equal("M", send.Nodes[0].Nodes[0].Key);

            var answer = Tree("H\n\tAnswer\n\t\tPay.Failed : 1\n\t\tSet\n\t\t\ta : 1\n");
            Assert.Equal(1, Fire(new AnswerTransform(), answer));
            // The Answer becomes a Send to the sender's id taken from the activator.
            Assert.Equal("Send : ?activator.SourceId", answer.Nodes[0].Value);

            var shortAnswer = Tree("H\n\tAnswer : ->Idle\n");
            // An Answer whose value is a state target like "->Idle" is not rewritten by this rule,
            // so nothing fires.
            Assert.Equal(0, Fire(new AnswerShortTransform(), shortAnswer));
        }

        [Fact]
        public void MinimizeVerificationsClearsTheInhibitor()
        {
            // Both sections check the same source and message and differ only in Ok False and Ok
            // True. Minimizing empties Resp in the second section and keeps it in the first, and
            // the rule fires once.
            var handler = Tree("H : 3\n\tVerify\n\t\t0 : <Host>\n\t\t\tResp : g\n\t\t\t\tOk : False\n\t\t\tRaise\n\t\t\t\tA : 1\n\t\t1 : <Host>\n\t\t\tResp : g\n\t\t\t\tOk : True\n\t\t\tRaise\n\t\t\t\tB : 1\n");
            var transformator = new Transformator();
            transformator.AddRule(new MinimizeVerificationsTransform());
            Assert.Equal(1, transformator.Fire(handler));
            Assert.Equal(0, handler.Select("Verify\\1\\Resp").NodesCount);
            Assert.Equal(1, handler.Select("Verify\\0\\Resp").NodesCount);
        }
    }
}
