/*
 * Serializes a FileInfo as the file name string, the bitmap offset and size integers, then the
 * thumbnail list through ThumbnailFileInfosMarshaller. SizeOf must total exactly what Encode
 * writes, because the reply buffer is allocated at that size first. Decode must read the fields in
 * Encode's order, so a change to one method must be mirrored in the other two.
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
    public static class FileInfoMarshaller
    {
        public static int SizeOf(FileInfo value)
        {
            int size = 0;
            size += StringMarshaller.SizeOf(value.FileName);
            size += IntMarshaller.SizeOf(value.BitmapOffset);
            size += IntMarshaller.SizeOf(value.BitmapSize);
            size += ThumbnailFileInfosMarshaller.SizeOf(value.Thumbnails);
            return size;
        }

        public static void Encode(
            BinaryWriter toSend, FileInfo item,
            ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            StringMarshaller.Encode(toSend, item.FileName, ch);
            IntMarshaller.Encode(toSend, item.BitmapOffset, ch);
            IntMarshaller.Encode(toSend, item.BitmapSize, ch);
            {
                var thumbnails = item.Thumbnails;
                // A null thumbnail list is rejected here; an empty list is the way to send no
                // thumbnails.
                Dus.Assert(thumbnails != null,
                    "Marshalling error: Non-optional element " +
                    "'item.Thumbnails' in struct 'FileInfo' is null!");
                ThumbnailFileInfosMarshaller.Encode(toSend, thumbnails, ch, brokers);
            }
        }

        public static FileInfo Decode(
            BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // Member initializers evaluate in written order, so the file name is read first and
            // the thumbnail list last, as Encode wrote them.
            return new FileInfo {
                FileName = StringMarshaller.Decode(data, ch),
                BitmapOffset = IntMarshaller.Decode(data, ch),
                BitmapSize = IntMarshaller.Decode(data, ch),
                Thumbnails = ThumbnailFileInfosMarshaller.Decode(
                    data, ch, brokers)
            };
        }
    }
}

#pragma warning restore 168
#pragma warning restore 162
#pragma warning restore 164
#pragma warning restore 219
