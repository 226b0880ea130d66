/*
 * Builds or unpacks RadcoreCementLibrary archives from the command line, taking named entries from
 * library files and directory trees and writing them to library files or directories. Main turns
 * the arguments into input and output objects, then runs them in a fixed order: load every input,
 * create every output, have each input push its entries through a composite that hands each entry
 * to every output, unload the inputs, then save the outputs. Entries carry a DataSource rather
 * than bytes, so most content is read only when an output writes it. Directory outputs write each
 * entry as it arrives; library outputs hold entries until Save lays out the header and the data.
 */
using DalnoZo.Radical;
using System;
using System.Collections.Generic;
using System.IO;

namespace DalnoZo.RadcoreCementLibraryBuilder
{
    class Program
    {
        /// <summary>
        /// Waits for a key so the message stays readable when the console window closes on exit.
        /// </summary>
        static void Pause()
        {
            Console.Write("Press any key to continue . . . ");
            Console.ReadKey(true);
            Console.WriteLine();
        }

        static void Main(string[] args)
        {
            List<IInput> Inputs = new List<IInput>();
            List<InputRadcoreCementLibrary> InputsRadcoreCementLibrary = new List<InputRadcoreCementLibrary>();
            List<InputDirectory> InputsDirectory = new List<InputDirectory>();
            List<IOutput> Outputs = new List<IOutput>();
            // These settings are global: endianness and alignment reach every output through
            // Create, and the three flags are applied to inputs only after all arguments are read.
            bool BigEndian = false;
            // 0x800 is 2048. An alignment of 0 turns off all padding in
            // OutputRadcoreCementLibrary.Save.
            uint Alignment = 0x800;
            bool PreserveDirectoryTimes = false;
            bool PreserveRcfTimes = false;
            bool Memory = false;

            {
                // Each of these marks a flag that is still waiting for its value, so the next
                // argument is taken as that value before any flag matching happens. A flag given
                // last with no value is dropped, and unknown arguments are ignored.
                bool InputRcf = false;
                bool InputDirectory = false;
                bool OutputRcf = false;
                bool OutputDirectory = false;
                bool Rcf = false;
                bool AlignmentArg = false;

                foreach (string str in args)
                {
                    if (InputRcf)
                    {
                        InputRcf = false;
                        InputRadcoreCementLibrary input = new InputRadcoreCementLibrary(str);
                        Inputs.Add(input);
                        InputsRadcoreCementLibrary.Add(input);
                    }
                    else if (InputDirectory)
                    {
                        InputDirectory = false;
                        InputDirectory input = new InputDirectory(str);
                        Inputs.Add(input);
                        InputsDirectory.Add(input);
                    }
                    else if (OutputRcf)
                    {
                        OutputRcf = false;
                        Outputs.Add(new OutputRadcoreCementLibrary(str));
                    }
                    else if (OutputDirectory)
                    {
                        OutputDirectory = false;
                        Outputs.Add(new OutputDirectory(str));
                    }
                    else if (Rcf)
                    {
                        Rcf = false;
                        // One path serves as both input and output. Memory is forced so the entry
                        // bytes are read before Unload closes the file, and Save then recreates it
                        // with File.Create, which truncates it.
                        InputRadcoreCementLibrary input = new InputRadcoreCementLibrary(str);
                        Inputs.Add(input);
                        InputsRadcoreCementLibrary.Add(input);
                        input.PreserveTimes = true;
                        input.Memory = true;
                        Outputs.Add(new OutputRadcoreCementLibrary(str));
                    }
                    else if (AlignmentArg)
                    {
                        AlignmentArg = false;
                        // uint.Parse reads decimal only, so "2048" works and "0x800" throws
                        // FormatException.
                        Alignment = uint.Parse(str);
                    }
                    else if (string.Equals(str, "-inputrcf", StringComparison.OrdinalIgnoreCase))
                    {
                        InputRcf = true;
                    }
                    else if (string.Equals(str, "-inputdir", StringComparison.OrdinalIgnoreCase))
                    {
                        InputDirectory = true;
                    }
                    else if (string.Equals(str, "-outputrcf", StringComparison.OrdinalIgnoreCase))
                    {
                        OutputRcf = true;
                    }
                    else if (string.Equals(str, "-outputdir", StringComparison.OrdinalIgnoreCase))
                    {
                        OutputDirectory = true;
                    }
                    else if (string.Equals(str, "-rcf", StringComparison.OrdinalIgnoreCase))
                    {
                        Rcf = true;
                    }
                    else if (string.Equals(str, "-bigendian", StringComparison.OrdinalIgnoreCase))
                    {
                        BigEndian = true;
                    }
                    else if (string.Equals(str, "-alignment", StringComparison.OrdinalIgnoreCase))
                    {
                        AlignmentArg = true;
                    }
                    else if (string.Equals(str, "-preservedirtimes", StringComparison.OrdinalIgnoreCase))
                    {
                        PreserveDirectoryTimes = true;
                    }
                    else if (string.Equals(str, "-preservercftimes", StringComparison.OrdinalIgnoreCase))
                    {
                        PreserveRcfTimes = true;
                    }
                    else if (string.Equals(str, "-memory", StringComparison.OrdinalIgnoreCase))
                    {
                        Memory = true;
                    }
                }
            }

            // Outputs without any input stop here. Inputs without any output still run but write
            // nothing.
            if (Inputs.Count < 1)
            {
                Console.WriteLine("No inputs specified.");
                Pause();
                return;
            }

            // Applied after parsing, so the flag affects every input of its kind wherever it
            // appears among the arguments.
            if (PreserveDirectoryTimes)
            {
                foreach (InputDirectory input in InputsDirectory) input.PreserveTimes = true;
            }

            if (PreserveRcfTimes)
            {
                foreach (InputRadcoreCementLibrary input in InputsRadcoreCementLibrary) input.PreserveTimes = true;
            }

            if (Memory)
            {
                foreach (InputRadcoreCementLibrary input in InputsRadcoreCementLibrary) input.Memory = true;
            }

            Inputs AllInputs = new Inputs(Inputs);
            Outputs AllOutputs = new Outputs(Outputs);

            // Unload must come before Save: Memory library inputs close their file there, which
            // lets a -rcf output recreate the same path.
            AllInputs.Load();
            AllOutputs.Create(BigEndian, Alignment);
            AllInputs.AddEntries(AllOutputs);
            AllInputs.Unload();
            AllOutputs.Save();
        }

        /// <summary>
        /// A deferred copy of one entry's bytes, with the size known up front. The library output
        /// uses that size to plan offsets before any byte is copied.
        /// </summary>
        private abstract class DataSource
        {
            public abstract long Size { get; }

            public abstract void Write(Stream Stream);
        }

        private class StreamDataSource : DataSource
        {
            public Stream Stream;
            private readonly long Position;
            private readonly long _Size;

            public override long Size => _Size;

            public StreamDataSource(Stream Stream, long Position, long Size)
            {
                this.Stream = Stream;
                this.Position = Position;
                this._Size = Size;
            }

            /// <summary>
            /// Seeks before every copy, so the same source can be written to several outputs in
            /// turn. Copies in 0x14000-byte chunks and throws EndOfStreamException if a read
            /// returns fewer bytes than requested.
            /// </summary>
            public override void Write(Stream Stream)
            {
                this.Stream.Seek(Position, SeekOrigin.Begin);
                byte[] Buffer = new byte[0x14000];
                for (long RemainingSize = Size; RemainingSize > 0; )
                {
                    long Count = RemainingSize;
                    if (Count > Buffer.Length) Count = Buffer.Length;
                    int Result = this.Stream.Read(Buffer, 0, (int)Count);
                    if (Result < Count) throw new EndOfStreamException();
                    RemainingSize -= Result;
                    Stream.Write(Buffer, 0, Result);
                }
            }
        }

        private class FileDataSource : DataSource
        {
            private readonly string Path;
            private readonly long _Size;

            public override long Size => _Size;

            /// <summary>
            /// The length is taken now, when the directory input adds the entry. Write later copies
            /// whatever the file holds at that time.
            /// </summary>
            public FileDataSource(string Path)
            {
                this.Path = Path;
                _Size = new FileInfo(this.Path).Length;
            }

            public override void Write(Stream Stream)
            {
                using (FileStream SourceStream = File.OpenRead(Path)) SourceStream.CopyTo(Stream);
            }
        }

        private class MemoryDataSource : DataSource
        {
            private readonly byte[] Bytes;

            public override long Size => Bytes.Length;

            public MemoryDataSource(byte[] Bytes) => this.Bytes = Bytes;

            public override void Write(Stream Stream) => Stream.Write(Bytes, 0, Bytes.Length);
        }

        /// <summary>
        /// Composite that forwards each call to its members in command-line order. That order
        /// decides which entry wins when two share a name hash in a library output.
        /// </summary>
        private class Inputs : IInput
        {
            private readonly IEnumerable<IInput> Members;

            public Inputs(IEnumerable<IInput> Inputs) => Members = Inputs;

            public void Load()
            {
                foreach (IInput Input in Members) Input.Load();
            }

            public void AddEntries(IOutput Output)
            {
                foreach (IInput Input in Members) Input.AddEntries(Output);
            }

            public void Unload()
            {
                foreach (IInput Input in Members) Input.Unload();
            }
        }

        private class InputRadcoreCementLibrary : IInput, IDisposable
        {
            private readonly string Path;
            private Stream Stream;
            private RadcoreCementLibrary RadcoreCementLibrary;
            public bool Memory;
            public bool PreserveTimes;

            public InputRadcoreCementLibrary(string Path) => this.Path = Path;

            public void Load()
            {
                // Opened here and kept open after Load, because entries either read from it during
                // AddEntries or, with Memory off, during the outputs' Save.
                Stream = File.OpenRead(Path);
                BinaryReader Reader = new BinaryReader(Stream);
                RadcoreCementLibrary = new RadcoreCementLibrary(Reader);
            }

            public void AddEntries(IOutput Output)
            {
                BinaryReader MemoryReader = null;
                // This reader shares Stream with the library's own reader, so each entry's read
                // starts from the Seek just before it.
                if (Memory) MemoryReader = new BinaryReader(Stream);

                foreach (RadcoreCementLibrary.NameEntry NameEntry in RadcoreCementLibrary.NameEntries)
                {
                    // The data entry is found by hashing the name. The dictionary indexer throws
                    // KeyNotFoundException if no data entry has that hash.
                    RadcoreCementLibrary.DataEntry DataEntry = RadcoreCementLibrary.DataEntriesByHash[RadcoreCementLibrary.GetNameHash(NameEntry.Name)];

                    DataSource DataSource;
                    if (Memory)
                    {
                        Stream.Seek(DataEntry.Position, SeekOrigin.Begin);
                        // With Memory on, the whole entry is read into a byte array now, so the
                        // source file is no longer needed after Unload.
                        DataSource = new MemoryDataSource(MemoryReader.ReadBytes((int)DataEntry.Size));
                    }
                    else
                    {
                        DataSource = new StreamDataSource(Stream, DataEntry.Position, DataEntry.Size);
                    }

                    // Without PreserveTimes the time is null, and the outputs fall back to their
                    // own defaults: the current time in a library, the write time set at creation
                    // in a directory.
                    Output.AddEntry(NameEntry.Name, DataSource, PreserveTimes ? NameEntry.Time : null);
                }
            }

            public void Unload()
            {
                // With Memory off, the StreamDataSource objects still point at this stream and are
                // read during Save, so it stays open.
                if (!Memory) return;

                if (Stream != null)
                {
                    Stream.Dispose();
                    Stream = null;
                }
            }

            #region IDisposable Support
            private bool disposedValue = false;

            /// <summary>
            /// Standard dispose pattern; disposedValue makes repeated calls harmless.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        Stream?.Dispose();
                    }

                    disposedValue = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
            }
            #endregion
        }

        private class InputDirectory : IInput
        {
            private readonly string Path;
            public bool PreserveTimes;
            private readonly List<File> Files = new List<File>();

            public InputDirectory(string Path) => this.Path = Path;

            public void Load()
            {
                // Recurses into every subdirectory and lists files only, so empty directories
                // produce no entries.
                foreach (string FilePath in Directory.GetFiles(Path, "*", SearchOption.AllDirectories))
                {
                    // The entry name is the path relative to the input root, whether or not the
                    // root was given with a trailing separator.
                    Files.Add(new File(FilePath, System.IO.Path.GetRelativePath(Path, FilePath)));
                }
            }

            public void AddEntries(IOutput Output)
            {
                foreach (File File in Files)
                {
                    // A new FileDataSource per entry measures the file's length at this point.
                    Output.AddEntry(File.Name, File.CreateDataSource(), PreserveTimes ? File.GetTime() : null);
                }
            }

            public void Unload()
            {
            }

            private class File
            {
                private readonly string Path;
                public readonly string Name;

                public override string ToString() => Name;

                public File(string Path, string Name)
                {
                    this.Path = Path;
                    this.Name = Name;
                }

                public FileDataSource CreateDataSource() => new FileDataSource(Path);

                /// <summary>
                /// Returns local time, which is what File.SetLastWriteTime in OutputDirectory
                /// expects.
                /// </summary>
                public DateTime GetTime() => System.IO.File.GetLastWriteTime(Path);
            }
        }

        private class Outputs : IOutput
        {
            private readonly IEnumerable<IOutput> Members;

            public Outputs(IEnumerable<IOutput> Outputs) => Members = Outputs;

            public void Create(bool BigEndian, uint Alignment)
            {
                foreach (IOutput Output in Members) Output.Create(BigEndian, Alignment);
            }

            public void AddEntry(string Name, DataSource DataSource, DateTime? Time)
            {
                // The same DataSource object goes to every output, so each DataSource type must be
                // writable more than once.
                foreach (IOutput Output in Members) Output.AddEntry(Name, DataSource, Time);
            }

            public void Save()
            {
                foreach (IOutput Output in Members) Output.Save();
            }
        }

        private class OutputRadcoreCementLibrary : IOutput
        {
            private readonly string Path;
            private RadcoreCementLibrary RadcoreCementLibrary;
            private readonly List<Entry> Entries = new List<Entry>();
            /// <summary>
            /// Keyed by name hash, so two names with the same hash count as one entry.
            /// </summary>
            private readonly Dictionary<uint, Entry> EntriesByHash = new Dictionary<uint, Entry>();

            public OutputRadcoreCementLibrary(string Path) => this.Path = Path;

            public void Create(bool BigEndian, uint Alignment)
            {
                RadcoreCementLibrary = new RadcoreCementLibrary(BigEndian, Alignment);
            }

            public void AddEntry(string Name, DataSource DataSource, DateTime? Time)
            {
                uint Hash = RadcoreCementLibrary.GetNameHash(Name);
                // A repeated hash replaces the earlier entry, and the replacement moves to the end
                // of Entries. For example, if a directory given after a library holds a file of
                // the same name, the directory's file wins and is laid out after the others.
                if (EntriesByHash.TryGetValue(Hash, out Entry Entry))
                {
                    EntriesByHash.Remove(Hash);
                    Entries.Remove(Entry);
                }

                Entry = new Entry(Name, DataSource, Time, Hash);
                Entries.Add(Entry);
                EntriesByHash.Add(Entry.Hash, Entry);
            }

            public void Save()
            {
                List<Data> Datas = new List<Data>();
                // Positions are first counted from zero as if the data began at offset 0. They are
                // shifted past the header once its size is known.
                uint Position = 0;
                foreach (Entry Entry in Entries)
                {
                    // The size is cast to uint, as is every offset in this layout. Entries without
                    // a kept time are stamped with the current local time.
                    RadcoreCementLibrary.AddEntry(Entry.Hash, Position, (uint)Entry.DataSource.Size, Entry.Name, Entry.Time ?? DateTime.Now);
                    Datas.Add(new Data(Entry.DataSource, Position));
                    Position += (uint)Entry.DataSource.Size;
                    // Padding after each entry makes every later entry start at an offset that
                    // Utility.Align derives from the library alignment.
                    if (RadcoreCementLibrary.Alignment != 0) Utility.Align(ref Position, RadcoreCementLibrary.Alignment);
                }

                // Sorting and updating positions come before GetDataPosition and GetSize, so the
                // header size used below reflects the final table layout.
                RadcoreCementLibrary.SortDataEntries();
                RadcoreCementLibrary.UpdatePositions();
                RadcoreCementLibrary.DataPosition = (uint)RadcoreCementLibrary.GetDataPosition();

                long LibrarySize = RadcoreCementLibrary.GetSize();
                if (RadcoreCementLibrary.Alignment != 0) Utility.Align(ref LibrarySize, RadcoreCementLibrary.Alignment);

                foreach (RadcoreCementLibrary.DataEntry DataEntry in RadcoreCementLibrary.DataEntries)
                {
                    // For example, if the aligned header size is 0x1000, an entry planned at 0x800
                    // is recorded at 0x1800. Datas is shifted by the same amount so the bytes land
                    // where the header says they are.
                    DataEntry.Position += (uint)LibrarySize;
                }

                foreach (Data Data in Datas)
                {
                    Data.DestinationPosition += (uint)LibrarySize;
                }

                using (FileStream Stream = File.Create(Path))
                using (BinaryWriter Writer = new BinaryWriter(new BufferedStream(Stream)))
                {
                    RadcoreCementLibrary.WriteHeader(Writer);
                    // The header goes through the BufferedStream, but the data below is written
                    // straight to the FileStream. Without this flush the buffered header bytes
                    // would reach the file after the data, at the wrong offset.
                    Writer.Flush();

                    // Each write seeks to its own position, so the gaps left by alignment padding
                    // are skipped rather than written.
                    foreach (Data Data in Datas) Data.Write(Stream);

                    if (RadcoreCementLibrary.Alignment != 0)
                    {
                        // Extends the file so its total length also ends on the alignment that
                        // Utility.GetAlignSize works out from the current length.
                        Stream.SetLength(Stream.Length + Utility.GetAlignSize(Stream.Length, RadcoreCementLibrary.Alignment));
                    }
                }
            }

            private class Entry
            {
                public readonly string Name;
                public readonly DataSource DataSource;
                public readonly DateTime? Time;
                public readonly uint Hash;

                public Entry(string Name, DataSource DataSource, DateTime? Time, uint Hash)
                {
                    this.Name = Name;
                    this.DataSource = DataSource;
                    this.Time = Time;
                    this.Hash = Hash;
                }
            }

            private class Data
            {
                private readonly DataSource Source;
                /// <summary>
                /// Mutable because Save adds the header size to it after the layout is planned.
                /// </summary>
                public uint DestinationPosition;

                public Data(DataSource Source, uint DestinationPosition)
                {
                    this.Source = Source;
                    this.DestinationPosition = DestinationPosition;
                }

                public void Write(Stream Stream)
                {
                    Stream.Seek(DestinationPosition, SeekOrigin.Begin);
                    Source.Write(Stream);
                }
            }
        }

        private class OutputDirectory : IOutput
        {
            private readonly string Path;

            public OutputDirectory(string Path) => this.Path = Path;

            public void Create(bool BigEndian, uint Alignment)
            {
            }

            public void AddEntry(string Name, DataSource DataSource, DateTime? Time)
            {
                string FilePath = System.IO.Path.Combine(Path, Name);
                // The base path gets a trailing separator so that a sibling directory such as
                // "out2" does not pass the prefix test for "out". An empty Path means the current
                // directory.
                string BasePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(Path) ? "." : Path);
                if (!BasePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) BasePath += System.IO.Path.DirectorySeparatorChar;
                string FullFilePath = System.IO.Path.GetFullPath(FilePath);
                // Rejects names such as "../x" or rooted paths, which Path.Combine or GetFullPath
                // resolve outside the output directory. The comparison ignores case.
                if (!FullFilePath.StartsWith(BasePath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Entry name \"" + Name + "\" resolves outside the output directory.");
                }
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                using (FileStream Stream = File.Create(FilePath))
                {
                    DataSource.Write(Stream);
                }
                // Set after the stream is disposed, so the final flush on closing cannot change
                // the stored write time.
                if (Time != null) File.SetLastWriteTime(FilePath, Time.Value);
            }

            /// <summary>
            /// Nothing is left to do here, because each file was written in AddEntry.
            /// </summary>
            public void Save()
            {
            }
        }

        /// <summary>
        /// Main calls Load, then AddEntries, then Unload, on each input in that order.
        /// </summary>
        private interface IInput
        {
            void Load();
            void AddEntries(IOutput Output);
            void Unload();
        }

        /// <summary>
        /// Main calls Create before any AddEntry, and Save last. The library output needs Create
        /// first, because AddEntry hashes names through the library object that Create builds.
        /// </summary>
        private interface IOutput
        {
            void Create(bool BigEndian, uint Alignment);
            void AddEntry(string Name, DataSource DataSource, DateTime? Time);
            void Save();
        }
    }
}
