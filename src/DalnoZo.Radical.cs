using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DalnoZo.Radical
{
    /// <summary>
    /// Rounding for the archive's alignment. An alignment of 0 means none, so callers check for it
    /// before calling.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Rounds Position up to the next multiple of Alignment, so 0x900 with 0x800 gives 0x1000.
        /// </summary>
        public static void Align(ref uint Position, uint Alignment) => Position += (uint)GetAlignSize(Position, Alignment);

        public static void Align(ref long Position, uint Alignment) => Position += GetAlignSize(Position, Alignment);

        /// <summary>
        /// The bytes that rounding Position up to a multiple of Alignment adds, 0 when it is one.
        /// </summary>
        public static long GetAlignSize(long Position, uint Alignment)
        {
            long Remainder = Position % Alignment;
            return Remainder == 0 ? 0 : Alignment - Remainder;
        }
    }

    /// <summary>
    /// The header of a Radcore Cement Library archive: fixed fields, then the name table in the
    /// order entries were added, then the data entry table sorted by name hash. Every integer of
    /// more than one byte is in the archive's byte order. Entry data follows the header.
    /// </summary>
    public class RadcoreCementLibrary
    {
        private static readonly byte[] Signature = Encoding.ASCII.GetBytes("RADCORE CEMENT LIBRARY".PadRight(0x20, '\0'));
        private const byte MajorVersion = 1;
        private const byte MinorVersion = 2;
        /// <summary>
        /// The name table starts right after the fixed fields.
        /// </summary>
        private const uint FixedSize = 0x38;
        /// <summary>
        /// Hash, Position and Size, 4 bytes each.
        /// </summary>
        private const uint DataEntrySize = 12;

        private readonly bool BigEndian;
        public uint Alignment;
        /// <summary>
        /// Where the data entry table starts.
        /// </summary>
        public uint DataPosition;
        private uint NamePosition;
        public readonly List<NameEntry> NameEntries = new List<NameEntry>();
        public readonly List<DataEntry> DataEntries = new List<DataEntry>();
        public readonly Dictionary<uint, DataEntry> DataEntriesByHash = new Dictionary<uint, DataEntry>();

        public class NameEntry
        {
            public readonly string Name;
            public readonly DateTime Time;

            public NameEntry(string Name, DateTime Time)
            {
                this.Name = Name;
                this.Time = Time;
            }
        }

        public class DataEntry
        {
            public readonly uint Hash;
            /// <summary>
            /// From the start of the file.
            /// </summary>
            public uint Position;
            public readonly uint Size;

            public DataEntry(uint Hash, uint Position, uint Size)
            {
                this.Hash = Hash;
                this.Position = Position;
                this.Size = Size;
            }
        }

        /// <summary>
        /// An empty header for an output.
        /// </summary>
        public RadcoreCementLibrary(bool BigEndian, uint Alignment)
        {
            this.BigEndian = BigEndian;
            this.Alignment = Alignment;
        }

        /// <summary>
        /// Reads the header of an existing archive in the byte order its flag at 0x22 names.
        /// </summary>
        public RadcoreCementLibrary(BinaryReader Reader)
        {
            if (!Reader.ReadBytes(Signature.Length).AsSpan().SequenceEqual(Signature))
            {
                throw new InvalidDataException("Not a Radcore Cement Library archive.");
            }
            // The version bytes are read past, not checked.
            Reader.ReadBytes(2);
            BigEndian = Reader.ReadByte() != 0;
            Reader.ReadByte();
            Alignment = ReadUInt32(Reader);
            DataPosition = ReadUInt32(Reader);
            uint DataEntryCount = ReadUInt32(Reader);
            NamePosition = ReadUInt32(Reader);
            uint NameEntryCount = ReadUInt32(Reader);

            Reader.BaseStream.Seek(NamePosition, SeekOrigin.Begin);
            for (uint Index = 0; Index < NameEntryCount; Index++)
            {
                // The length counts the name's zero byte too.
                uint Length = ReadUInt32(Reader);
                byte[] Bytes = Reader.ReadBytes((int)Length);
                if (Bytes.Length < Length) throw new EndOfStreamException();
                string Name = Encoding.UTF8.GetString(Bytes).TrimEnd('\0');
                NameEntries.Add(new NameEntry(Name, DateTime.FromFileTime(ReadInt64(Reader))));
            }

            Reader.BaseStream.Seek(DataPosition, SeekOrigin.Begin);
            for (uint Index = 0; Index < DataEntryCount; Index++)
            {
                DataEntry DataEntry = new DataEntry(ReadUInt32(Reader), ReadUInt32(Reader), ReadUInt32(Reader));
                DataEntries.Add(DataEntry);
                DataEntriesByHash[DataEntry.Hash] = DataEntry;
            }
        }

        /// <summary>
        /// The key of a name in the data entry table. Names are lower-cased first, so names that
        /// differ only in case are one entry.
        /// </summary>
        public static uint GetNameHash(string Name)
        {
            uint Hash = 0;
            foreach (char Char in Name.ToLowerInvariant()) Hash = unchecked(Hash * 65599 + Char);
            return Hash;
        }

        public void AddEntry(uint Hash, uint Position, uint Size, string Name, DateTime Time)
        {
            DataEntry DataEntry = new DataEntry(Hash, Position, Size);
            DataEntries.Add(DataEntry);
            DataEntriesByHash[Hash] = DataEntry;
            NameEntries.Add(new NameEntry(Name, Time));
        }

        public void SortDataEntries() => DataEntries.Sort((DataEntry1, DataEntry2) => DataEntry1.Hash.CompareTo(DataEntry2.Hash));

        public void UpdatePositions() => NamePosition = FixedSize;

        /// <summary>
        /// Just after the name table, each of whose entries is a length, the name, its zero byte
        /// and a time.
        /// </summary>
        public long GetDataPosition()
        {
            long Position = NamePosition;
            foreach (NameEntry NameEntry in NameEntries) Position += 4 + Encoding.UTF8.GetByteCount(NameEntry.Name) + 1 + 8;
            return Position;
        }

        /// <summary>
        /// Up to the end of the data entry table.
        /// </summary>
        public long GetSize() => GetDataPosition() + DataEntrySize * DataEntries.Count;

        public void WriteHeader(BinaryWriter Writer)
        {
            Writer.Write(Signature);
            Writer.Write(MajorVersion);
            Writer.Write(MinorVersion);
            Writer.Write((byte)(BigEndian ? 1 : 0));
            Writer.Write((byte)0);
            Write(Writer, Alignment);
            Write(Writer, DataPosition);
            Write(Writer, (uint)DataEntries.Count);
            Write(Writer, NamePosition);
            Write(Writer, (uint)NameEntries.Count);

            foreach (NameEntry NameEntry in NameEntries)
            {
                byte[] Bytes = Encoding.UTF8.GetBytes(NameEntry.Name);
                Write(Writer, (uint)Bytes.Length + 1);
                Writer.Write(Bytes);
                Writer.Write((byte)0);
                Write(Writer, NameEntry.Time.ToFileTime());
            }

            foreach (DataEntry DataEntry in DataEntries)
            {
                Write(Writer, DataEntry.Hash);
                Write(Writer, DataEntry.Position);
                Write(Writer, DataEntry.Size);
            }
        }

        // BinaryReader and BinaryWriter are always little-endian, so big-endian values are
        // reversed around them.
        private uint ReadUInt32(BinaryReader Reader)
        {
            uint Value = Reader.ReadUInt32();
            return BigEndian ? BinaryPrimitives.ReverseEndianness(Value) : Value;
        }

        private long ReadInt64(BinaryReader Reader)
        {
            long Value = Reader.ReadInt64();
            return BigEndian ? BinaryPrimitives.ReverseEndianness(Value) : Value;
        }

        private void Write(BinaryWriter Writer, uint Value) => Writer.Write(BigEndian ? BinaryPrimitives.ReverseEndianness(Value) : Value);

        private void Write(BinaryWriter Writer, long Value) => Writer.Write(BigEndian ? BinaryPrimitives.ReverseEndianness(Value) : Value);
    }
}
