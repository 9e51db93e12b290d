/*
 * Fakes the server side for connection tests. TestBmm keeps created bitmaps in a list and uses
 * each one's position as its id. TestBitmap answers bitmap calls from its stored info with fixed
 * offsets and records the last open mode and whether Close ran. RecordingBroker wraps the default
 * broker and logs, in order, each proxy and stub it makes. OtherVersionBroker substitutes a stub
 * that answers every call with a fixed version reply.
 */
using System.Collections.Generic;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Bmmi.Tests
{
    /// <summary>
    /// The tests' server program: bitmaps kept in a list, their index being their id.
    /// </summary>
    class TestBmm : IBmm
    {
        public List<TestBitmap> Bitmaps { get; } = new List<TestBitmap>();

        public IBitmap Attach(int id, string ripUnitId)
        {
            // The rip unit id is ignored. An id outside the list makes the List indexer throw
            // ArgumentOutOfRangeException.
            return Bitmaps[id];
        }

        public IBitmap Create(BitmapInfo info, out int bitmapId, out string ripUnitId)
        {
            // The id is taken before Add, so it equals the new entry's index: the first bitmap
            // gets 0.
            bitmapId = Bitmaps.Count;
            ripUnitId = GetRipUnitId();
            // The given info is stored as is, not copied.
            Bitmaps.Add(new TestBitmap { Info = info });
            return Bitmaps[bitmapId];
        }

        public string GetRipUnitId()
        {
            return "unit-7";
        }
    }

    /// <summary>
    /// Keeps the info it was created with and the last open mode it was given.
    /// </summary>
    class TestBitmap : IBitmap
    {
        public BitmapInfo Info { get; set; }
        public OpenMode LastMode { get; private set; }
        public bool Closed { get; private set; }

        public BitmapInfo GetInfo()
        {
            return Info;
        }

        public BitmapInfo GetCompressedInfo()
        {
            // Copies the info and replaces only Size with SizeCompressed. For example, Size 7 and
            // SizeCompressed 8 give a reported size of 8.
            return new BitmapInfo(Info) { Size = Info.SizeCompressed };
        }

        public bool Available()
        {
            return !Closed;
        }

        public BitmapData Open(OpenMode mode)
        {
            LastMode = mode;
            // The bitmap data always starts at fixed offset 16.
            return new BitmapData { Size = Info.Size, Offset = 16 };
        }

        public FileInfo OpenFile(OpenMode mode)
        {
            LastMode = mode;
            FileInfo file = new FileInfo { FileName = "page1", BitmapOffset = 16, BitmapSize = Info.Size };
            // Places the thumbnail right after the bitmap bytes: with Size 7 its offset is 16 + 7
            // = 23.
            file.Thumbnails.Add(new ThumbnailFileInfo { Width = 2, Height = 3, Offset = 16 + Info.Size, Size = 6 });
            return file;
        }

        public int CreateThumbnail()
        {
            Info.Thumbnails.Add(new ThumbnailInfo { Width = 4, Height = 5, Size = 20 });
            // Returns the index of the added thumbnail, for example 2 when two were already
            // present.
            return Info.Thumbnails.Count - 1;
        }

        public void CloseThumbnail(ThumbnailInfo info)
        {
            // List.Remove finds the entry by Equals, so a value-equal record removes the first
            // matching thumbnail, not necessarily that same instance.
            Info.Thumbnails.Remove(info);
        }

        public void Close()
        {
            // Only Available reflects this flag; the other calls still work after Close.
            Closed = true;
        }
    }

    /// <summary>
    /// A broker that notes what it makes and keeps the client's connection.
    /// </summary>
    class RecordingBroker : InterfaceBroker
    {
        /// <summary>
        /// Entries are "BmmProxy", "BitmapProxy", or the stub kind followed by its id, in the order
        /// they were made.
        /// </summary>
        public List<string> Made { get; } = new List<string>();
        public ConnectionHandler Client { get; private set; }

        public override IProxy MakeBmmProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            Made.Add("BmmProxy");
            // Keeps the handler of the most recent Bmm proxy made.
            Client = ch;
            return base.MakeBmmProxy(id, ch, brokers);
        }

        public override IStub MakeBmmStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBmm instance)
        {
            Made.Add("BmmStub " + id);
            return base.MakeBmmStub(key, id, ch, brokers, instance);
        }

        public override IProxy MakeBitmapProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            Made.Add("BitmapProxy");
            return base.MakeBitmapProxy(id, ch, brokers);
        }

        public override IStub MakeBitmapStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBitmap instance)
        {
            Made.Add("BitmapStub " + id);
            return base.MakeBitmapStub(key, id, ch, brokers, instance);
        }
    }

    class RecordingBrokers : IInterfaceBrokers
    {
        public InterfaceBroker Bmmi { get; } = new RecordingBroker();
    }

    /// <summary>
    /// Answers the connect call as a server of another version would.
    /// </summary>
    class OtherVersionStub : IStub
    {
        public int Id { get; } = 0;

        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            // Sizes the reply as 4 bytes for the int plus the string's marshalled size. The
            // request bytes are never read.
            ByteStream reply = ch.Allocate(4 + StringMarshaller.SizeOf("1.1.0"));
            IntMarshaller.Encode(reply.Writer, 1, ch);
            StringMarshaller.Encode(reply.Writer, "1.1.0", ch);
            return reply;
        }

        public void IncreaseReferenceCount()
        {
        }

        /// <summary>
        /// Reference counting does nothing here, and this always returns 0.
        /// </summary>
        public int DecreaseReferenceCount(int amount)
        {
            return 0;
        }
    }

    class OtherVersionBroker : InterfaceBroker
    {
        public override IStub MakeBmmStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBmm instance)
        {
            // Ignores the id and the instance, so every Bmm stub it makes gives the same fixed
            // reply.
            return new OtherVersionStub();
        }
    }

    class OtherVersionBrokers : IInterfaceBrokers
    {
        public InterfaceBroker Bmmi { get; } = new OtherVersionBroker();
    }
}
