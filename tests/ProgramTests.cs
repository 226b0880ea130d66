/*
 * Drives the packing tool through its own entry point with command-line arguments, on folders
 * built under a temporary directory, and checks the results by comparing folder trees or by
 * parsing archive headers with RadcoreCementLibrary. xUnit makes a new instance for every test, so
 * each test gets its own Root, and Dispose deletes it with everything the run wrote. Run unwraps
 * reflection's wrapper so that Assert.Throws sees the exception Main raised. MakeSample and
 * MakeFolder write the inputs, and ReadFolder turns a tree into relative path and text pairs so
 * that two trees compare in one Assert.Equal.
 */
using DalnoZo.Radical;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

namespace DalnoZo.RadcoreCementLibraryBuilder.Tests
{
    /// <summary>
    /// Runs the program through its entry point, as a user does, on files in a temporary folder,
    /// and reads back what it wrote.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Whole seconds in local time, so a round trip through ToFileTime and FromFileTime, or
        /// through SetLastWriteTime and GetLastWriteTime, gives back an equal value.
        /// </summary>
        private static readonly DateTime SampleTime = new DateTime(2001, 2, 3, 4, 5, 6);
        private readonly string Root = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(Root, true);

        private string PathOf(string Name) => Path.Combine(Root, Name);

        private static void Run(params string[] Args)
        {
            try
            {
                // EntryPoint is static, hence the null target, and Args is wrapped in an object
                // array so that it reaches Main as its one string[] parameter rather than being
                // spread over several parameters.
                typeof(RadcoreCementLibrary).Assembly.EntryPoint.Invoke(null, new object[] { Args });
            }
            catch (TargetInvocationException Exception)
            {
                // Rethrows what Main threw, so that a test can name its type.
                ExceptionDispatchInfo.Capture(Exception.InnerException).Throw();
            }
        }

        /// <summary>
        /// A folder with a subfolder, whose a.txt has a known last-write time.
        /// </summary>
        private string MakeSample()
        {
            // The 3000-byte file is larger than the default alignment of 0x800, so its data runs
            // past one alignment boundary.
            string Folder = MakeFolder("D", "a.txt", "hello", "sub/b.txt", new string('b', 3000));
            File.SetLastWriteTime(Path.Combine(Folder, "a.txt"), SampleTime);
            return Folder;
        }

        /// <summary>
        /// Writes a folder from pairs of relative name and text.
        /// </summary>
        private string MakeFolder(string Name, params string[] NamesAndTexts)
        {
            string Folder = PathOf(Name);
            for (int Index = 0; Index < NamesAndTexts.Length; Index += 2)
            {
                string FilePath = Path.Combine(Folder, NamesAndTexts[Index]);
                // Creates the subfolders for names such as sub/b.txt and leaves folders that
                // already exist alone.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, NamesAndTexts[Index + 1]);
            }
            return Folder;
        }

        /// <summary>
        /// Keys are relative paths with the platform's separator, built the same way for both
        /// trees, and sorting makes equality independent of enumeration order.
        /// </summary>
        private static SortedDictionary<string, string> ReadFolder(string Folder) => new SortedDictionary<string, string>(
            Directory.GetFiles(Folder, "*", SearchOption.AllDirectories).ToDictionary(FilePath => Path.GetRelativePath(Folder, FilePath), File.ReadAllText));

        private static RadcoreCementLibrary ReadArchive(string ArchivePath)
        {
            // The using block closes the file before the header is returned, because the
            // constructor reads both tables eagerly and a later Run may overwrite the archive.
            using (BinaryReader Reader = new BinaryReader(File.OpenRead(ArchivePath))) return new RadcoreCementLibrary(Reader);
        }

        [Fact]
        public void PackThenUnpackGivesSameNamesAndBytes()
        {
            string Folder = MakeSample();
            // A trailing separator on the folder must not change the entry names.
            Run("-inputdir", Folder + Path.DirectorySeparatorChar, "-outputrcf", PathOf("A.rcf"));
            Run("-inputrcf", PathOf("A.rcf"), "-outputdir", PathOf("E"));
            // Passes only if the trailing separator added nothing to the names and every byte came
            // back.
            Assert.Equal(ReadFolder(Folder), ReadFolder(PathOf("E")));
        }

        [Fact]
        public void UnpacksAnArchiveLaidOutAsTheFormatSays()
        {
            // One entry "Ab" holding "hi", little-endian with no alignment: the name table at 0x38
            // takes 4 + 3 + 8 bytes, the data entry table 12, and the data follows.
            using (BinaryWriter Writer = new BinaryWriter(File.Create(PathOf("H.rcf"))))
            {
                // BinaryWriter writes these ASCII chars as one byte each, so the signature fills
                // exactly 0x20 bytes.
                Writer.Write("RADCORE CEMENT LIBRARY".PadRight(0x20, '\0').ToCharArray());
                // Major version 1, minor version 2, the little-endian flag 0 at 0x22, then a
                // padding byte.
                Writer.Write(new byte[] { 1, 2, 0, 0 });
                // Alignment 0, data entry table at 0x47, one data entry, name table at 0x38, one
                // name, and a name length of 3 that counts the zero byte.
                foreach (uint Value in new uint[] { 0, 0x38 + 15, 1, 0x38, 1, 3 }) Writer.Write(Value);
                Writer.Write("Ab\0".ToCharArray());
                Writer.Write(SampleTime.ToFileTime());
                // The hash of the lower-cased name: 'a' * 65599 + 'b'.
                foreach (uint Value in new uint[] { 97 * 65599 + 98, 0x38 + 15 + 12, 2 }) Writer.Write(Value);
                Writer.Write("hi".ToCharArray());
            }
            // With this flag, the extracted file's time comes from the archive's name entry.
            Run("-inputrcf", PathOf("H.rcf"), "-outputdir", PathOf("E"), "-preservercftimes");
            Assert.Equal("hi", File.ReadAllText(PathOf("E/Ab")));
            Assert.Equal(SampleTime, File.GetLastWriteTime(PathOf("E/Ab")));
        }

        [Fact]
        public void MergeLetsTheLaterInputWinInEveryOutput()
        {
            Run("-inputdir", MakeFolder("D1", "same.txt", "old", "one.txt", "1"), "-outputrcf", PathOf("1.rcf"));
            // Both inputs contain same.txt, and the expected result keeps the text from the input
            // given later.
            Run("-inputrcf", PathOf("1.rcf"), "-inputdir", MakeFolder("D2", "same.txt", "new"), "-outputrcf", PathOf("M.rcf"), "-outputdir", PathOf("M"));
            Run("-inputrcf", PathOf("M.rcf"), "-outputdir", PathOf("E"));
            SortedDictionary<string, string> Expected = new SortedDictionary<string, string> { { "one.txt", "1" }, { "same.txt", "new" } };
            Assert.Equal(Expected, ReadFolder(PathOf("M")));
            Assert.Equal(Expected, ReadFolder(PathOf("E")));
        }

        [Fact]
        public void RcfRewritesInPlaceKeepingEntriesAndTimes()
        {
            string Folder = MakeSample();
            string Archive = PathOf("A.rcf");
            Run("-inputdir", Folder, "-outputrcf", Archive);
            // The times are captured before the rewrite so that they can be compared afterwards.
            Dictionary<string, DateTime> Times = ReadArchive(Archive).NameEntries.ToDictionary(NameEntry => NameEntry.Name, NameEntry => NameEntry.Time);

            Run("-rcf", Archive, "-alignment", "16");
            RadcoreCementLibrary Library = ReadArchive(Archive);
            Assert.Equal(16u, Library.Alignment);
            Assert.Equal(Times, Library.NameEntries.ToDictionary(NameEntry => NameEntry.Name, NameEntry => NameEntry.Time));
            Run("-inputrcf", Archive, "-outputdir", PathOf("E"));
            Assert.Equal(ReadFolder(Folder), ReadFolder(PathOf("E")));
        }

        [Fact]
        public void BigEndianIsFlaggedAndUnpacks()
        {
            string Folder = MakeSample();
            Run("-inputdir", Folder, "-outputrcf", PathOf("A.rcf"), "-bigendian");
            byte[] Bytes = File.ReadAllBytes(PathOf("A.rcf"));
            // The signature takes 0x20 bytes and the versions 2, so the byte-order flag sits at
            // 0x22; the alignment follows a padding byte at 0x24.
            Assert.Equal(1, Bytes[0x22]);
            // The default alignment 0x800, most significant byte first.
            Assert.Equal(new byte[] { 0, 0, 8, 0 }, Bytes[0x24..0x28]);
            Run("-inputrcf", PathOf("A.rcf"), "-outputdir", PathOf("E"));
            Assert.Equal(ReadFolder(Folder), ReadFolder(PathOf("E")));
        }

        [Fact]
        public void AlignmentPutsEntriesOnMultiplesAndZeroLeavesNoGaps()
        {
            string Folder = MakeSample();
            Run("-inputdir", Folder, "-outputrcf", PathOf("A.rcf"), "-alignment", "512");
            Assert.All(ReadArchive(PathOf("A.rcf")).DataEntries, DataEntry => Assert.Equal(0u, DataEntry.Position % 512));
            // The file length is checked too, so the data after the last entry must also be padded
            // out to a multiple.
            Assert.Equal(0, new FileInfo(PathOf("A.rcf")).Length % 512);

            Run("-inputdir", Folder, "-outputrcf", PathOf("Z.rcf"), "-alignment", "0");
            RadcoreCementLibrary Library = ReadArchive(PathOf("Z.rcf"));
            // The data entry table is 12 bytes an entry, and the first entry's data follows it.
            long Position = Library.DataPosition + 12 * Library.DataEntries.Count;
            // The entries are sorted by position because the table itself is in name hash order,
            // not in data order.
            foreach (RadcoreCementLibrary.DataEntry DataEntry in Library.DataEntries.OrderBy(DataEntry => DataEntry.Position))
            {
                Assert.Equal(Position, DataEntry.Position);
                Position += DataEntry.Size;
            }
            // With alignment 0, the last entry's data ends exactly at the end of the file.
            Assert.Equal(Position, new FileInfo(PathOf("Z.rcf")).Length);
        }

        [Fact]
        public void PreservedTimeSurvivesFolderArchiveFolder()
        {
            // This flag stores a.txt's file time in the archive, and the next run's flag applies
            // it when extracting.
            Run("-inputdir", MakeSample(), "-outputrcf", PathOf("A.rcf"), "-preservedirtimes");
            Run("-inputrcf", PathOf("A.rcf"), "-outputdir", PathOf("E"), "-preservercftimes");
            Assert.Equal(SampleTime, File.GetLastWriteTime(PathOf("E/a.txt")));
        }

        [Fact]
        public void MemoryUnpacksTheSameFiles()
        {
            string Folder = MakeSample();
            Run("-inputdir", Folder, "-outputrcf", PathOf("A.rcf"));
            // Loaded into memory, the archive is let go before Save recreates it as the output.
            Run("-inputrcf", PathOf("A.rcf"), "-outputdir", PathOf("E"), "-outputrcf", PathOf("A.rcf"), "-memory");
            Assert.Equal(ReadFolder(Folder), ReadFolder(PathOf("E")));
            // Reads back the archive that the in-memory run wrote over its own input.
            Run("-inputrcf", PathOf("A.rcf"), "-outputdir", PathOf("E2"));
            Assert.Equal(ReadFolder(Folder), ReadFolder(PathOf("E2")));
        }

        [Fact]
        public void BadArchivesAreRefused()
        {
            // An entry name that resolves outside the output folder.
            string Name = "../outside.txt";
            // Built directly with the library, because the tool is expected to refuse such a name;
            // a size of 0 means only the header is needed.
            RadcoreCementLibrary Library = new RadcoreCementLibrary(false, 0);
            Library.AddEntry(RadcoreCementLibrary.GetNameHash(Name), 0, 0, Name, DateTime.Now);
            Library.UpdatePositions();
            // DataPosition is one of the fixed fields, so it has to be set before WriteHeader
            // writes it.
            Library.DataPosition = (uint)Library.GetDataPosition();
            using (BinaryWriter Writer = new BinaryWriter(File.Create(PathOf("Outside.rcf")))) Library.WriteHeader(Writer);
            Assert.Throws<InvalidDataException>(() => Run("-inputrcf", PathOf("Outside.rcf"), "-outputdir", PathOf("E")));
            // E/../outside.txt resolves to Root/outside.txt, so the absence of that file shows
            // nothing escaped the output folder.
            Assert.False(File.Exists(PathOf("outside.txt")));

            File.WriteAllText(PathOf("Text.rcf"), "not an archive");
            // The 14-byte file is shorter than the signature, so the header comparison fails and
            // throws InvalidDataException.
            Assert.Throws<InvalidDataException>(() => Run("-inputrcf", PathOf("Text.rcf"), "-outputdir", PathOf("E")));

            // Without alignment the last entry's data ends the file, so cutting a byte truncates it.
            Run("-inputdir", MakeSample(), "-outputrcf", PathOf("A.rcf"), "-alignment", "0");
            using (FileStream Stream = File.OpenWrite(PathOf("A.rcf"))) Stream.SetLength(Stream.Length - 1);
            // Reading the last entry's data hits the end of the stream one byte early.
            Assert.Throws<EndOfStreamException>(() => Run("-inputrcf", PathOf("A.rcf"), "-outputdir", PathOf("T")));
        }
    }
}
