/*
 * Command-line tool that reads system function definitions and function sources, optimizes each
 * function and writes compiled output into the directory given as the first argument. Every later
 * argument is an input file: '.def' files register system functions in the shared FunctionTable,
 * and all others are read as a sequence of functions. Once all inputs are loaded, each function is
 * optimized and added to the table, which then produces the binary segments, the index and a def
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalnovel.Io;
using Zalnovel.Model;
using Zalnovel.Platform;

namespace Zalnovel.Tools.Lisp.Optimizer
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            string outputPath = args[0];
            var functionTable = new FunctionTable();
            var functions = new List<Function>();

            for (var i = 1; i < args.Length; i++)
            {
                var lines = File.ReadAllLines(args[i]);
                // Each .def line is a key with an integer value; a non-numeric value makes
                // int.Parse throw.
                var defFile = args[i].EndsWith(".def");

                if (defFile)
                {
                    for (var j = 0; j < lines.Length; j++)
                    {
                        var line = new MetaTextLine(0, lines[j]);
                        functionTable.AddSystemFunction(line.Key, int.Parse(line.KeyValue));
                    }
                }
                else
                {
                    var q = 0;
                    // The loop relies on Function.Load advancing q past the lines each function
                    // consumes.
                    while (q < lines.Length)
                    {
                        var function = new Function();
                        function.Load(lines, ref q);
                        functions.Add(function);
                    }
                }
            }

            // Runs only after every input is read, so all system functions are registered before
            // any function is added, whatever the argument order.
            foreach (var function in functions)
            {
                function.Optimize();
                functionTable.Add(function);
            }

            foreach (var function in functions)
            {
                // One readable .hasm listing per function, named after the function.
                File.WriteAllText(outputPath + Path.DirectorySeparatorChar + function.Name + ".hasm",
                    function.PrettyPrintMicroCode());
            }

            // Outputs are joined to the directory with the platform separator: code.segment, then
            // code.index, data.segment and code.def.
            File.WriteAllBytes(
                outputPath +
                string.Format("{0}code.segment", Path.DirectorySeparatorChar),
                functionTable.GenerateCodeSegment(functions));
            File.WriteAllBytes(
                outputPath +
                string.Format("{0}code.index", Path.DirectorySeparatorChar),
                functionTable.GenerateFunctionTable());

            File.WriteAllBytes(
                outputPath +
                string.Format("{0}data.segment", Path.DirectorySeparatorChar),
                functionTable.GenerateDataSegment());

            File.WriteAllText(
                outputPath +
                string.Format("{0}code.def", Path.DirectorySeparatorChar),
                functionTable.GenerateDefFile());
        }
    }
}
