/*
 * Validates the command line and passes it to PdbGenerator.Generate. Any call without exactly four
 * arguments, or with a first argument other than C# or IL, prints usage and waits for a key
 * instead.
 */
using System;
using PdbRestorer;
using PdbRestorer.Engine;

namespace PdbRestorer
{
    class Program
    {
        static void Main(string[] args)
        {
            // The language check is case-sensitive, so "c#" or "il" shows the usage text.
            if (args.Length != 4 || (args.Length == 4 && (args[0] != "C#" && args[0] != "IL")))
            {
                Console.WriteLine("Invalid syntax\n");
                Console.WriteLine("Usage:");
                Console.WriteLine("\tPdbRestorer <language> <FullPath-To-Assembly> <FullPath-To-Source> <FullPath-To-Pdb>");
                Console.WriteLine("Where:");
                Console.WriteLine("\t<language> can be either C# or IL");
                Console.WriteLine("\t<FullPath-To-Assembly> Full path to the assembly");
                Console.WriteLine("\t<FullPath-To-Source> Full path to source code to be saved");
                Console.WriteLine("\t<FullPath-To-Pdb> Full path to symbol file to be saved");
                Console.WriteLine("Example:");
                Console.WriteLine("\tPdbRestorer C# c:\\myapp\\MyApp.exe c:\\temp\\MyApp.cs c:\\temp\\MyApp.pdb");
                Console.WriteLine();
                Console.WriteLine("Press any key to end...");
                Console.ReadKey();
                return;
            }

            // The arguments are reordered here: assembly path, pdb path, source path, then
            // language.
            PdbGenerator.Generate(args[1], args[3], args[2], args[0]);
        }
    }
}
