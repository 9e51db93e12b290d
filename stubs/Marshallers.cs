// Stand-in for the maker's Ixvera.Proglibs.Ipc2 library (not served by any registry): the
// primitive marshallers that src/ calls. The ConnectionHandler argument is not needed here.
using System.IO;
using System.Text;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// An int travels as 4 bytes, little-endian.
    /// </summary>
    public static class IntMarshaller
    {
        public static int SizeOf(int value)
        {
            return 4;
        }

        public static void Encode(BinaryWriter toSend, int value, ConnectionHandler ch)
        {
            toSend.Write(value);
        }

        public static int Decode(BinaryReader data, ConnectionHandler ch)
        {
            return data.ReadInt32();
        }
    }

    /// <summary>
    /// A byte travels as 1 byte.
    /// </summary>
    public static class ByteMarshaller
    {
        public static void Encode(BinaryWriter toSend, byte value, ConnectionHandler ch)
        {
            toSend.Write(value);
        }

        public static byte Decode(BinaryReader data, ConnectionHandler ch)
        {
            return data.ReadByte();
        }
    }

    /// <summary>
    /// A bool travels as 1 byte, 0 or 1.
    /// </summary>
    public static class BoolMarshaller
    {
        public static int SizeOf(bool value)
        {
            return 1;
        }

        public static void Encode(BinaryWriter toSend, bool value, ConnectionHandler ch)
        {
            toSend.Write(value);
        }

        public static bool Decode(BinaryReader data, ConnectionHandler ch)
        {
            return data.ReadBoolean();
        }
    }

    /// <summary>
    /// A string travels as its UTF-8 byte count (4 bytes), then the bytes.
    /// </summary>
    public static class StringMarshaller
    {
        public static int SizeOf(string value)
        {
            return 4 + Encoding.UTF8.GetByteCount(value);
        }

        public static void Encode(BinaryWriter toSend, string value, ConnectionHandler ch)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            toSend.Write(bytes.Length);
            toSend.Write(bytes);
        }

        public static string Decode(BinaryReader data, ConnectionHandler ch)
        {
            int length = data.ReadInt32();
            return Encoding.UTF8.GetString(data.ReadBytes(length));
        }
    }
}
