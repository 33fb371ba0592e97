/*
 * Assigns code-segment addresses to functions and data-segment indices to constant strings, then
 * emits a name-and-address table, a text listing, the code bytes and the data bytes. Each address
 * is the running sum of the CodeSegmentSize values added before it. So functions must go through
 * Add(Function) in the same order later passed to GenerateCodeSegment, which checks offsets and
 * sizes against those addresses. System function addresses live in a separate map filled by
 * AddSystemFunction.
 */
using System.Collections.Generic;
using Zalnovel.Core;
using System;

namespace Zalnovel.Tools.Lisp.Optimizer
{
    internal class FunctionTable
    {
        private readonly Dictionary<string, int> FTable = new Dictionary<string, int>();
        private readonly Dictionary<string, int> FDataSegment = new Dictionary<string, int>();
        private int FPointer = 0;
        private int FDataPointer = 0;
        private readonly List<byte> FData = new List<byte>();
        private Dictionary<string, int> FSystemFunctions = new Dictionary<string, int>();

        public FunctionTable()
        {
            // Index 0 is null, index 1 is shared by false and False, and index 2 by true and True,
            // and the three type bytes are appended in that same order.
            FDataSegment["null"] = FDataPointer;
            FData.Add((byte)VariantType.NULL);
            FDataPointer++;

            FDataSegment["false"] = FDataPointer;
            FDataSegment["False"] = FDataPointer;
            FDataPointer++;
            FDataSegment["true"] = FDataPointer;
            FDataSegment["True"] = FDataPointer;
            FDataPointer++;

            FData.Add((byte)VariantType.BOOLEAN_FALSE);
            FData.Add((byte)VariantType.BOOLEAN_TRUE);
        }

        /// <summary>
        /// An unknown name returns 0, which is also the address of the first function added.
        /// </summary>
        public int RequestAddress(string name) =>
            FTable.TryGetValue(name, out var address) ? address : 0;

        internal void Add(Function f)
        {
            FTable[f.Name] = FPointer;
            // Adding a name again overwrites its address but still advances the pointer.
            FPointer += f.CodeSegmentSize();
        }

        internal int Add(string value)
        {
            // Strings are deduplicated, and the index grows by one entry however many bytes
            // AppendVariant writes, so the first new string gets index 3.
            if (!FDataSegment.ContainsKey(value))
            {
                FDataSegment[value] = FDataPointer;
                FDataPointer++;
                ByteCode.AppendVariant(FData, value);
            }
            return FDataSegment[value];
        }

        internal byte[] GenerateFunctionTable()
        {
            var ret = new List<byte>();
            ret.Add((byte)'V');
            ret.Add((byte)'M');
            ret.Add((byte)'I');
            ret.Add((byte)'0');
            ret.Add((byte)'1');
            foreach (var f in FTable)
            {
                ByteCode.Append(ret, f.Key.Length);
                ByteCode.Append(ret, f.Key);
                ByteCode.Append(ret, f.Value);
            }
            return ret.ToArray();
        }

        internal string GenerateDefFile()
        {
            string ret = "";
            foreach (var s in FTable)
            {
                ret = ret + s.Key + " : " + s.Value + "\n";
            }
            return ret;
        }

        internal byte[] GenerateCodeSegment(List<Function> functions)
        {
            var ret = new List<byte>();
            foreach (var f in functions)
            {
                int pointer = ret.Count;
                var check = RequestAddress(f.Name);
                // A mismatch only prints a message, and generation continues.
                if (check != pointer) Console.WriteLine("[FATAL] Ошибка вычисления адреса (неверный call) {0}", f.Name);
                ret.AddRange(f.GenerateByteCode(this));
                if (ret.Count != (pointer + f.CodeSegmentSize())) Console.WriteLine("[FATAL] Ошибка вычисления размера сегмента кода {0}", f.Name);
            }
            return ret.ToArray();
        }

        public byte[] GenerateDataSegment()
        {
            var ret = new List<byte>();
            ret.AddRange(FData);
            ret.Add(0);
            return ret.ToArray();
        }

        public void AddSystemFunction(string name, int codebase)
        {
            FSystemFunctions[name] = codebase;
        }

        public int RequestSysAddress(string name)
        {
            // Unlike RequestAddress, an unregistered name throws KeyNotFoundException.
            return FSystemFunctions[name];
        }
    }
}
