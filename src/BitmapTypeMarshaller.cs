/*
 * Carries the BitmapType and OpenMode enums as their Int32 values. SizeOf reports four bytes,
 * Encode writes the cast integer through BinaryWriter, and Decode reads four bytes back and casts
 * them to the enum.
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
    public static class BitmapTypeMarshaller
    {
        public static int SizeOf(BitmapType value)
        {
            return sizeof(Int32);
        }

        public static void Encode(
            BinaryWriter toSend, BitmapType value, ConnectionHandler ch)
        {
            // BinaryWriter writes the int as four little-endian bytes, matching the sizeof(Int32)
            // reported by SizeOf.
            toSend.Write((Int32)value);
        }

        public static BitmapType Decode(
            BinaryReader data, ConnectionHandler ch)
        {
            // The cast does not check the value against the enum's members, so a number with no
            // named member comes back as that raw value; OpenMode's Decode behaves the same way.
            return (BitmapType)data.ReadInt32();
        }
    }

    public static class OpenModeMarshaller
    {
        public static int SizeOf(OpenMode value)
        {
            return sizeof(Int32);
        }

        public static void Encode(
            BinaryWriter toSend, OpenMode value, ConnectionHandler ch)
        {
            toSend.Write((Int32)value);
        }

        public static OpenMode Decode(
            BinaryReader data, ConnectionHandler ch)
        {
            return (OpenMode)data.ReadInt32();
        }
    }
}

#pragma warning restore 168
#pragma warning restore 162
#pragma warning restore 164
#pragma warning restore 219
