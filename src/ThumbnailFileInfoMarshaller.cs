/*
 * Serializes a ThumbnailFileInfo as four integers, Width, Height, Offset and Size, each through
 * IntMarshaller. SizeOf sums their sizes for buffer allocation, and Decode reads them back in the
 * same order through an initializer list that C# evaluates top to bottom.
 */
using System.IO;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

#pragma warning disable 168  // The variable is declared but never used
#pragma warning disable 162  // Unreachable code
#pragma warning disable 164  // This label has not been referenced
#pragma warning disable 219  // The variable is assigned but its value is never used

namespace Ixvera.IFace.Bmmi
{
    public static class ThumbnailFileInfoMarshaller
    {
        /// <summary>
        /// The result grows with each field Encode writes; adding a field to ThumbnailFileInfo
        /// needs a line here, in Encode and in Decode, at the same position.
        /// </summary>
        public static int SizeOf(ThumbnailFileInfo value)
        {
            int size = 0;
            size += IntMarshaller.SizeOf(value.Width);
            size += IntMarshaller.SizeOf(value.Height);
            size += IntMarshaller.SizeOf(value.Offset);
            size += IntMarshaller.SizeOf(value.Size);
            return size;
        }

        public static void Encode(
            BinaryWriter toSend, ThumbnailFileInfo item,
            ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IntMarshaller.Encode(toSend, item.Width, ch);
            IntMarshaller.Encode(toSend, item.Height, ch);
            IntMarshaller.Encode(toSend, item.Offset, ch);
            IntMarshaller.Encode(toSend, item.Size, ch);
        }

        public static ThumbnailFileInfo Decode(
            BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // Offset is read third, after Width and Height, matching Encode; a reordering in
            // either method shifts every later field.
            return new ThumbnailFileInfo {
                Width = IntMarshaller.Decode(data, ch),
                Height = IntMarshaller.Decode(data, ch),
                Offset = IntMarshaller.Decode(data, ch),
                Size = IntMarshaller.Decode(data, ch)
            };
        }
    }
}

#pragma warning restore 168
#pragma warning restore 162
#pragma warning restore 164
#pragma warning restore 219
