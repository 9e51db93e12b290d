// Stand-in for the maker's Ixvera.Proglibs.Ipc2 library (not served by any registry): one TCP
// connection, on the server or the client side, with the stubs or proxies that use it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// Messages travel as a 4-byte length, then the bytes. The client sends a request and waits
    /// for its reply; the server answers each request through the stub its first 4 bytes name.
    /// </summary>
    public class ConnectionHandler
    {
        private readonly TcpClient mClient;
        private readonly NetworkStream mStream;
        private readonly List<string> mModuleNames;
        private readonly object mSendLock = new object();
        private readonly Dictionary<int, (object Key, Type Type, IStub Stub)> mStubs =
            new Dictionary<int, (object Key, Type Type, IStub Stub)>();
        private readonly Dictionary<int, WeakReference<IProxy>> mProxies =
            new Dictionary<int, WeakReference<IProxy>>();
        private int mNextStubId = 1;
        private volatile bool mClosed;

        internal ConnectionHandler(TcpClient client, bool isServer, List<string> moduleNames)
        {
            client.NoDelay = true;
            mClient = client;
            mStream = client.GetStream();
            mModuleNames = moduleNames;
            IsServer = isServer;
        }

        public bool IsServer { get; }

        /// <summary>
        /// False once either side has closed the connection.
        /// </summary>
        public bool IsConnected
        {
            get {
                try {
                    Socket socket = mClient.Client;
                    return !mClosed && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
                } catch (ObjectDisposedException) {
                    return false;
                }
            }
        }

        public byte GetModuleId(string name)
        {
            return (byte)mModuleNames.IndexOf(name);
        }

        public ByteStream Allocate(int size)
        {
            return new ByteStream(new byte[size]);
        }

        /// <summary>
        /// A null stream, the reply of a lost call, is allowed.
        /// </summary>
        public void Free(ByteStream stream)
        {
            stream?.Dispose();
        }

        /// <summary>
        /// Sends the request and blocks for the reply; null when the connection is lost. Sends from
        /// several threads are serialised.
        /// </summary>
        public ByteStream Send(ByteStream request, bool waitForReply)
        {
            byte[] reply = null;
            lock (mSendLock) {
                try {
                    WriteMessage(request.Buffer);
                    reply = ReadMessage();
                } catch (ObjectDisposedException) {
                } catch (IOException) {
                }
            }
            Free(request);
            if (reply == null) {
                Close();
                return null;
            }
            return waitForReply ? new ByteStream(reply) : null;
        }

        /// <summary>
        /// One stub per object and type; an existing one counts one more reference.
        /// </summary>
        public IStub GetOrCreateStub(object key, Type type, Func<object, int, ConnectionHandler, IStub> factory)
        {
            lock (mStubs) {
                foreach (var entry in mStubs.Values) {
                    if (ReferenceEquals(entry.Key, key) && entry.Type == type) {
                        entry.Stub.IncreaseReferenceCount();
                        return entry.Stub;
                    }
                }
                IStub stub = factory(key, mNextStubId, this);
                mStubs[mNextStubId++] = (key, type, stub);
                return stub;
            }
        }

        /// <summary>
        /// Null for an id that names no stub.
        /// </summary>
        public IStub GetStub(int id)
        {
            lock (mStubs) {
                return mStubs.TryGetValue(id, out var entry) ? entry.Stub : null;
            }
        }

        /// <summary>
        /// The stub is dropped when no reference is left.
        /// </summary>
        public void DecreaseStubReferenceCount(IStub stub, int amount, Type type)
        {
            lock (mStubs) {
                if (stub.DecreaseReferenceCount(amount) == 0) {
                    mStubs.Remove(stub.Id);
                }
            }
        }

        /// <summary>
        /// One live proxy per stub id; an existing one counts one more reference. Proxies are held
        /// weakly, so a dropped proxy's finalizer can release its stub.
        /// </summary>
        public IProxy GetOrCreateProxy(int stubId, Func<int, ConnectionHandler, IProxy> factory)
        {
            lock (mProxies) {
                if (mProxies.TryGetValue(stubId, out var weak) && weak.TryGetTarget(out IProxy proxy)) {
                    proxy.IncreaseReferenceCount();
                    return proxy;
                }
                proxy = factory(stubId, this);
                mProxies[stubId] = new WeakReference<IProxy>(proxy);
                return proxy;
            }
        }

        public void RemoveProxy(int stubId)
        {
            lock (mProxies) {
                mProxies.Remove(stubId);
            }
        }

        internal void Close()
        {
            mClosed = true;
            mClient.Close();
            lock (mStubs) {
                mStubs.Clear();
            }
        }

        /// <summary>
        /// The server's side of the connection: sends the protocol checksum, then answers each
        /// request until the connection ends. An unknown stub id or a failed call closes it.
        /// </summary>
        internal void Serve(IStub connectStub, string chksum)
        {
            try {
                ByteStream hello = Allocate(StringMarshaller.SizeOf(chksum));
                StringMarshaller.Encode(hello.Writer, chksum, this);
                WriteMessage(hello.Buffer);
                byte[] message;
                while ((message = ReadMessage()) != null) {
                    ByteStream data = new ByteStream(message);
                    int stubId = IntMarshaller.Decode(data.Reader, this);
                    IStub stub = stubId == 0 ? connectStub : GetStub(stubId);
                    if (stub == null) {
                        throw new InvalidDataException("Unknown stub id: " + stubId);
                    }
                    ByteStream reply = stub.Receive(data, this);
                    WriteMessage(reply.Buffer);
                    Free(reply);
                }
            } catch (Exception e) when (!mClosed) {
                Console.Error.WriteLine("Ipc2: connection closed: " + e.Message);
            } catch (Exception) {
            }
            Close();
        }

        /// <summary>
        /// The client's side: reads the checksum that the server sends first.
        /// </summary>
        internal string ReceiveChksum()
        {
            byte[] message = ReadMessage();
            if (message == null) {
                Close();
                throw new IOException("The server closed the connection");
            }
            return StringMarshaller.Decode(new ByteStream(message).Reader, this);
        }

        private void WriteMessage(byte[] data)
        {
            byte[] message = new byte[4 + data.Length];
            BitConverter.TryWriteBytes(message, data.Length);
            data.CopyTo(message, 4);
            mStream.Write(message, 0, message.Length);
        }

        /// <summary>
        /// Null when the connection has ended.
        /// </summary>
        private byte[] ReadMessage()
        {
            try {
                byte[] length = new byte[4];
                mStream.ReadExactly(length, 0, 4);
                byte[] data = new byte[BitConverter.ToInt32(length, 0)];
                mStream.ReadExactly(data, 0, data.Length);
                return data;
            } catch (IOException) {
                return null;
            } catch (ObjectDisposedException) {
                return null;
            }
        }
    }
}
