/*
 * Serializes a BitmapInfo as twelve fields in a fixed order: the type, ten integer, boolean and
 * string fields, then the thumbnail list through ThumbnailInfosMarshaller. The stub sizes its
 * reply with SizeOf, allocates the buffer, then calls Encode, and the receiving side rebuilds the
 * value with Decode. All three walk the fields in the same sequence, so adding or reordering a
 * field means editing each of them.
 */
using System;
using System.IO;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

#pragma warning disable 168  // The variable is declared but never used
#pragma warning disable 162  // Unreachable code
#pragma warning disable 164  // This label has not been referenced
#pragma warning disable 219  // The variable is assigned but its value is never used

namespace Ixvera.IFace.Bmmi
{
    public static class BitmapInfoMarshaller
    {
        public static int SizeOf(BitmapInfo value)
        {
            // The sum must cover exactly the bytes Encode writes, since the reply buffer is
            // allocated at this size before encoding.
            int size = 0;
            size += BitmapTypeMarshaller.SizeOf(value.Type);
            size += IntMarshaller.SizeOf(value.PixelWidth);
            size += IntMarshaller.SizeOf(value.PixelHeight);
            size += IntMarshaller.SizeOf(value.ResolutionX);
            size += IntMarshaller.SizeOf(value.ResolutionY);
            size += IntMarshaller.SizeOf(value.ExternalId);
            size += BoolMarshaller.SizeOf(value.Sensitive);
            size += IntMarshaller.SizeOf(value.BitmapId);
            size += StringMarshaller.SizeOf(value.RipUnitId);
            size += IntMarshaller.SizeOf(value.Size);
            size += IntMarshaller.SizeOf(value.SizeCompressed);
            // ThumbnailInfosMarshaller.SizeOf iterates the list, so a null Thumbnails fails here,
            // before Encode's assertion is reached.
            size += ThumbnailInfosMarshaller.SizeOf(value.Thumbnails);
            return size;
        }

        public static void Encode(
            BinaryWriter toSend, BitmapInfo item,
            ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            BitmapTypeMarshaller.Encode(toSend, item.Type, ch);
            IntMarshaller.Encode(toSend, item.PixelWidth, ch);
            IntMarshaller.Encode(toSend, item.PixelHeight, ch);
            IntMarshaller.Encode(toSend, item.ResolutionX, ch);
            IntMarshaller.Encode(toSend, item.ResolutionY, ch);
            IntMarshaller.Encode(toSend, item.ExternalId, ch);
            BoolMarshaller.Encode(toSend, item.Sensitive, ch);
            IntMarshaller.Encode(toSend, item.BitmapId, ch);
            StringMarshaller.Encode(toSend, item.RipUnitId, ch);
            IntMarshaller.Encode(toSend, item.Size, ch);
            IntMarshaller.Encode(toSend, item.SizeCompressed, ch);
            {
                var thumbnails = item.Thumbnails;
                // Thumbnails is required on the wire: a null list trips this assertion instead of
                // being encoded as empty, and an empty list is how no thumbnails are sent.
                Dus.Assert(thumbnails != null,
                    "Marshalling error: Non-optional element " +
                    "'item.Thumbnails' in struct 'BitmapInfo' is null!");
                ThumbnailInfosMarshaller.Encode(toSend, thumbnails, ch, brokers);
            }
        }

        public static BitmapInfo Decode(
            BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // Initializers run top to bottom, so each property consumes the next field from the
            // reader in the order Encode wrote it.
            return new BitmapInfo {
                Type = BitmapTypeMarshaller.Decode(data, ch),
                PixelWidth = IntMarshaller.Decode(data, ch),
                PixelHeight = IntMarshaller.Decode(data, ch),
                ResolutionX = IntMarshaller.Decode(data, ch),
                ResolutionY = IntMarshaller.Decode(data, ch),
                ExternalId = IntMarshaller.Decode(data, ch),
                Sensitive = BoolMarshaller.Decode(data, ch),
                BitmapId = IntMarshaller.Decode(data, ch),
                RipUnitId = StringMarshaller.Decode(data, ch),
                Size = IntMarshaller.Decode(data, ch),
                SizeCompressed = IntMarshaller.Decode(data, ch),
                Thumbnails = ThumbnailInfosMarshaller.Decode(
                    data, ch, brokers)
            };
        }
    }
}

#pragma warning restore 168
#pragma warning restore 162
#pragma warning restore 164
#pragma warning restore 219
