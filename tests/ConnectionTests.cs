/*
 * These tests check the BMMI calls end to end against a registered TestBmm over a loopback TCP
 * connection. The constructor puts a free port into IPC2_PORT, which the connector reads at every
 * register and connect, and Dispose unregisters the server after each test. Tests compare what the
 * client receives with the server's own objects, and check proxy identity and stub ids to follow
 * reference counting. Parallel runs are disabled because every test shares the one environment
 * variable and registration.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;
using Xunit;

// Every test here registers a server, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvera.IFace.Bmmi.Tests
{
    /// <summary>
    /// The jobs end to end: a registered TestBmm, a client connection, and calls over it.
    /// </summary>
    public class ConnectionTests : IDisposable
    {
        private readonly TestBmm mServer = new TestBmm();

        public ConnectionTests()
        {
            // Binding to port 0 lets the system pick a free port. The probe stops at once so the
            // server can bind that port itself.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Environment.SetEnvironmentVariable("IPC2_PORT", ((IPEndPoint)probe.LocalEndpoint).Port.ToString());
            probe.Stop();
        }

        public void Dispose()
        {
            // This stops listening and closes every connection the test left open.
            BmmConnector.UnregisterServer();
        }

        private static BitmapInfo NewInfo()
        {
            // Tests compare against this info field by field. Size 921600 equals 640 * 480 * 3.
            BitmapInfo info = new BitmapInfo {
                Type = BitmapType.Rgb, PixelWidth = 640, PixelHeight = 480, ResolutionX = 300,
                ResolutionY = 600, ExternalId = 9, Sensitive = true, Size = 921600, SizeCompressed = 1000
            };
            info.Thumbnails.Add(new ThumbnailInfo { Width = 64, Height = 48, Size = 9216 });
            return info;
        }

        private IBitmap Create(IBmm bmm)
        {
            return bmm.Create(NewInfo(), out _, out _);
        }

        [Fact]
        public void Serve_UnregisterEndsOpenConnectionsAndRegisterAgainWorks()
        {
            BmmConnector.RegisterServer(mServer);
            IBitmap bitmap = Create(BmmConnector.Connect());
            Assert.True(bitmap.Available());

            // Once unregistered, the open proxy's call must fail with a lost-connection
            // DusException. A new Connect fails at the socket because nothing listens any more.
            BmmConnector.UnregisterServer();
            DusException lost = Assert.Throws<DusException>(() => bitmap.GetInfo());
            Assert.Contains("connection was lost", lost.Message);
            Assert.ThrowsAny<SocketException>(() => BmmConnector.Connect());

            // With allowRemote the server listens on every address, so a loopback Connect still
            // reaches it.
            BmmConnector.RegisterServer(mServer, true);
            Assert.Equal("unit-7", BmmConnector.Connect().GetRipUnitId());
        }

        [Fact]
        public void Connect_ByHostNameAndDisconnect()
        {
            BmmConnector.RegisterServer(mServer);
            IBmm bmm = BmmConnector.Connect("localhost");
            Assert.Equal("unit-7", bmm.GetRipUnitId());

            // After Disconnect, a call on the same proxy must throw DusException.
            BmmConnector.Disconnect(bmm);
            Assert.Throws<DusException>(() => bmm.GetRipUnitId());
        }

        [Fact]
        public void Connect_RefusesServerOfAnotherVersion()
        {
            BmmConnector.RegisterServerUsingBrokers(mServer, new OtherVersionBrokers());
            DusException refused = Assert.Throws<DusException>(() => BmmConnector.Connect());
            // The refusal must name both versions, as shown.
            Assert.Contains("1.1.0 != 1.2.0", refused.Message);
        }

        [Fact]
        public void Bmm_CreateGivesIdsAndAttachFindsTheBitmap()
        {
            BmmConnector.RegisterServer(mServer);
            IBmm bmm = BmmConnector.Connect();
            Create(bmm);
            IBitmap created = bmm.Create(NewInfo(), out int bitmapId, out string ripUnitId);

            // The second Create returns id 1, so the first one had id 0. That is why Attach(0)
            // below gives a different proxy.
            Assert.Equal(1, bitmapId);
            Assert.Equal("unit-7", ripUnitId);
            Assert.Equal("unit-7", bmm.GetRipUnitId());
            Assert.Same(created, bmm.Attach(bitmapId, ripUnitId));
            Assert.NotSame(created, bmm.Attach(0, ripUnitId));
        }

        [Fact]
        public void Bitmap_InfoCompressedInfoAndAvailability()
        {
            BmmConnector.RegisterServer(mServer);
            IBitmap bitmap = Create(BmmConnector.Connect());

            BitmapInfo info = bitmap.GetInfo();
            // A round trip through the connection must keep every field, thumbnails included,
            // equal to both the server's info and a fresh NewInfo().
            Assert.Equal(mServer.Bitmaps[0].Info, info);
            Assert.Equal(NewInfo(), info);
            BitmapInfo compressed = bitmap.GetCompressedInfo();
            Assert.Equal(1000, compressed.Size);
            Assert.Equal(info.Thumbnails, compressed.Thumbnails);
            Assert.True(bitmap.Available());
        }

        [Fact]
        public void Bitmap_OpenAndOpenFileTellWhereTheDataLies()
        {
            BmmConnector.RegisterServer(mServer);
            IBitmap bitmap = Create(BmmConnector.Connect());

            // The test expects Size 921600 even for ReadCompressed, and offset 16. The server
            // records the mode that arrived as LastMode.
            Assert.Equal(new BitmapData { Size = 921600, Offset = 16 }, bitmap.Open(OpenMode.ReadCompressed));
            Assert.Equal(OpenMode.ReadCompressed, mServer.Bitmaps[0].LastMode);
            FileInfo file = bitmap.OpenFile(OpenMode.Update);
            Assert.Equal(OpenMode.Update, mServer.Bitmaps[0].LastMode);
            Assert.Equal(mServer.Bitmaps[0].OpenFile(OpenMode.Update), file);
            // The thumbnail starts right after the data: 16 + 921600 = 921616.
            Assert.Equal(921616, file.Thumbnails[0].Offset);
        }

        [Fact]
        public void Bitmap_CreateAndCloseThumbnail()
        {
            BmmConnector.RegisterServer(mServer);
            IBitmap bitmap = Create(BmmConnector.Connect());

            int index = bitmap.CreateThumbnail();
            // NewInfo already holds one thumbnail, so the new one is at index 1.
            Assert.Equal(1, index);
            ThumbnailInfo created = bitmap.GetInfo().Thumbnails[index];
            Assert.Equal(new ThumbnailInfo { Width = 4, Height = 5, Size = 20 }, created);

            bitmap.CloseThumbnail(created);
            // Closing the created thumbnail leaves the server with NewInfo's thumbnails again.
            Assert.Equal(NewInfo().Thumbnails, mServer.Bitmaps[0].Info.Thumbnails);
        }

        [Fact]
        public void Release_DropsTheServerStubSoTheBitmapGetsANewOne()
        {
            BmmConnector.RegisterServer(mServer);
            IBmm bmm = BmmConnector.Connect();
            IBitmap bitmap = Create(bmm);
            IBitmap again = bmm.Attach(0, "unit-7");
            // The server keeps one stub per object and type, and the client keeps one live proxy
            // per stub id. So Attach returns the proxy that Create made, now counting two
            // references.
            Assert.Same(bitmap, again);

            again.Close();
            Assert.True(mServer.Bitmaps[0].Closed);
            Assert.False(bitmap.Available());
            int stubId = ((IProxy)bitmap).StubId;
            ((IProxy)bitmap).ReleaseReferences();

            IBitmap attached = bmm.Attach(0, "unit-7");
            Assert.NotSame(bitmap, attached);
            Assert.NotEqual(stubId, ((IProxy)attached).StubId);
            Assert.False(attached.Available());
        }

        [Fact]
        public void Release_DroppedProxyIsReleasedByItsFinalizer()
        {
            BmmConnector.RegisterServer(mServer);
            IBmm bmm = BmmConnector.Connect();
            // The proxy lives only inside the non-inlined helper, so no local here keeps it alive.
            // The collection and waiting for finalizers then let its finalizer release the stub.
            int stubId = CreateAndDrop(bmm);
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Assert.NotEqual(stubId, ((IProxy)bmm.Attach(0, "unit-7")).StubId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int CreateAndDrop(IBmm bmm)
        {
            return ((IProxy)Create(bmm)).StubId;
        }

        [Fact]
        public void Brokers_SubclassMakesEveryProxyAndStub()
        {
            RecordingBrokers serverBrokers = new RecordingBrokers();
            RecordingBrokers clientBrokers = new RecordingBrokers();
            BmmConnector.RegisterServerUsingBrokers(mServer, serverBrokers);
            Create(BmmConnector.ConnectUsingBrokers(clientBrokers)).GetInfo();

            // The connect entry point takes stub id 0, and GetOrCreateStub numbers the later stubs
            // from 1. The client makes one proxy per remote object.
            Assert.Equal(new[] { "BmmStub 0", "BmmStub 1", "BitmapStub 2" }, ((RecordingBroker)serverBrokers.Bmmi).Made);
            Assert.Equal(new[] { "BmmProxy", "BitmapProxy" }, ((RecordingBroker)clientBrokers.Bmmi).Made);
        }

        [Fact]
        public void Stubs_RefuseUnknownFunctionAndOverRelease()
        {
            RecordingBrokers brokers = new RecordingBrokers();
            BmmConnector.RegisterServer(mServer);
            // Function id 99 must yield null, which Send returns when the connection is lost. Each
            // following call therefore opens a new connection.
            Assert.Null(SendRaw(BmmConnector.ConnectUsingBrokers(brokers), brokers, 99, 0));
            IBitmap bitmap = Create(BmmConnector.ConnectUsingBrokers(brokers));
            Assert.Null(SendRaw(bitmap, brokers, 99, 0));
            bitmap = Create(BmmConnector.ConnectUsingBrokers(brokers));
            // The proxy holds one reference, and removing 2 must also end the connection. After
            // that, GetInfo on the proxy throws.
            Assert.Null(SendRaw(bitmap, brokers, (int)FunctionID.BITMAP__REMOVE_REF, 2));
            Assert.Throws<DusException>(() => bitmap.GetInfo());
        }

        /// <summary>
        /// Sends a message with the given function id and one int argument to the proxy's stub.
        /// </summary>
        private static ByteStream SendRaw(object proxy, RecordingBrokers brokers, int functionId, int argument)
        {
            ConnectionHandler ch = ((RecordingBroker)brokers.Bmmi).Client;
            // The 13 bytes are the stub id (4), one byte (1), the function id (4) and the argument
            // (4). The buffer is exactly this size, so writing more would throw.
            ByteStream request = ch.Allocate(13);
            IntMarshaller.Encode(request.Writer, ((IProxy)proxy).StubId, ch);
            ByteMarshaller.Encode(request.Writer, 0, ch);
            IntMarshaller.Encode(request.Writer, functionId, ch);
            IntMarshaller.Encode(request.Writer, argument, ch);
            // Send frees the request and returns the reply, or null if the connection was lost.
            return ch.Send(request, true);
        }
    }
}
