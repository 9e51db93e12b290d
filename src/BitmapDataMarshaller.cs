/*
 * Writes, sizes and reads a BitmapData as two integers, Size then Offset, through IntMarshaller.
 * SizeOf gives the byte count that a reply buffer is allocated with before Encode fills it. Decode
 * reads the same fields in the same order, so the three methods must change together.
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
    public static class BitmapDataMarshaller
    {
        public static int SizeOf(BitmapData value)
        {
            int size = 0;
            size += IntMarshaller.SizeOf(value.Size);
            size += IntMarshaller.SizeOf(value.Offset);
            return size;
        }

        public static void Encode(
            BinaryWriter toSend, BitmapData item,
            ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IntMarshaller.Encode(toSend, item.Size, ch);
            IntMarshaller.Encode(toSend, item.Offset, ch);
        }

        public static BitmapData Decode(
            BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // Object initializers run in written order, so Size is read before Offset, matching
            // Encode.
            return new BitmapData {
                Size = IntMarshaller.Decode(data, ch),
                Offset = IntMarshaller.Decode(data, ch)
            };
        }
    }
}

#pragma warning restore 168
#pragma warning restore 162
#pragma warning restore 164
#pragma warning restore 219
