/*
 * Checks the value records BitmapInfo, FileInfo, ThumbnailInfo, ThumbnailFileInfo and BitmapData,
 * and their marshallers, without any connection. NewInfo and NewFile build fresh, fully populated
 * records with two thumbnails each, so each test can change its own instance. Encode runs a
 * marshaller into a memory stream, checks the byte count against that marshaller's SizeOf, and
 * returns a reader rewound to the start. ReadInts then reads raw 32-bit fields, so the tests can
 * fix the exact wire order before decoding the whole record again.
 */
using System;
using System.IO;
using Ixvera.Proglibs.Dus;
using Xunit;

namespace Ixvera.IFace.Bmmi.Tests
{
    /// <summary>
    /// The value records and their marshallers, without a connection.
    /// </summary>
    public class RecordTests
    {
        /// <summary>
        /// Every field gets its own number, so a field in the wrong place in the wire order or in
        /// the equality check is visible. The thumbnail list already exists, so it is only appended
        /// to.
        /// </summary>
        private static BitmapInfo NewInfo()
        {
            BitmapInfo info = new BitmapInfo {
                Type = BitmapType.Ycc, PixelWidth = 1, PixelHeight = 2, ResolutionX = 3, ResolutionY = 4,
                ExternalId = 5, Sensitive = true, BitmapId = 6, RipUnitId = "rip", Size = 7, SizeCompressed = 8
            };
            info.Thumbnails.Add(new ThumbnailInfo { Width = 10, Height = 11, Size = 12 });
            info.Thumbnails.Add(new ThumbnailInfo { Width = 20, Height = 21, Size = 22 });
            return info;
        }

        /// <summary>
        /// Uses the same scheme for FileInfo, with thumbnail values 40 to 53 kept apart from bitmap
        /// offset 30 and bitmap size 31.
        /// </summary>
        private static FileInfo NewFile()
        {
            FileInfo file = new FileInfo { FileName = "page", BitmapOffset = 30, BitmapSize = 31 };
            file.Thumbnails.Add(new ThumbnailFileInfo { Width = 40, Height = 41, Offset = 42, Size = 43 });
            file.Thumbnails.Add(new ThumbnailFileInfo { Width = 50, Height = 51, Offset = 52, Size = 53 });
            return file;
        }

        /// <summary>
        /// Encodes with the marshaller, checks the size that SizeOf gave, and returns the bytes.
        /// </summary>
        private static BinaryReader Encode(Action<BinaryWriter> encode, int size)
        {
            MemoryStream stream = new MemoryStream();
            encode(new BinaryWriter(stream));
            // A mismatch means SizeOf and Encode disagree, which breaks any caller that sizes a
            // buffer from SizeOf before encoding.
            Assert.Equal(size, stream.Length);
            stream.Position = 0;
            return new BinaryReader(stream);
        }

        /// <summary>
        /// Reads count little-endian 32-bit values in sequence and moves the reader forward 4 ×
        /// count bytes.
        /// </summary>
        private static int[] ReadInts(BinaryReader reader, int count)
        {
            int[] values = new int[count];
            for (int i = 0; i < count; ++i) {
                values[i] = reader.ReadInt32();
            }
            return values;
        }

        [Fact]
        public void Records_CompareByValue()
        {
            // Checks both == and Equals, because the records overload the operators as well as
            // Equals.
            Assert.True(NewInfo() == NewInfo());
            Assert.Equal(NewFile(), NewFile());
            BitmapInfo swapped = NewInfo();
            // Reversing the two thumbnails keeps the same entries in a new order, and the records
            // must then differ, so list comparison depends on order.
            swapped.Thumbnails.Reverse();
            Assert.NotEqual(NewInfo(), swapped);
            FileInfo swappedFile = NewFile();
            swappedFile.Thumbnails.Reverse();
            Assert.True(NewFile() != swappedFile);

            BitmapInfo empty = new BitmapInfo();
            Assert.Equal(new BitmapInfo(), empty);
            // A default record holds an empty thumbnail list, and a null list is not equal to it,
            // while two null lists are equal.
            Assert.NotEqual(new BitmapInfo { Thumbnails = null }, empty);
            Assert.NotEqual(new FileInfo { Thumbnails = null }, new FileInfo());
            Assert.True(new BitmapInfo { Thumbnails = null } == new BitmapInfo { Thumbnails = null });

            // The operators must take null on either side without throwing.
            Assert.False(NewInfo() == null);
            Assert.True((ThumbnailInfo)null == null);
            // Changing one field is enough to break equality for each of the small records.
            Assert.NotEqual(new ThumbnailInfo { Size = 1 }, new ThumbnailInfo());
            Assert.NotEqual(new ThumbnailFileInfo { Offset = 1 }, new ThumbnailFileInfo());
            Assert.NotEqual(new BitmapData { Offset = 1 }, new BitmapData());
            Assert.False(new BitmapInfo { RipUnitId = "a" }.Equals(new BitmapInfo { RipUnitId = "b" }));
        }

        [Fact]
        public void Records_DeepCopy()
        {
            BitmapInfo info = NewInfo();
            // The copy constructor must clone the thumbnail list and its entries: setting the
            // copy's first width to 99 leaves the original at 10.
            BitmapInfo copy = new BitmapInfo(info);
            Assert.Equal(info, copy);
            // Equal records must also hash alike, or they would behave wrongly as dictionary keys.
            Assert.Equal(info.GetHashCode(), copy.GetHashCode());
            copy.Thumbnails[0].Width = 99;
            Assert.Equal(10, info.Thumbnails[0].Width);

            FileInfo file = NewFile();
            FileInfo fileCopy = new FileInfo(file);
            Assert.Equal(file, fileCopy);
            Assert.Equal(file.GetHashCode(), fileCopy.GetHashCode());
            fileCopy.Thumbnails[1].Offset = 99;
            Assert.Equal(52, file.Thumbnails[1].Offset);

            Assert.Equal(new BitmapData { Size = 1, Offset = 2 }, new BitmapData(new BitmapData { Size = 1, Offset = 2 }));
        }

        [Fact]
        public void Records_DiagnosticText()
        {
            // ToString writes the type name and then semicolon-separated snake_case name=value
            // pairs. Only the prefix is fixed here, because the thumbnail text is not checked.
            Assert.StartsWith("BitmapInfo; type=Ycc; pixel_width=1; pixel_height=2; resolution_x=3; resolution_y=4; "
                + "external_id=5; sensitive=True; bitmap_id=6; rip_unit_id=rip; size=7; size_compressed=8; thumbnails=",
                NewInfo().ToString());
            // A null reference prints as the quoted word 'none'.
            Assert.Contains("rip_unit_id='none'", new BitmapInfo { RipUnitId = null }.ToString());
            Assert.EndsWith("thumbnails='none'", new FileInfo { Thumbnails = null }.ToString());
            Assert.Equal("ThumbnailFileInfo; width=40; height=41; offset=42; size=43", NewFile().Thumbnails[0].ToString());
            Assert.Equal("BitmapData; size=1; offset=2", new BitmapData { Size = 1, Offset = 2 }.ToString());
        }

        [Fact]
        public void Marshallers_RoundTripInWireOrder()
        {
            BitmapInfo info = NewInfo();
            // SizeOf(info) is the expected length, so the encoded size is checked before any field
            // is read.
            BinaryReader reader = Encode(w => BitmapInfoMarshaller.Encode(w, info, null, null), BitmapInfoMarshaller.SizeOf(info));
            // The wire order starts with Size (7), then pixel width 1, height 2, resolutions 3 and
            // 4, and external id 5, which is not the declaration order.
            Assert.Equal(new[] { 7, 1, 2, 3, 4, 5 }, ReadInts(reader, 6));
            // Rewinds after the raw reads so Decode reads the record from its first byte.
            reader.BaseStream.Position = 0;
            Assert.Equal(info, BitmapInfoMarshaller.Decode(reader, null, null));
            // Decode must use exactly the encoded bytes, with nothing left over.
            Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);

            FileInfo file = NewFile();
            reader = Encode(w => FileInfoMarshaller.Encode(w, file, null, null), FileInfoMarshaller.SizeOf(file));
            // The encoding opens with 4 and then four more bytes, which matches the four
            // characters of "page". After them come offset 30, size 31, the thumbnail count 2, and
            // each thumbnail as width, height, offset, size.
            Assert.Equal(4, reader.ReadInt32());
            reader.ReadBytes(4);
            Assert.Equal(new[] { 30, 31, 2, 40, 41, 42, 43, 50, 51, 52, 53 }, ReadInts(reader, 11));
            reader.BaseStream.Position = 0;
            Assert.Equal(file, FileInfoMarshaller.Decode(reader, null, null));

            BitmapData data = new BitmapData { Size = 60, Offset = 61 };
            reader = Encode(w => BitmapDataMarshaller.Encode(w, data, null, null), BitmapDataMarshaller.SizeOf(data));
            Assert.Equal(new[] { 60, 61 }, ReadInts(reader, 2));
            reader.BaseStream.Position = 0;
            Assert.Equal(data, BitmapDataMarshaller.Decode(reader, null, null));

            ThumbnailInfo thumbnail = info.Thumbnails[1];
            // A single thumbnail encodes as width, height, size: 20, 21, 22.
            reader = Encode(w => ThumbnailInfoMarshaller.Encode(w, thumbnail, null, null), ThumbnailInfoMarshaller.SizeOf(thumbnail));
            Assert.Equal(new[] { 20, 21, 22 }, ReadInts(reader, 3));
        }

        [Fact]
        public void Marshallers_RefuseNullThumbnailsOnEncode()
        {
            BinaryWriter writer = new BinaryWriter(new MemoryStream());
            // Both record types throw DusException for a null thumbnail list. The same writer is
            // reused because neither call is expected to finish.
            Assert.Throws<DusException>(() => BitmapInfoMarshaller.Encode(writer, new BitmapInfo { Thumbnails = null }, null, null));
            Assert.Throws<DusException>(() => FileInfoMarshaller.Encode(writer, new FileInfo { Thumbnails = null }, null, null));
        }

        [Fact]
        public void Marshallers_RefuseBadThumbnailCountOnDecode()
        {
            // A count of int.MaxValue with no entries after it fails with EndOfStreamException
            // when the bytes run out.
            Assert.Throws<EndOfStreamException>(() => ThumbnailInfosMarshaller.Decode(
                new BinaryReader(new MemoryStream(BitConverter.GetBytes(int.MaxValue))), null, null));
            byte[] negative = BitConverter.GetBytes(-1);
            // A count of -1 is refused, but the two list marshallers use different exception
            // types: ArgumentOutOfRangeException for thumbnails and InvalidDataException for
            // thumbnail file entries.
            Assert.Throws<ArgumentOutOfRangeException>(
                () => ThumbnailInfosMarshaller.Decode(new BinaryReader(new MemoryStream(negative)), null, null));
            Assert.Throws<InvalidDataException>(
                () => ThumbnailFileInfosMarshaller.Decode(new BinaryReader(new MemoryStream(negative)), null, null));
        }
    }
}
