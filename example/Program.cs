// Example: does a caller's part. It serves a small in-memory IBmm, as a server program would,
// connects to it through BMMI in the same process and prints what each call brings back.
using System;
using System.Collections.Generic;
using Ixvera.IFace.Bmmi;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Bmmi.Example
{
    /// <summary>
    /// The server program's bitmap manager: bitmaps kept in memory by id.
    /// </summary>
    class MemoryBmm : IBmm
    {
        /// <summary>
        /// Bitmaps are keyed by id. Nothing removes an entry, so Create's Count + 1 gives ids 1, 2,
        /// 3 in creation order.
        /// </summary>
        private readonly Dictionary<int, MemoryBitmap> mBitmaps = new Dictionary<int, MemoryBitmap>();

        /// <summary>
        /// ripUnitId plays no part in the lookup. An id that was never created makes the dictionary
        /// indexer throw KeyNotFoundException.
        /// </summary>
        public IBitmap Attach(int id, string ripUnitId)
        {
            return mBitmaps[id];
        }

        public IBitmap Create(BitmapInfo info, out int bitmapId, out string ripUnitId)
        {
            // In Main the first Create gets 1 and the second gets 2.
            bitmapId = mBitmaps.Count + 1;
            ripUnitId = GetRipUnitId();
            // The stored info is built from the caller's info, with BitmapId and RipUnitId set to
            // the same values handed back through the out parameters.
            BitmapInfo kept = new BitmapInfo(info) { BitmapId = bitmapId, RipUnitId = ripUnitId };
            mBitmaps[bitmapId] = new MemoryBitmap(kept);
            // The stored MemoryBitmap is returned, so a later Attach with this id gets the same
            // object on the server side.
            return mBitmaps[bitmapId];
        }

        public string GetRipUnitId()
        {
            return "rip-unit-1";
        }
    }

    /// <summary>
    /// One bitmap: its info, and a file laid out as a 64-byte header, the data, then the
    /// thumbnails.
    /// </summary>
    class MemoryBitmap : IBitmap
    {
        /// <summary>
        /// Open and OpenFile both report HeaderSize as the offset where the bitmap data begins.
        /// </summary>
        private const int HeaderSize = 64;
        private readonly BitmapInfo mInfo;
        /// <summary>
        /// Close sets this to false, and nothing sets it back.
        /// </summary>
        private bool mAvailable = true;

        public MemoryBitmap(BitmapInfo info)
        {
            mInfo = info;
        }

        public BitmapInfo GetInfo()
        {
            return new BitmapInfo(mInfo);
        }

        public BitmapInfo GetCompressedInfo()
        {
            // Only Size differs from GetInfo. For Main's first bitmap, Size 1920000 is reported as
            // 250000.
            return new BitmapInfo(mInfo) { Size = mInfo.SizeCompressed };
        }

        public bool Available()
        {
            return mAvailable;
        }

        public BitmapData Open(OpenMode mode)
        {
            // ReadCompressed reports SizeCompressed, and every other mode reports Size. The offset
            // is HeaderSize either way.
            int size = mode == OpenMode.ReadCompressed ? mInfo.SizeCompressed : mInfo.Size;
            return new BitmapData { Size = size, Offset = HeaderSize };
        }

        public FileInfo OpenFile(OpenMode mode)
        {
            FileInfo file = new FileInfo {
                FileName = "bitmap" + mInfo.BitmapId,
                BitmapOffset = HeaderSize,
                BitmapSize = mInfo.Size
            };
            // Thumbnails follow the data back to back. In Main the one thumbnail starts at 64 +
            // 1920000 = 1920064, and a second one would start 19200 bytes later, at 1939264.
            int offset = HeaderSize + mInfo.Size;
            foreach (ThumbnailInfo thumbnail in mInfo.Thumbnails) {
                file.Thumbnails.Add(new ThumbnailFileInfo {
                    Width = thumbnail.Width, Height = thumbnail.Height, Offset = offset, Size = thumbnail.Size
                });
                offset += thumbnail.Size;
            }
            return file;
        }

        public int CreateThumbnail()
        {
            // Each side is an eighth of the bitmap's, truncated by integer division, and Size is
            // one byte per pixel. Main's 800 x 600 gives 100 x 75 with Size 7500.
            int width = mInfo.PixelWidth / 8;
            int height = mInfo.PixelHeight / 8;
            mInfo.Thumbnails.Add(new ThumbnailInfo { Width = width, Height = height, Size = width * height });
            // The new entry is last, so its index is Count - 1. Main's bitmap already holds one
            // thumbnail, so this is 1.
            return mInfo.Thumbnails.Count - 1;
        }

        public void CloseThumbnail(ThumbnailInfo info)
        {
            // List.Remove drops the first entry equal to info and does nothing when none matches.
            mInfo.Thumbnails.Remove(info);
        }

        public void Close()
        {
            // The info and thumbnails stay in place; only Available changes.
            mAvailable = false;
        }
    }

    static class Program
    {
        static void Main()
        {
            // Registering first gives the following Connect a listening server in the same
            // process.
            BmmConnector.RegisterServer(new MemoryBmm());
            IBmm bmm = BmmConnector.Connect();
            Console.WriteLine("Connected; RIP unit id: " + bmm.GetRipUnitId());

            BitmapInfo info = new BitmapInfo {
                Type = BitmapType.Cmyk, PixelWidth = 800, PixelHeight = 600, ResolutionX = 300,
                ResolutionY = 300, ExternalId = 42, Size = 1920000, SizeCompressed = 250000
            };
            info.Thumbnails.Add(new ThumbnailInfo { Width = 80, Height = 60, Size = 19200 });
            // The server gives this bitmap id 1 and the rip unit id "rip-unit-1".
            IBitmap first = bmm.Create(info, out int firstId, out string ripUnitId);
            Console.WriteLine("Created bitmap " + firstId + " on " + ripUnitId);
            // This bitmap gets id 2. Its rip unit id is discarded, and Attach below reuses the
            // first one.
            IBitmap second = bmm.Create(
                new BitmapInfo { Type = BitmapType.Bw, PixelWidth = 1600, PixelHeight = 1200, Size = 240000 },
                out int secondId, out _);
            Console.WriteLine("Created bitmap " + secondId);

            Print("Info", first.GetInfo());
            Print("Compressed info", first.GetCompressedInfo());
            Print("Info of bitmap " + secondId, second.GetInfo());
            IBitmap attached = bmm.Attach(secondId, ripUnitId);
            // This prints whether Attach handed back the very object that Create returned for the
            // same bitmap.
            Console.WriteLine("Attached bitmap " + secondId + ": same proxy " + ReferenceEquals(attached, second)
                + ", available " + attached.Available());

            // With Read, the data is reported as 1920000 bytes at offset 64.
            Console.WriteLine("Open: " + first.Open(OpenMode.Read));
            FileInfo file = first.OpenFile(OpenMode.Read);
            Console.WriteLine("OpenFile: " + file);
            foreach (ThumbnailFileInfo thumbnail in file.Thumbnails) {
                Console.WriteLine("  " + thumbnail);
            }

            int index = first.CreateThumbnail();
            List<ThumbnailInfo> thumbnails = first.GetInfo().Thumbnails;
            Console.WriteLine("CreateThumbnail: " + index + ", " + thumbnails[index] + "; thumbnails: " + thumbnails.Count);
            // The thumbnail passed in is the one read back through GetInfo. The server removes the
            // entry equal to it, so the count returns to 1.
            first.CloseThumbnail(thumbnails[index]);
            Console.WriteLine("CloseThumbnail; thumbnails: " + first.GetInfo().Thumbnails.Count);

            second.Close();
            // Available now reports false, because Close marked the server's bitmap.
            Console.WriteLine("Closed bitmap " + secondId + "; available " + second.Available());
            ((IProxy)second).ReleaseReferences();
            Console.WriteLine("Released the proxy of bitmap " + secondId);

            // The client connection is closed before the server stops listening.
            BmmConnector.Disconnect(bmm);
            BmmConnector.UnregisterServer();
            Console.WriteLine("Disconnected and unregistered");
        }

        static void Print(string title, BitmapInfo info)
        {
            Console.WriteLine(title + ": " + info);
            foreach (ThumbnailInfo thumbnail in info.Thumbnails) {
                Console.WriteLine("  " + thumbnail);
            }
        }
    }
}
