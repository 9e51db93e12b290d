/*
 * Marshals a list of thumbnail file records to and from a binary stream. The format is an Int32
 * count followed by each record, which ThumbnailFileInfoMarshaller encodes with the same
 * connection handler and brokers.
 */
using Ixvera.Proglibs.Ipc2;
using System.Collections.Generic;
using System.IO;

namespace Ixvera.IFace.Bmmi
{
   public static class ThumbnailFileInfosMarshaller
   {
      public static int SizeOf(List<ThumbnailFileInfo> value)
      {
         // Four bytes for the Int32 count prefix. For example, three 20-byte records give 64.
         var size = 4;
         foreach (var thumbnail in value)
         {
            size += ThumbnailFileInfoMarshaller.SizeOf(thumbnail);
         }
         return size;
      }

      public static void Encode(BinaryWriter toSend, List<ThumbnailFileInfo> thumbnailFileInfos, ConnectionHandler ch, IInterfaceBrokers brokers)
      {
         // The count and the loop both read this copy, so the prefix matches the number of records
         // encoded.
         var snapshot = new List<ThumbnailFileInfo>(thumbnailFileInfos);
         var count = snapshot.Count;
         toSend.Write(count);
         foreach (var thumbnail in snapshot)
         {
            ThumbnailFileInfoMarshaller.Encode(toSend, thumbnail, ch, brokers);
         }
      }

      public static List<ThumbnailFileInfo> Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
      {
         var count = data.ReadInt32();
         // A negative count is rejected as corrupt input, while zero yields an empty list.
         if (count < 0)
         {
            throw new InvalidDataException("Invalid number of thumbnail file records: " + count);
         }
         var result = new List<ThumbnailFileInfo>();
         for (var index = 0; index < count; index++)
         {
            result.Add(ThumbnailFileInfoMarshaller.Decode(data, ch, brokers));
         }
         return result;
      }
   }
}
