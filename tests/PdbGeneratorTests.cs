/*
 * Runs the program's entry point in-process, against the program's own assembly, and captures
 * console output. Generate produces a source file and a PDB for one language. It opens the PDB
 * through the assembly's debug directory and returns the source lines, Main's visible points and
 * all visible points. The tests check where C# and IL points land and that bad arguments print the
 * usage.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using Xunit;

namespace PdbRestorer.Tests
{
    public class PdbGeneratorTests
    {
        static readonly MethodInfo Main = typeof(Program).Assembly.EntryPoint;
        static readonly string Assembly = Main.Module.FullyQualifiedName;

        // The usage ends in Console.ReadKey, which throws where input is redirected.
        static string Run(params string[] args)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Main.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException e) when (e.InnerException is InvalidOperationException)
            {
            }
            // The captured output is returned even when the usage path ended in the caught
            // exception.
            return output.ToString();
        }

        static (string[], SequencePoint[], SequencePoint[]) Generate(string language)
        {
            string source = Path.GetTempFileName(), pdbPath = Path.GetTempFileName();
            Run(language, Assembly, source, pdbPath);
            // Opening through the assembly means the PDB is found only when its id matches the
            // assembly's CodeView entry.
            Assert.True(new PEReader(File.OpenRead(Assembly)).TryOpenAssociatedPortablePdb(Assembly, _ => File.OpenRead(pdbPath), out var provider, out _));
            var pdb = provider.GetMetadataReader();
            SequencePoint[] Points(params MethodDebugInformationHandle[] methods) => methods.SelectMany(m => pdb.GetMethodDebugInformation(m).GetSequencePoints()).Where(p => !p.IsHidden).ToArray();
            // Debug rows share row numbers with MethodDef rows, so masking Main's token selects
            // Main's row.
            return (File.ReadAllLines(source), Points(MetadataTokens.MethodDebugInformationHandle(Main.MetadataToken & 0xFFFFFF)), Points(pdb.MethodDebugInformation.ToArray()));
        }

        [Fact]
        public void CSharpPointsLandOnTheirStatements()
        {
            var (lines, main, all) = Generate("C#");
            // Main's call to PdbGenerator.Generate must begin exactly at one of Main's points.
            Assert.Contains(main, p => lines[p.StartLine - 1].Substring(p.StartColumn - 1).StartsWith("PdbGenerator.Generate("));
            Assert.All(all, p => Assert.True(p.EndColumn <= lines[p.EndLine - 1].Length + 1));
        }

        [Fact]
        public void ILPointsSpanTheirInstructionLines()
        {
            var (lines, main, _) = Generate("IL");
            Assert.NotEmpty(main);
            // The x4 format matches the label, so offset 26 must start "IL_001a: ".
            Assert.All(main, p => Assert.StartsWith($"IL_{p.Offset:x4}: ", lines[p.StartLine - 1].Substring(p.StartColumn - 1)));
            Assert.All(main, p => Assert.Equal((p.StartLine, lines[p.StartLine - 1].Length + 1), (p.EndLine, p.EndColumn)));
        }

        [Fact]
        public void WrongArgumentsPrintTheUsage()
        {
            // A lowercase language name and a call with three arguments are both expected to print
            // the usage.
            Assert.StartsWith("Invalid syntax\n\nUsage:", Run("c#", Assembly, "a.cs", "a.pdb"));
            Assert.StartsWith("Invalid syntax\n\nUsage:", Run("C#", Assembly, "a.cs"));
        }
    }
}
