/*
 * Writes a source text for an assembly, as C# or as IL disassembly, and then a Portable PDB whose
 * sequence points map each method's IL offsets to positions in that text. Generate picks
 * WriteCSharp or WriteIL by the language string. Each of those writes the text file and returns
 * points keyed by method handle. Generate then adds one debug row per method definition, encodes
 * the points with Encode, and stamps the PDB with the id from the assembly's CodeView entry.
 * InstructionLocator feeds the IL path by recording the output position where each instruction
 * starts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.OutputVisitor;
using ICSharpCode.Decompiler.Disassembler;
using ICSharpCode.Decompiler.Metadata;
using SequencePoint = ICSharpCode.Decompiler.DebugInfo.SequencePoint;

namespace PdbRestorer.Engine
{
    static class PdbGenerator
    {
        public static void Generate(string assemblyPath, string pdbPath, string sourcePath, string language)
        {
            var module = new PEFile(assemblyPath);
            // Only the exact string "C#" selects C#; any other value takes the IL path.
            var points = language == "C#" ? WriteCSharp(assemblyPath, sourcePath) : WriteIL(module, sourcePath);
            var metadata = new MetadataBuilder();
            // One document holds the whole text, with hash algorithm, hash and language left
            // default.
            var document = metadata.AddDocument(metadata.GetOrAddDocumentName(Path.GetFullPath(sourcePath)), default, default, default);
            // A row is added for every method definition in table order, because debug rows line
            // up with MethodDef rows; methods without points get an empty row.
            foreach (var method in module.Metadata.MethodDefinitions)
            {
                bool found = points.TryGetValue(method, out var list);
                metadata.AddMethodDebugInformation(found ? document : default, found ? metadata.GetOrAddBlob(Encode(list)) : default);
            }

            // The id that the assembly names makes the PDB its symbols.
            var entry = module.Reader.ReadDebugDirectory().First(e => e.Type == DebugDirectoryEntryType.CodeView);
            // If the assembly has no CodeView entry, First above throws InvalidOperationException
            // before any PDB file is created.
            var id = new BlobContentId(module.Reader.ReadCodeViewDebugDirectoryData(entry).Guid, entry.Stamp);
            // The assembly's own table row counts let the PDB's method handles refer to its
            // tables.
            var rowCounts = Enumerable.Range(0, MetadataTokens.TableCount).Select(table => module.Metadata.GetTableRowCount((TableIndex)table));
            // Masking keeps the row number of the entry point token, so 0x06000001 becomes row 1.
            var entryPoint = MetadataTokens.MethodDefinitionHandle(module.Reader.PEHeaders.CorHeader.EntryPointTokenOrRelativeVirtualAddress & 0xFFFFFF);
            var pdb = new BlobBuilder();
            // The id provider ignores the content, so the PDB carries the assembly's id and not
            // one hashed from the PDB bytes.
            new PortablePdbBuilder(metadata, rowCounts.ToImmutableArray(), entryPoint, _ => id).Serialize(pdb);
            using var stream = File.Create(pdbPath);
            pdb.WriteContentTo(stream);
        }

        static Dictionary<MethodDefinitionHandle, List<SequencePoint>> WriteCSharp(string assemblyPath, string sourcePath)
        {
            var settings = new DecompilerSettings();
            var decompiler = new CSharpDecompiler(assemblyPath, settings);
            var tree = decompiler.DecompileWholeModuleAsSingleFile();
            using (var writer = new StreamWriter(sourcePath))
            {
                // This writer sets each node's line and column.
                tree.AcceptVisitor(new CSharpOutputVisitor(TokenWriter.WrapInWriterThatSetsLocationsInAST(new TextWriterTokenWriter(writer)), settings.CSharpFormattingOptions));
            }
            // For state-machine functions the MoveNext method owns the IL, so its token is the
            // key; when several functions share a handle, only the first group's points are kept.
            var functions = decompiler.CreateSequencePoints(tree).GroupBy(f => (MethodDefinitionHandle)(f.Key.MoveNextMethod ?? f.Key.Method).MetadataToken);
            return functions.ToDictionary(g => g.Key, g => g.First().Value);
        }

        static Dictionary<MethodDefinitionHandle, List<SequencePoint>> WriteIL(PEFile module, string sourcePath)
        {
            var output = new PlainTextOutput();
            var body = new InstructionLocator(output);
            new ReflectionDisassembler(output, body, default).WriteModuleContents(module);
            var text = output.ToString();
            File.WriteAllText(sourcePath, text);
            var lines = text.Split(Environment.NewLine);
            foreach (var (_, point) in body.Points)
            {
                point.EndLine = point.StartLine;
                // Columns are 1-based and the end is exclusive, so a 20-character line gives
                // EndColumn 21 and the point covers the rest of the line.
                point.EndColumn = lines[point.StartLine - 1].Length + 1;
            }
            // Grouping keeps the order in which instructions were written, so each method's list
            // follows its offsets as Encode's deltas expect.
            return body.Points.GroupBy(p => p.Method, p => p.Point).ToDictionary(g => g.Key, g => g.ToList());
        }

        // The sequence points blob, as the Portable PDB format lays it out.
        static BlobBuilder Encode(List<SequencePoint> points)
        {
            var blob = new BlobBuilder();
            // The header's local signature row is 0, meaning none.
            blob.WriteCompressedInteger(0);
            int offset = 0, line = 0, column = 0;
            foreach (var point in points)
            {
                // Offsets are deltas from the previous point, with the first taken from 0.
                blob.WriteCompressedInteger(point.Offset - offset);
                offset = point.Offset;
                if (point.IsHidden)
                {
                    // Two zero bytes read as zero line and column deltas, which marks the point as
                    // hidden.
                    blob.WriteUInt16(0);
                    continue;
                }
                blob.WriteCompressedInteger(point.EndLine - point.StartLine);
                // On a single line the column span is unsigned, so start 5 and end 21 write 16; a
                // multi-line span writes it signed.
                Write(point.EndLine != point.StartLine, point.EndColumn - point.StartColumn);
                // The first visible start is written whole, the others from the last.
                Write(line != 0, point.StartLine - line);
                Write(line != 0, point.StartColumn - column);
                (line, column) = (point.StartLine, point.StartColumn);
            }
            return blob;

            void Write(bool signed, int value)
            {
                if (signed)
                {
                    blob.WriteCompressedSignedInteger(value);
                }
                else
                {
                    blob.WriteCompressedInteger(value);
                }
            }
        }
    }

    // Notes where each instruction of the disassembly starts.
    class InstructionLocator : MethodBodyDisassembler
    {
        /// <summary>
        /// Filled in write order, one entry per instruction, each paired with its method.
        /// </summary>
        public readonly List<(MethodDefinitionHandle Method, SequencePoint Point)> Points = new();

        public InstructionLocator(ITextOutput output)
            : base(output, default)
        {
        }

        protected override void WriteInstruction(ITextOutput output, MetadataFile module, MethodDefinitionHandle method, ref BlobReader blob, int methodRva)
        {
            // The output must be a PlainTextOutput, or the cast throws; the position is read
            // before the base call writes the instruction's label.
            var start = ((PlainTextOutput)output).Location;
            // The reader has not yet moved past this instruction, so its offset is the
            // instruction's IL offset.
            Points.Add((method, new SequencePoint { Offset = blob.Offset, StartLine = start.Line, StartColumn = start.Column }));
            base.WriteInstruction(output, module, method, ref blob, methodRva);
        }
    }
}
