/*
 * Serializes a list of ThumbnailInfo as a 32-bit element count followed by each element in list
 * order through ThumbnailInfoMarshaller. SizeOf adds four bytes for the count to the elements'
 * sizes, and Decode reads the count and then that many elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

#pragma warning disable 168  // The variable is declared but never used
#pragma warning disable 162  // Unreachable code
#pragma warning disable 164  // This label has not been referenced
#pragma warning disable 219  // The variable is assigned but its value is never used

namespace Ixvera.IFace.Bmmi
{
    public static class ThumbnailInfosMarshaller
    {
        public static int SizeOf(List<ThumbnailInfo> value)
        {
            // These four bytes hold the count that Encode writes with BinaryWriter.Write(int); for
            // an empty list the size is just these 4 bytes.
            int size = sizeof(UInt32);
            foreach (var element in value) {
                size += ThumbnailInfoMarshaller.SizeOf(element);
            }
            return size;
        }

        public static void Encode(
            BinaryWriter toSend, List<ThumbnailInfo> thumbnailInfos,
            ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // Copying first means the count written and the elements written come from the same
            // list; a null argument makes the List constructor throw ArgumentNullException.
            List<ThumbnailInfo> snapshot = new List<ThumbnailInfo>(thumbnailInfos);
            int count = snapshot.Count;
            toSend.Write(count);
            foreach (var element in snapshot) {
                ThumbnailInfoMarshaller.Encode(
                    toSend, element, ch, brokers);
            }
        }

        public static List<ThumbnailInfo> Decode(
            BinaryReader data, 
            ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // The count sets the list capacity, at most the bytes left in the message. A negative
            // count makes the List constructor throw ArgumentOutOfRangeException.
            int count = data.ReadInt32();
            var thumbnailInfos = new List<ThumbnailInfo>(
                (int)Math.Min(count, data.BaseStream.Length - data.BaseStream.Position));
            // Elements are decoded one after another in the order Encode wrote them; a count of
            // zero yields an empty list, not null.
            for (int i = 0; i < count; ++i) {
                thumbnailInfos.Add(ThumbnailInfoMarshaller.Decode(
                    data, ch, brokers));
            }
            return thumbnailInfos;
        }
    }
}

#pragma warning restore 168
#pragma warning restore 162
#pragma warning restore 164
#pragma warning restore 219
