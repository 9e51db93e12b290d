/*
 * Serializes a ThumbnailInfo as three integers, Width, Height and Size, in that order.
 * ThumbnailInfosMarshaller calls it once per list element, so its SizeOf and Encode must agree
 * byte for byte or the list's total size is wrong.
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
    public static class ThumbnailInfoMarshaller
    {
        public static int SizeOf(ThumbnailInfo value)
        {
            int size = 0;
            size += IntMarshaller.SizeOf(value.Width);
            size += IntMarshaller.SizeOf(value.Height);
            size += IntMarshaller.SizeOf(value.Size);
            return size;
        }

        public static void Encode(
            BinaryWriter toSend, ThumbnailInfo item,
            ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IntMarshaller.Encode(toSend, item.Width, ch);
            IntMarshaller.Encode(toSend, item.Height, ch);
            IntMarshaller.Encode(toSend, item.Size, ch);
        }

        public static ThumbnailInfo Decode(
            BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // The initializer entries run in written order, so the three values are read as Width,
            // Height, Size, the sequence Encode produced; unlike ThumbnailFileInfo there is no
            // Offset field.
            return new ThumbnailInfo {
                Width = IntMarshaller.Decode(data, ch),
                Height = IntMarshaller.Decode(data, ch),
                Size = IntMarshaller.Decode(data, ch)
            };
        }
    }
}

#pragma warning restore 168
#pragma warning restore 162
#pragma warning restore 164
#pragma warning restore 219
