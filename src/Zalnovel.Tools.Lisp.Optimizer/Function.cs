/*
 * Reads the textual assembly of one function into a list of instructions, shrinks that list with
 * peephole rewrites, and encodes the result as bytecode. Load gathers instructions and label
 * positions from the function header up to the next line starting with "function". Optimize first
 * turns the label names on jumps into offsets counted in instructions relative to the jump itself,
 * then runs the rewrite passes in a fixed order. GenerateByteCode converts those offsets into byte
 * distances and emits each instruction. The optimizing passes edit CodeSegment in place and delete
 * only through RemoveInstruction, which re-aims jump offsets and renumbers Index so Index keeps
 * matching each instruction's position.
 */
namespace Zalnovel.Tools.Lisp.Optimizer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Holds one function's name and instruction list. The calls must come as Load, then Optimize
    /// (or at least RemoveLabels), then GenerateByteCode, because each step expects the form the
    /// previous one left on jump arguments: label name, instruction offset, then byte offset.
    /// </summary>
    class Function
    {
        public string Name { get; set; }
        /// <summary>
        /// Instructions in execution order. For jump, cjump and njump the Argument is a label name
        /// after Load and a signed distance in instructions after RemoveLabels, so the target is
        /// position + offset. After RecalcJumpsInBytes it is a signed byte distance.
        /// </summary>
        public List<AsmInstruction> CodeSegment { get; set; }
        /// <summary>
        /// Maps a label name to the position of the instruction that followed the label in the
        /// source. Load fills it and RemoveLabels consumes it; the positions go stale once
        /// instructions are removed.
        /// </summary>
        readonly Dictionary<string, int> FLabels = new Dictionary<string, int>();
        /// <summary>
        /// Expects body[index] to be the function header. On return, index points at the next
        /// header line or at body.Count, so a caller can call Load repeatedly on one list to read
        /// consecutive functions.
        /// </summary>
        public void Load(IList<string> body, ref int index)
        {
            // Substring(8) skips the eight characters of the "function" keyword, and whatever
            // follows is trimmed into the name, so "function foo" gives "foo".
            this.Name = body[index].Substring(8).Trim();
            this.CodeSegment = new List<AsmInstruction>();
            index++;
            // k is the position the next kept instruction will occupy; it serves both as that
            // instruction's Index and as the value stored for a label.
            int k = 0;
            while (index < body.Count && !body[index].StartsWith("function"))
            {
                // Label lines produce no instruction; they only remember where the next
                // instruction will land.
                if (!IsLabel(body[index]))
                {
                    AsmInstruction i = new AsmInstruction();
                    i.Index = k;
                    i.Parse(body[index].Trim());
                    // A push of true immediately followed by njump, with no label line between
                    // them, is dropped as a pair. The push already stored is removed and this
                    // njump is never added. Because the previous source line must not be a label,
                    // no label can point at the njump alone.
                    if (i.Name == "njump" && !IsLabel(body[index - 1]) && this.CodeSegment[this.CodeSegment.Count - 1].Name == "push" && this.CodeSegment[this.CodeSegment.Count - 1].Argument == "true")
                    {
                        // Stepping k back lets the next instruction take over the removed push's
                        // index, so Index values and later label positions stay contiguous.
                        k--;
                        this.CodeSegment.RemoveAt(this.CodeSegment.Count - 1);
                    }
                    else
                    {
                        this.CodeSegment.Add(i);
                        k++;
                    }
                }
                else
                {
                    // Dictionary.Add throws ArgumentException when the same label appears twice in
                    // one function. GetLabelName strips the colons, so "l12:" is stored as "l12".
                    FLabels.Add(GetLabelName(body[index]), k);
                }
                index++;
            }
        }

        /// <summary>
        /// The order matters. Label names must become numeric offsets before any pass moves or
        /// removes instructions, and later passes match shapes made by earlier ones, such as the
        /// peek from IntroducePeek that TryUseGlobalRegisters looks for. The passes wrapped in
        /// empty while loops return true when they changed something, and they rerun until a full
        /// sweep finds nothing.
        /// </summary>
        public void Optimize()
        {
            this.RemoveLabels();
            // Label positions stop matching once RemoveInstruction starts shifting code, so the
            // map is emptied right after RemoveLabels has used it.
            this.FLabels.Clear();
            this.RemoveZeroJumps();
            this.RemoveJumpToJumps();
            while (this.RemoveRedundantStackOperations()) { }
            while (this.MergeOperations()) { }
            this.ReplacePopWithThrow();
            this.IntroduceGet2Global();
            this.RemoveRedundantAllocations();
            this.RemoveRedundantComparisions();
            this.IntroduceCheck();
            this.IntroducePeek();
            this.IntroduceTransmit();
            this.IntroduceArgCopy();
            this.PredictJumps();
            while (this.OptimizeAdd()) { }
            this.RemoveJumpToReturn();
            this.TryUseGlobalRegisters();
            this.IntroducePeek();
            this.RemoveRedundantAllocations();
        }

        /// <summary>
        /// Looks for "peek $r" followed by "pop #g", where the value copied into register $r is
        /// also stored in global #g. When neither name is written again later, the peek is removed
        /// and later references to $r are renamed to #g. Reads then come from the global holding
        /// the same value, and the register may become unused for RemoveRedundantAllocations.
        /// </summary>
        private void TryUseGlobalRegisters()
        {
            int index = 0;
            while (index < this.CodeSegment.Count - 1)
            {
                if (CanSwitchToGlobalRegister(index))
                {
                    // The register name is read before removal. After RemoveInstruction the pop
                    // slides into position index, so the next line reads the global's name; index
                    // is left unchanged, and the following iteration examines whatever now sits
                    // there.
                    var oldName = this.CodeSegment[index].Argument;
                    RemoveInstruction(index);
                    var newName = this.CodeSegment[index].Argument;
                    RenameArgument(index, oldName, newName);
                }
                else
                    index++;
            }
        }

        /// <summary>
        /// Matching is on the whole argument string, so renaming "$1" leaves "$10" alone.
        /// </summary>
        private void RenameArgument(int start, string oldName, string newName)
        {
            int index = start;
            while (index < this.CodeSegment.Count - 1)
            {
                if (this.CodeSegment[index].Argument == oldName)
                {
                    this.CodeSegment[index].Argument = newName;
                }
                index++;
            }
        }

        /// <summary>
        /// The caller's loop bound keeps i + 1 in range. Both names are checked from i + 2 onward
        /// for pop or get2g, the only instructions IsReadOnlyUsage treats as writing.
        /// </summary>
        private bool CanSwitchToGlobalRegister(int i)
        {
            return this.CodeSegment[i].Name == "peek" &&
                IsRegister(this.CodeSegment[i].Argument) &&
                this.CodeSegment[i + 1].Name == "pop" &&
                IsGlobal(this.CodeSegment[i + 1].Argument) &&
                IsReadOnlyUsage(i + 2, this.CodeSegment[i].Argument) &&
                IsReadOnlyUsage(i + 2, this.CodeSegment[i + 1].Argument);
        }

        /// <summary>
        /// Returns false as soon as a later instruction whose argument equals the name is a pop or
        /// get2g. Any other use, or no use at all, counts as read-only. Example: a later "pop $2"
        /// makes "$2" not read-only even if "push $2" comes first.
        /// </summary>
        private bool IsReadOnlyUsage(int start, string argument)
        {
            int index = start;
            while (index < this.CodeSegment.Count)
            {
                if (this.CodeSegment[index].Argument == argument)
                {
                    switch (this.CodeSegment[index].Name)
                    {
                        case "get2g":
                        case "pop":
                            return false;
                    }
                }
                index++;
            }
            return true;
        }

        /// <summary>
        /// Resolves njump instructions whose condition is a literal loaded right before them. "lds
        /// False; njump N" becomes an unconditional jump, and "lds True; njump N" is deleted
        /// entirely. Both rewrites apply only when ThereIsNoJumpTo finds no earlier jump landing on
        /// the njump, since such a jump would arrive without the literal.
        /// </summary>
        private void PredictJumps()
        {
            int index = 0;
            while (index < this.CodeSegment.Count - 1)
            {
                if (IsDirectJump(index))
                {
                    this.CodeSegment[index].Name = "jump";
                    // The njump's offset is copied unchanged. It was measured from position index
                    // + 1, and for a forward target that target also moves up by one when the
                    // njump is removed, so the same number stays correct from position index.
                    var jumpArgument = this.CodeSegment[index + 1].Argument;
                    this.CodeSegment[index].Argument = jumpArgument;
                    index++;
                    RemoveInstruction(index);
                    // RemoveInstruction has just decremented this forward offset because its
                    // target lay beyond the removed njump, and restoring the copied value undoes
                    // that. Example: "lds False" at 4 and "njump 3" at 5 target 8. The jump at 4
                    // keeps 3 and reaches 7, where the old instruction 8 now sits.
                    this.CodeSegment[index - 1].Argument = jumpArgument;

                }
                else if (IsNeverFiredJump(index))
                {
                    // Both names become nop before removal, so UpdateJumpIndexes no longer treats
                    // the njump as a jump and leaves its offset alone while deleting it. The two
                    // removals at the same index delete the lds and then the former njump.
                    this.CodeSegment[index].Name = "nop";
                    this.CodeSegment[index + 1].Name = "nop";
                    RemoveInstruction(index);
                    RemoveInstruction(index);
                }
                else
                    index++;
            }
        }

        /// <summary>
        /// PredictJumps keeps index at most Count - 2, so i + 1 is in range. The literal must be
        /// exactly "True"; the comparison is case-sensitive.
        /// </summary>
        private bool IsNeverFiredJump(int i)
        {
            return this.CodeSegment[i].Name == "lds" && 
                this.CodeSegment[i].Argument == "True" &&
                this.CodeSegment[i + 1].Name == "njump"
                && ThereIsNoJumpTo(i + 1);
        }

        /// <summary>
        /// Scans only the instructions before i and reports a hit when a jump's offset lands
        /// exactly on i, that is j + offset == i. Example: "jump 3" at position 2 targets 5, so
        /// ThereIsNoJumpTo(5) returns false. Offsets must already be numeric, because every jump
        /// argument goes through int.Parse.
        /// </summary>
        private bool ThereIsNoJumpTo(int i)
        {
            for (int j = i - 1; j >= 0; j--)
            {
                if (IsJump(this.CodeSegment[j]))
                {
                    var jump = int.Parse(this.CodeSegment[j].Argument);
                    if (jump == i - j)
                        return false;
                }
            }

            return true;
        }

        private bool IsDirectJump(int i)
        {
            return this.CodeSegment[i].Name == "lds" &&
                this.CodeSegment[i].Argument == "False" &&
                this.CodeSegment[i + 1].Name == "njump"
                && ThereIsNoJumpTo(i + 1);
            
        }

        /// <summary>
        /// When a jump lands on another jump, the two offsets are added so control goes straight to
        /// the second jump's target. Example: "jump 4" at 3 reaches "jump 2" at 7 and becomes "jump
        /// 6", landing on 9. Only unconditional jumps are followed, and nothing is removed, so the
        /// intermediate jump stays for any other path that reaches it.
        /// </summary>
        private void RemoveJumpToJumps()
        {
            int index = 0;
            while(index < this.CodeSegment.Count - 1)
            {
                if (this.CodeSegment[index].Name == "jump")
                {
                    int jumpP = int.Parse(this.CodeSegment[index].Argument);
                    int tPoint = index + jumpP;
                    if (this.CodeSegment[tPoint].Name == "jump")
                    {
                        this.CodeSegment[index].Name = this.CodeSegment[tPoint].Name;
                        this.CodeSegment[index].Argument = (jumpP + int.Parse(this.CodeSegment[tPoint].Argument)).ToString();
                    }
                }
                index++;
            }
        }

        /// <summary>
        /// Fuses "message n" followed immediately by "send" into a single "transmit n". The message
        /// instruction is renamed in place and keeps its argument, and the send is deleted.
        /// </summary>
        private void IntroduceTransmit()
        {
            int index = 0;
            while (index < this.CodeSegment.Count - 1)
            {
                if (CanInsertTransmit(index))
                {
                    this.CodeSegment[index].Name = "transmit";
                    index++;
                    RemoveInstruction(index);
                }
                else
                    index++;
            }
        }

        private bool CanInsertTransmit(int i)
        {
            return this.CodeSegment[i].Name == "message" && this.CodeSegment[i + 1].Name == "send";
        }

        /// <summary>
        /// Folds two string literals feeding an add: "lds a; lds b; add n" becomes "lds ab; add
        /// n-1". It returns true on any fold so Optimize repeats it. That way a, b and c with add 3
        /// collapse in two rounds into one literal and add 1.
        /// </summary>
        private bool OptimizeAdd()
        {
            bool result = false;
            int index = 0;
            while (index < this.CodeSegment.Count - 2)
            {
                if (CanMergeConcat(index))
                {
                    // The earlier literal comes first in the joined text, matching the order the
                    // two were pushed.
                    this.CodeSegment[index].Argument = StaticConcat(this.CodeSegment[index].Argument, this.CodeSegment[index + 1].Argument);
                    index++;
                    RemoveInstruction(index);
                    // After the second literal is removed, the add sits at index and receives one
                    // fewer pushed value, hence the decrement.
                    this.CodeSegment[index].Argument = StaticDec(this.CodeSegment[index].Argument);
                    result = true;
                }
                else
                    index++;
            }
            return result;
        }

        /// <summary>
        /// OptimizeAdd's bound keeps i + 2 in range. MetaText.IsString decides which lds arguments
        /// are treated as string literals.
        /// </summary>
        private bool CanMergeConcat(int i)
        {
            return this.CodeSegment[i].Name == "lds" && 
                Zalnovel.Core.MetaText.IsString(this.CodeSegment[i].Argument) && 
                this.CodeSegment[i + 1].Name == "lds" && 
                Zalnovel.Core.MetaText.IsString(this.CodeSegment[i + 1].Argument) &&
                this.CodeSegment[i + 2].Name == "add";
        }

        /// <summary>
        /// MetaText.UnwindString extracts the text of each literal, and the joined text is wrapped
        /// in double quotes again.
        /// </summary>
        private string StaticConcat(string s1, string s2)
        {
            string ss1 = Zalnovel.Core.MetaText.UnwindString(s1);
            string ss2 = Zalnovel.Core.MetaText.UnwindString(s2);
            return "\"" + ss1 + ss2 + "\"";
        }

        /// <summary>
        /// Throws FormatException if the argument is not an integer; "3" becomes "2".
        /// </summary>
        private string StaticDec(string argument)
        {
            int v = int.Parse(argument);
            v--;
            return v.ToString();
        }

        /// <summary>
        /// Replaces a "get" with an empty argument, then "push X", then "eq 2", where X is a global
        /// or register, with a single "check X". The get is removed first, so the push slides to
        /// index and is renamed while keeping X as its argument. Then the eq after it is removed.
        /// </summary>
        private void IntroduceCheck()
        {
            int index = 0;
            while (index < this.CodeSegment.Count - 2)
            {
                if (CanInsertCheck(index))
                {
                    RemoveInstruction(index);
                    this.CodeSegment[index].Name = "check";
                    index++;
                    RemoveInstruction(index);
                }
                else
                    index++;
            }
        }

        private bool CanInsertCheck(int i)
        {
            return this.CodeSegment[i].Name == "get" &&
                this.CodeSegment[i].Argument == "" &&
                this.CodeSegment[i + 1].Name == "push" &&
                (IsGlobal(this.CodeSegment[i + 1].Argument) || IsRegister(this.CodeSegment[i + 1].Argument)) &&
                this.CodeSegment[i + 2].Name == "eq" &&
                this.CodeSegment[i + 2].Argument == "2";
        }

        /// <summary>
        /// Deletes the pair "lds True; eq 2" wherever it occurs, using two removals at the same
        /// index. The index is not advanced, so a pair starting at the instruction that slid into
        /// place is also found.
        /// </summary>
        private void RemoveRedundantComparisions()
        {
            int index = 0;
            while (index < this.CodeSegment.Count - 1)
            {
                if (CanRemoveComparision(index))
                {
                    RemoveInstruction(index);
                    RemoveInstruction(index);
                }
                else
                    index++;
            }
        }

        private bool CanRemoveComparision(int i)
        {
            return this.CodeSegment[i].Name == "lds"
                && this.CodeSegment[i].Argument == "True"
                && this.CodeSegment[i + 1].Name == "eq"
                && this.CodeSegment[i + 1].Argument == "2";
        }

        /// <summary>
        /// A "get" directly followed by "pop #g" becomes one "get2g #g". The global's name is taken
        /// from the pop, which is then removed. Registers are not matched, because IsGlobal accepts
        /// only names starting with "#".
        /// </summary>
        private void IntroduceGet2Global()
        {
            int index = 0;
            while (index < this.CodeSegment.Count - 1)
            {
                if (CanConvertToGet2Global(index))
                {
                    this.CodeSegment[index].Name = "get2g";
                    this.CodeSegment[index].Argument = this.CodeSegment[index + 1].Argument;
                    index++;
                    RemoveInstruction(index);
                }
                else
                    index++;                
            }
        }

        /// <summary>
        /// "pop X; push X" on the same global or register becomes "peek X": the pop is renamed in
        /// place and the push removed. The second call in Optimize runs after passes that remove
        /// instructions, so it can match pairs that became adjacent in between.
        /// </summary>
        private void IntroducePeek()
        {
            int index = 0;
            while (index < this.CodeSegment.Count - 1)
            {
                if (CanConvertToPeek(index))
                {
                    this.CodeSegment[index].Name = "peek";
                    this.CodeSegment[index].Argument = this.CodeSegment[index].Argument;
                    index++;
                    RemoveInstruction(index);
                }
                else
                    index++;
            }
        }

        /// <summary>
        /// "lds A; get; lds A; set" with the same literal A twice becomes "argcopy A". The first
        /// lds is kept and renamed, and the three instructions after it are deleted. The loop bound
        /// Count - 3 keeps start + 3 in range for CanConvertToArgCopy.
        /// </summary>
        private void IntroduceArgCopy()
        {
            int index = 0;
            while (index < this.CodeSegment.Count - 3)
            {
                if (CanConvertToArgCopy(index))
                {
                    this.CodeSegment[index].Name = "argcopy";
                    index++;
                    RemoveInstruction(index);
                    RemoveInstruction(index);
                    RemoveInstruction(index);
                }
                else
                    index++;
            }
        }

        private bool CanConvertToArgCopy(int start)
        {
            return this.CodeSegment[start].Name == "lds" &&
                this.CodeSegment[start+1].Name == "get" &&
                this.CodeSegment[start+2].Name == "lds" &&
                this.CodeSegment[start+3].Name == "set" &&
                this.CodeSegment[start].Argument == this.CodeSegment[start+2].Argument;
        }

        private bool CanConvertToPeek(int start)
        {
            return this.CodeSegment[start].Name == "pop" &&
                this.CodeSegment[start + 1].Name == "push" &&
                this.CodeSegment[start].Argument == this.CodeSegment[start + 1].Argument &&
                (IsGlobal(this.CodeSegment[start].Argument) || IsRegister(this.CodeSegment[start].Argument));
        }

        private bool CanConvertToGet2Global(int start)
        {
            return this.CodeSegment[start].Name == "get" &&
                this.CodeSegment[start + 1].Name == "pop" &&
                IsGlobal(this.CodeSegment[start + 1].Argument);
        }

        /// <summary>
        /// A "pop $r" whose register name appears in no later instruction becomes "throw 1". Only
        /// positions after the pop are searched.
        /// </summary>
        private void ReplacePopWithThrow()
        {
            for (int j = 0; j < this.CodeSegment.Count; j++)
            {
                var i = this.CodeSegment[j];
                if (i.Name == "pop" && IsRegister(i.Argument) && NotUsedFurther(this.CodeSegment, i.Argument, j + 1))
                {
                    // GenerateByteCode emits this "1" as the byte after the THROW opcode.
                    i.Argument = "1";
                    i.Name = "throw";
                }
            }
        }

        /// <summary>
        /// Compares whole argument strings from start to the end of the list. An empty range, with
        /// start equal to Count, returns true.
        /// </summary>
        private bool NotUsedFurther(List<AsmInstruction> codeSegment, string pattern, int start)
        {
            for (int j = start; j < codeSegment.Count; j++)
            {
                if (codeSegment[j].Argument == pattern)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Merges two adjacent adds, or two adjacent muls, into one whose argument is the sum minus
        /// one, because the first instruction's single result becomes one of the second's operands.
        /// Example: "add 2; add 3" becomes "add 4". It returns true on any merge, so Optimize
        /// repeats it until no such pair remains.
        /// </summary>
        private bool MergeOperations()
        {
            bool result = false;
            int index = 0;
            while (index < this.CodeSegment.Count - 2)
            {
                if (DetectRedundantOperationSplit(index))
                {
                    int v = int.Parse(this.CodeSegment[index].Argument);
                    // The second instruction receives the merged count and the first is removed. A
                    // jump that targeted the first now lands on the merged one, since
                    // RemoveInstruction sends jumps aimed at a removed instruction to its
                    // successor.
                    this.CodeSegment[index + 1].Argument = (v + int.Parse(this.CodeSegment[index + 1].Argument) - 1).ToString();
                    RemoveInstruction(index);
                    result = true;
                }
                else
                {
                    index++;
                }
            }
            return result;
        }

        private bool DetectRedundantOperationSplit(int i)
        {
            if (this.CodeSegment[i].Name == "add" && this.CodeSegment[i + 1].Name == "add")
                return true;
            else if (this.CodeSegment[i].Name == "mul" && this.CodeSegment[i + 1].Name == "mul")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Converts each jump's offset from a count of instructions to a count of bytes measured
        /// from the end of the jump. A forward offset n sums the sizes of the n - 1 instructions
        /// between the jump and its target. A zero or backward offset sums the target, the jump
        /// itself and everything between, and is negated. Example: at 10, "jump 3" becomes size(11)
        /// + size(12), and "jump -3" becomes -(size(7) + size(8) + size(9) + size(10)).
        /// </summary>
        public void RecalcJumpsInBytes()
        {
            for (int i = 0; i < this.CodeSegment.Count; i++)
            {
                if (IsJump(this.CodeSegment[i]))
                {
                    var argument = int.Parse(this.CodeSegment[i].Argument);
                    // Offset 1 measures zero instructions and gives 0 bytes, since the target
                    // directly follows the jump.
                    if (argument > 0)
                        this.CodeSegment[i].Argument = MeasureInstructions(i + 1, argument - 1).ToString();
                    else
                        this.CodeSegment[i].Argument = MeasureInstructions(i, argument - 1).ToString();
                }
            }
        }

        /// <summary>
        /// A zero or positive count sums that many instructions going up from start. A negative
        /// count sums -count instructions going down from start, including start, and returns the
        /// total negated. Example: (10, -4) adds positions 10, 9, 8 and 7.
        /// </summary>
        private int MeasureInstructions(int start, int count)
        {
            int result = 0;
            if (count >= 0)
            {
                for (int j = start; j < start + count; j++)
                    result += this.CodeSegment[j].GetInstructionSize();
                return result;

            }
            else
            {
                for (int j = start; j > start + count; j--)
                    result += this.CodeSegment[j].GetInstructionSize();
                return result * -1;
            }
        }

        /// <summary>
        /// Replaces a jump whose target is a "return" or an "end" with that instruction itself,
        /// with an empty argument. Both checks run for the same index. Once the name has changed,
        /// IsJumpToEnd no longer sees a jump.
        /// </summary>
        private void RemoveJumpToReturn()
        {
            int index = 0;
            while (index < this.CodeSegment.Count-1)
            {
                if (IsJumpToReturn(index))
                {
                    this.CodeSegment[index].Name = "return";
                    this.CodeSegment[index].Argument = "";
                }

                if (IsJumpToEnd(index))
                {
                    this.CodeSegment[index].Name = "end";
                    this.CodeSegment[index].Argument = "";
                }
                index++;
            }
        }

        private bool IsJumpToReturn(int i)
        {
            if (this.CodeSegment[i].Name != "jump")
                return false;
            int jmp = int.Parse(this.CodeSegment[i].Argument);
            return this.CodeSegment[i + jmp].Name == "return";
        }

        private bool IsJumpToEnd(int i)
        {
            if (this.CodeSegment[i].Name != "jump")
                return false;
            int jmp = int.Parse(this.CodeSegment[i].Argument);
            return this.CodeSegment[i + jmp].Name == "end";
        }

        /// <summary>
        /// Shrinks the "local N" allocation at the start of the function to the registers actually
        /// referenced. If none are used, the local instruction is removed. If fewer than N are
        /// used, the count is lowered and the used names are renumbered densely as $00, $01 and so
        /// on. Example: "local 5" using only $01 and $04 becomes "local 2", with those two mapped
        /// onto $00 and $01 in the HashSet's enumeration order.
        /// </summary>
        private void RemoveRedundantAllocations()
        {
            if (this.CodeSegment[0].Name == "local")
            {
                var ops = int.Parse(this.CodeSegment[0].Argument);
                var alloc = this.DetectUsedRegisters();
                if (alloc.Count == 0)
                {
                    RemoveInstruction(0);
                }
                else if (alloc.Count < ops)
                {
                    this.CodeSegment[0].Argument = alloc.Count.ToString();
                    Dictionary<string, string> remap = new Dictionary<string, string>();
                    int i = 0;
                    foreach (var item in alloc)
                    {
                        remap[item] = "$" + i.ToString().PadLeft(2, '0');
                        i++;
                    }
                    // Each instruction is looked up once against the original names. A name
                    // produced by the mapping, such as $01 coming from $04, is therefore not
                    // remapped a second time.
                    foreach (var inst in this.CodeSegment)
                    {
                        string replace;
                        if (remap.TryGetValue(inst.Argument, out replace))
                        {
                            inst.Argument = replace;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// return the distinct registers used
        /// </summary>
        private HashSet<string> DetectUsedRegisters()
        {
            HashSet<string> result = new HashSet<string>();
            foreach (var inst in this.CodeSegment)
            {
                if (Function.IsRegister(inst.Argument))
                {
                    result.Add(inst.Argument);
                }
            }
            return result;
        }

        /// <summary>
        /// A register is "$" followed by text int.TryParse accepts. So "$03" and "$3" both qualify,
        /// yet every pass that compares arguments treats them as different names.
        /// </summary>
        public static bool IsRegister(string p)
        {
            if (!p.StartsWith("$"))
                return false;
            int i;
            return int.TryParse(p.Substring(1), out i);
        }

        /// <summary>
        /// Uses the same rule as IsRegister, with "#" marking a global.
        /// </summary>
        public static bool IsGlobal(string p)
        {
            if (!p.StartsWith("#"))
                return false;
            int i;
            return int.TryParse(p.Substring(1), out i);
        }

        /// <summary>
        /// One sweep tries four stack rewrites in order at each position. First, "pop X; push X"
        /// where X appears nowhere else in the function. Second, a push followed by a throw. Third,
        /// "pop A; pop B; push A; push B" with A and B unused afterwards. Fourth, a "peek $r" whose
        /// register is never referenced later. The index stays put after a match so the
        /// instructions that slid into place are rechecked.
        /// </summary>
        private bool RemoveRedundantStackOperations()
        {
            bool result = false;
            int index = 0;
            while (index < this.CodeSegment.Count - 1)
            {
                if (DetectRedundantPushPop(index))
                {
                    RemoveInstruction(index);
                    RemoveInstruction(index);
                    result = true;
                }
                else if (DetectRedundantPushThrow(index))
                {
                    RemoveInstruction(index);
                    RemoveInstruction(index);
                    result = true;
                }
                else if (DetectRedundantPushPop2(index))
                {
                    // The four-instruction match removes both pops and both pushes through four
                    // removals at the same index.
                    RemoveInstruction(index);
                    RemoveInstruction(index);
                    RemoveInstruction(index);
                    RemoveInstruction(index);
                    result = true;
                }
                else if(DetectRedundantPeek(index))
                {
                    RemoveInstruction(index);
                    result = true;
                }
                else
                {
                    index++;
                }
            }
            return result;
        }

        /// <summary>
        /// Uses StartsWith("$") rather than IsRegister, so any peek argument beginning with "$"
        /// qualifies. Later references are compared as whole strings.
        /// </summary>
        private bool DetectRedundantPeek(int i)
        {
            if (this.CodeSegment[i].Name == "peek" && this.CodeSegment[i].Argument.StartsWith("$"))
            {
                for (int j = i + 1; j < this.CodeSegment.Count; j++)
                {
                    if (this.CodeSegment[j].Argument == this.CodeSegment[i].Argument)
                        return false;
                }
                return true;
            }
            else
                return false;
        }

        private bool DetectRedundantPushThrow(int i)
        {
            return this.CodeSegment[i].Name == "push" && this.CodeSegment[i + 1].Name == "throw";
        }

        /// <summary>
        /// X must not appear before the pair either, so the scan covers the whole function except
        /// the two matched instructions.
        /// </summary>
        private bool DetectRedundantPushPop(int i)
        {
            if (this.CodeSegment[i].Name == "pop" && 
                this.CodeSegment[i + 1].Name == "push" &&
                this.CodeSegment[i].Argument == this.CodeSegment[i + 1].Argument)
            {
                for (int j = i + 2; j < this.CodeSegment.Count; j++)
                {
                    if (this.CodeSegment[j].Argument == this.CodeSegment[i].Argument)
                        return false;
                }
                for (int j = 0; j < i; j++)
                {
                    if (this.CodeSegment[j].Argument == this.CodeSegment[i].Argument)
                        return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks i + 3 itself, since the caller only guarantees i + 1. Only positions after the
        /// match are scanned for A and B.
        /// </summary>
        private bool DetectRedundantPushPop2(int i)
        {
            if (i + 3 < this.CodeSegment.Count &&
                this.CodeSegment[i].Name == "pop" &&
                this.CodeSegment[i + 1].Name == "pop" &&
                this.CodeSegment[i + 2].Name == "push" &&
                this.CodeSegment[i + 3].Name == "push" &&
                this.CodeSegment[i].Argument == this.CodeSegment[i + 2].Argument &&
                this.CodeSegment[i + 1].Argument == this.CodeSegment[i + 3].Argument)
            {
                for (int j = i + 4; j < this.CodeSegment.Count; j++)
                {
                    if (this.CodeSegment[j].Argument == this.CodeSegment[i].Argument)
                        return false;
                    if (this.CodeSegment[j].Argument == this.CodeSegment[i + 1].Argument)
                        return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Renders a header line, then one line per instruction: its Index padded to four digits, a
        /// tab, the name and, when an argument exists, another tab and the argument. Example:
        /// "0007:\tpush\t$01".
        /// </summary>
        public string PrettyPrintMicroCode()
        {
            string result;
            result = "function: " + this.Name + "\n";
            foreach (var item in this.CodeSegment)
            {
                result += item.Index.ToString().PadLeft(4, '0') + ":\t";
                if (!string.IsNullOrEmpty(item.Argument))
                    result += item.Name + "\t" + item.Argument;
                else
                    result += item.Name;
                result += "\n";
            }
            return result;
        }

        /// <summary>
        /// Removes "jump 1", whose target is the very next instruction, and leaves index in place
        /// so consecutive such jumps are all removed. It relies on RemoveLabels having already made
        /// the offsets numeric.
        /// </summary>
        private void RemoveZeroJumps()
        {
            int index = 0;
            while (index < this.CodeSegment.Count)
            {
                if (this.CodeSegment[index].Name == "jump" && this.CodeSegment[index].Argument == "1")
                {
                    RemoveInstruction(index);
                }
                else
                    index++;
            }
        }

        /// <summary>
        /// Offsets are corrected against the old layout first, with i as the position being
        /// deleted, and only then is the instruction taken out.
        /// </summary>
        private void RemoveInstruction(int i)
        {
            UpdateJumpIndexes(i);
            RemoveFromCodeSegment(i);
        }

        /// <summary>
        /// Moves each later instruction down one slot and sets its Index to the new position, then
        /// drops the now-duplicated last slot. Instructions before i keep their Index.
        /// </summary>
        private void RemoveFromCodeSegment(int i)
        {
            for (int j = i; j < this.CodeSegment.Count - 1; j++)
            {
                this.CodeSegment[j] = this.CodeSegment[j + 1];
                this.CodeSegment[j].Index = j;
            }
            this.CodeSegment.RemoveAt(this.CodeSegment.Count - 1);
        }

        /// <summary>
        /// Keeps every jump aimed at the same instruction once position i is deleted. A jump before
        /// i whose target lies beyond i loses one: "jump 5" at 2, targeting 7, becomes "jump 4"
        /// when 4 is removed. A jump at or after i whose target is at or before i gains one: "jump
        /// -5" at 8, targeting 3, becomes "jump -4" as it moves to 7. A jump aimed exactly at i
        /// ends up on the instruction that followed it.
        /// </summary>
        private void UpdateJumpIndexes(int i)
        {
            for (int j = 0; j < i; j++)
            {
                if (IsJump(this.CodeSegment[j]))
                {
                    int value = int.Parse(this.CodeSegment[j].Argument);
                    if (j + value > i)
                    {
                        value--;
                        this.CodeSegment[j].Argument = value.ToString();
                    }
                }
            }

            for (int j = i; j < this.CodeSegment.Count; j++)
            {
                if (IsJump(this.CodeSegment[j]))
                {
                    int value = int.Parse(this.CodeSegment[j].Argument);
                    if (j + value <= i)
                    {
                        value++;
                        this.CodeSegment[j].Argument = value.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Turns each jump's label name into target position minus the jump's Index, so Index must
        /// still equal the jump's position. Example: a jump at 5 to a label recorded as 9 gets "4".
        /// A label never defined in this function makes the dictionary lookup throw
        /// KeyNotFoundException.
        /// </summary>
        public void RemoveLabels()
        {
            foreach (var i in this.CodeSegment)
            {
                if (IsJump(i))
                {
                    i.Argument = (FLabels[i.Argument] - i.Index).ToString();
                }
            }
        }

        /// <summary>
        /// These three names are the only instructions that the label, removal and byte-offset
        /// logic treat as carrying an offset.
        /// </summary>
        private static bool IsJump(AsmInstruction i)
        {
            return i.Name == "jump" || i.Name == "cjump" || i.Name == "njump";
        }

        /// <summary>
        /// Removes every colon, not only the trailing one.
        /// </summary>
        private static string GetLabelName(string p)
        {
            return p.Trim().Replace(":", "");
        }

        /// <summary>
        /// The test looks only at the first and last characters of the trimmed line: "l" and ":".
        /// </summary>
        private static bool IsLabel(string p)
        {
            return p.Trim().StartsWith("l") && p.Trim().EndsWith(":");
        }

        /// <summary>
        /// Total encoded size, summed from GetInstructionSize over all instructions.
        /// </summary>
        internal int CodeSegmentSize()
        {
            int result = 0;
            foreach (var item in CodeSegment)
                result += item.GetInstructionSize();
            return result;
        }

        /// <summary>
        /// Jump arguments are rewritten into byte offsets in place first, so this must run once per
        /// function. Constants from push, lds and argcopy go through ftb.Add, and calls go through
        /// ftb.RequestAddress or RequestSysAddress. ByteCode.Append writes the returned value after
        /// the opcode. Any instruction name not handled here throws.
        /// </summary>
        internal byte[] GenerateByteCode(FunctionTable ftb)
        {
            this.RecalcJumpsInBytes();
            List<byte> result = new List<byte>();
            foreach (AsmInstruction item in this.CodeSegment)
            {
                switch (item.Name)
                {
                    case "return":
                        result.Add((byte)ByteOp.RET);
                        break;
                    case "local":
                        result.Add((byte)ByteOp.LOCL);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "pop":
                        // Anything that is not a register is emitted as POP2G. In both cases the
                        // text after the first character is parsed as a byte, so a number above
                        // 255 throws OverflowException.
                        if (IsRegister(item.Argument))
                        {
                            result.Add((byte)ByteOp.POP);
                        }
                        else
                        {
                            result.Add((byte)ByteOp.POP2G);
                        }
                        result.Add(byte.Parse(item.Argument.Substring(1)));
                        break;
                    case "peek":
                        if(IsRegister(item.Argument))
                        {
                            result.Add((byte)ByteOp.PEEK);
                        }
                        else
                        {
                            result.Add((byte)24);
                        }
                        result.Add(byte.Parse(item.Argument.Substring(1)));
                        break;
                    case "push":
                        if (IsRegister(item.Argument))
                        {
                            result.Add((byte)3);
                            result.Add(byte.Parse(item.Argument.Substring(1)));
                        }
                        else if (IsGlobal(item.Argument))
                        {
                            result.Add((byte)ByteOp.PUSHG);
                            result.Add(byte.Parse(item.Argument.Substring(1)));
                        }
                        else
                        {
                            result.Add((byte)ByteOp.PUSH);
                            // The value ftb.Add returns for the literal text follows the PUSH
                            // opcode.
                            Zalnovel.Core.ByteCode.Append(result, ftb.Add(item.Argument));
                        }
                        break;
                    case "throw":
                        result.Add((byte)ByteOp.THROW);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "mov":
                        result.Add((byte)ByteOp.MOV);
                        // The argument is a comma-separated list, and each element becomes one
                        // byte after the MOV opcode, so "1,2" yields two bytes.
                        string[] ss = item.Argument.Split(',');
                        int i = 0;
                        while (i < ss.Length)
                        {
                            string s = ss[i];
                            result.Add(byte.Parse(s));
                            i++;
                        }
                        break;
                    case "message":
                        result.Add((byte)ByteOp.MSGL);
                        Zalnovel.Core.ByteCode.Append(result, int.Parse(item.Argument));
                        break;
                    case "get":
                        result.Add((byte)ByteOp.GET);
                        break;
                    case "set":
                        result.Add((byte)ByteOp.POPUP);
                        break;
                    case "call":
                        result.Add((byte)ByteOp.CALL);
                        Zalnovel.Core.ByteCode.Append(result, ftb.RequestAddress(item.Argument));
                        break;
                    case "send":
                        result.Add((byte)ByteOp.SEND);
                        break;
                    case "jump":
                        result.Add((byte)ByteOp.JUMP);
                        // Byte offsets are parsed as short, so a jump farther than 32767 bytes
                        // forward or 32768 bytes back throws OverflowException.
                        Zalnovel.Core.ByteCode.Append(result, short.Parse(item.Argument));
                        break;
                    case "njump":
                        result.Add((byte)ByteOp.NJUMP);
                        Zalnovel.Core.ByteCode.Append(result, short.Parse(item.Argument));
                        break;
                    case "eq":
                        result.Add((byte)ByteOp.EQUALS);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "car":
                        result.Add((byte)5);
                        break;
                    case "cdr":
                        result.Add((byte)6);
                        break;
                    case "cons":
                        result.Add((byte)7);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "length":
                        result.Add((byte)ByteOp.LENGTH);
                        break;


                    // lds is encoded exactly like a push of a constant.
                    case "lds":
                        result.Add((byte)ByteOp.PUSH);
                        Zalnovel.Core.ByteCode.Append(result, ftb.Add(item.Argument));
                        break;
                    case "scall":
                        result.Add((byte)ByteOp.CALLS);
                        Zalnovel.Core.ByteCode.Append(result, ftb.RequestSysAddress(item.Argument));
                        break;
                    case "atomp":
                        result.Add((byte)12);
                        break;
                    case "trace":
                        result.Add((byte)34);
                        break;
                    case "load":
                        result.Add((byte)ByteOp.LOAD);
                        break;
                    case "end":
                        result.Add((byte)ByteOp.END);
                        break;
                    case "resend":
                        if (IsGlobal(item.Argument))
                        {
                            result.Add((byte)ByteOp.RSENDG);
                        }
                        else
                        {
                            result.Add((byte)ByteOp.RSEND);
                        }
                        result.Add(byte.Parse(item.Argument.Substring(1)));
                        break;
                    case "get2g":
                        result.Add((byte)ByteOp.GET2G);
                        result.Add(byte.Parse(item.Argument.Substring(1)));
                        break;
                    case "add":
                        result.Add((byte)ByteOp.ADD);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "check":
                        if (IsGlobal(item.Argument))
                        {
                            result.Add((byte)ByteOp.CHKG);
                        }
                        else
                        {
                            result.Add((byte)ByteOp.CHK);
                        }
                        Zalnovel.Core.ByteCode.Append(result, byte.Parse(item.Argument.Substring(1)));
                        break;
                    case "transmit":
                        result.Add((byte)ByteOp.TRANSMIT);
                        Zalnovel.Core.ByteCode.Append(result, int.Parse(item.Argument));
                        break;
                    case "ge":
                        result.Add((byte)ByteOp.GE);
                        break;
                    case "gr":
                        result.Add((byte)ByteOp.GR);
                        break;
                    case "le":
                        result.Add((byte)ByteOp.LE);
                        break;
                    case "ls":
                        result.Add((byte)ByteOp.LS);
                        break;
                    case "tobytes":
                        result.Add((byte)ByteOp.TOBYTES);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "toint":
                        result.Add((byte)ByteOp.TOINT);
                        break;
                    case "mul":
                        result.Add((byte)ByteOp.MUL);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "lhs":
                        result.Add((byte)ByteOp.LHS);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "rhs":
                        result.Add((byte)ByteOp.RHS);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "tobcd":
                        result.Add((byte)ByteOp.TOBCD);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "not":
                        result.Add((byte)ByteOp.NOT);
                        break;
                    case "convert":
                        result.Add((byte)ByteOp.CONVERT);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "tostring":
                        result.Add((byte)ByteOp.TOSTRING);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "cjump":
                        result.Add((byte)ByteOp.CJUMP);
                        Zalnovel.Core.ByteCode.Append(result, short.Parse(item.Argument));
                        break;
                    case "sub":
                        result.Add((byte)ByteOp.SUB);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "div":
                        result.Add((byte)ByteOp.DIV);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "mod":
                        result.Add((byte)ByteOp.MOD);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "and":
                        result.Add((byte)ByteOp.AND);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "or":
                        result.Add((byte)ByteOp.OR);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "append":
                        result.Add((byte)ByteOp.CCAT);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    case "argcopy":
                        result.Add((byte)ByteOp.ARGCOPY);
                        Zalnovel.Core.ByteCode.Append(result, ftb.Add(item.Argument));
                        break;
                    case "tohex":
                        result.Add((byte)ByteOp.TOHEX);
                        result.Add(byte.Parse(item.Argument));
                        break;
                    // inc and dec have no opcode of their own. Each expands to a push of the
                    // constant "1" followed by ADD or SUB with argument 2.
                    case "inc":
                        result.Add((byte)ByteOp.PUSH);
                        Zalnovel.Core.ByteCode.Append(result, ftb.Add("1"));
                        result.Add((byte)ByteOp.ADD);
                        result.Add((byte)2);
                        break;
                    case "dec":
                        result.Add((byte)ByteOp.PUSH);
                        Zalnovel.Core.ByteCode.Append(result, ftb.Add("1"));
                        result.Add((byte)ByteOp.SUB);
                        result.Add((byte)2);
                        break;
                    default:
                        throw new Exception("unknown instruction: " + item.Name);
                }
            }
            return result.ToArray();
        }
    }
}
