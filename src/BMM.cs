/*
 * Declares the contract for a bitmap service over Ipc2: IBmm attaches to or creates bitmaps by id
 * and rip unit id, and each returned IBitmap offers info, opening, thumbnail and close calls.
 * FunctionID numbers these operations, and IInterfaceBrokers supplies the InterfaceBroker the
 * marshallers receive.
 */
using System.IO;
using Ixvera.Proglibs.Ipc2;

struct Defines
{
    public const string ModuleName = "BMMI";
}

namespace Ixvera.IFace.Bmmi
{
    public enum BitmapType
    {
        Bw = 0,
        BwMll = 1,
        BwRl = 2,
        Gray = 3,
        Rgb = 4,
        Cmyk = 5,
        BwRl64 = 6,
        Ycc = 7,
    }

    /// <summary>
    /// Values are explicit, so each operation keeps a fixed number. The double-underscore entries
    /// (connect, remove ref) have no matching interface method.
    /// </summary>
    public enum FunctionID
    {
        BMM__CONNECT = 0,
        BMM__REMOVE_REF = 1,
        BMM_ATTACH = 2,
        BMM_CREATE = 3,
        BMM_GET_RIP_UNIT_ID = 4,
        BITMAP__REMOVE_REF = 5,
        BITMAP_GET_INFO = 6,
        BITMAP_GET_COMPRESSED_INFO = 7,
        BITMAP_AVAILABLE = 8,
        BITMAP_OPEN = 9,
        BITMAP_OPEN_FILE = 10,
        BITMAP_CREATE_THUMBNAIL = 11,
        BITMAP_CLOSE_THUMBNAIL = 12,
        BITMAP_CLOSE = 13,
    }

    public interface IBmm
    {
        IBitmap Attach(int id, string ripUnitId);
        IBitmap Create(BitmapInfo info, out int bitmapId, out string ripUnitId);
        string GetRipUnitId();
    }

    public interface IBitmap
    {
        BitmapInfo GetInfo();
        BitmapInfo GetCompressedInfo();
        bool Available();
        BitmapData Open(OpenMode mode);
        FileInfo OpenFile(OpenMode mode);
        int CreateThumbnail();
        void CloseThumbnail(ThumbnailInfo info);
        void Close();
    }

    public interface IInterfaceBrokers
    {
        InterfaceBroker Bmmi { get; }
    }

    /// <summary>
    /// Without explicit values, the numbers follow declaration order from 0, so Write is 0 and
    /// Update is 3.
    /// </summary>
    public enum OpenMode
    {
        Write,
        Read,
        ReadCompressed,
        Update,
    }

}
