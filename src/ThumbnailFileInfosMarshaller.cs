using Ixvera.Proglibs.Ipc2;
using System.Collections.Generic;
using System.IO;

namespace Ixvera.IFace.Bmmi
{
   /// <summary>
   /// Wire format for a thumbnail record list: a 4-byte Int32 count followed by each record in list
   /// order.
   /// </summary>
   public static class ThumbnailFileInfosMarshaller
   {
      public static int SizeOf(List<ThumbnailFileInfo> value)
      {
         // The 4 bytes hold the count prefix, so an empty list sizes to 4.
         var thisSize = 4;
         foreach (var param in value)
         {
            thisSize += ThumbnailFileInfoMarshaller.SizeOf(param);
         }
         return thisSize;
      }

      public static void Encode(BinaryWriter toSend, List<ThumbnailFileInfo> thumbnailFileInfos, ConnectionHandler ch, IInterfaceBrokers brokers)
      {
         // Encodes from a copy, so the count written and the records written come from the same
         // snapshot.
         var paramList = new List<ThumbnailFileInfo>(thumbnailFileInfos);
         var numOfParams = paramList.Count;
         toSend.Write(numOfParams);
         foreach (var param in paramList)
         {
            ThumbnailFileInfoMarshaller.Encode(toSend, param, ch, brokers);
         }
      }

      public static List<ThumbnailFileInfo> Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
      {
         var numOfParams = data.ReadInt32();
         // A negative count means a corrupt stream and is rejected; zero yields an empty list.
         if (numOfParams < 0)
         {
            throw new InvalidDataException("Invalid number of thumbnail file records: " + numOfParams);
         }
         var retVal = new List<ThumbnailFileInfo>();
         for (var paramIndex = 0; paramIndex < numOfParams; paramIndex++)
         {
            retVal.Add(ThumbnailFileInfoMarshaller.Decode(data, ch, brokers));
         }
         return retVal;
      }
   }
}
