/*
 * Lets a program publish an IBmm object as a server under the name BMMI, and lets clients call it
 * and the IBitmap objects it returns through the Ipc2 connection layer. BmmConnector sets up the
 * server or the client connection through one shared connector object. On connect, the client
 * sends a request with stub id 0 and gets back the server's stub id and version string.
 * BmmMarshaller and BitmapMarshaller carry interface references as a single int stub id: a server
 * writes the id of a stub that wraps its local object, and a client writes the stub id held by its
 * proxy. Proxies send each call as a header of stub id, module byte and function id, followed by
 * the arguments, then decode the reply in a fixed order that BmmStub.Receive writes. Proxies and
 * stubs each keep a reference count, and a released proxy sends its whole count to the stub in one
 * remove-ref message.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Bmmi {
  /// <summary>
  /// Static facade over one private connector instance: the overloads only fill in defaults (no
  /// remote access, null host, default InterfaceBrokers) and forward to the UsingBrokers variants,
  /// which do the work.
  /// </summary>
  public class BmmConnector : Connector {
    // <summary>
    // The version of the client.
    // </summary>
    const string CLIENT_VERSION = "1.2.0";

    /// <summary>
    /// Register an instance of IBmm as a server for BMMI<br/>
    ///   
    /// A client, which may be a remote process, can invoke methods on the interfaces 
    /// implemented by the registered \b instance by connecting from that process to
    /// the registered \b instance.
    ///  
    /// </summary>
    /// <remarks>
    /// See the Ipc2 programmers' guide for a more thorough explanation on registering
    /// servers and installing callback handlers.
    /// </remarks>
    /// <param name="instance">An object that implements IBmm</param>
    public static void RegisterServer(IBmm instance) {
      // Default registration passes allowRemote false and a fresh InterfaceBrokers, so stubs are
      // made by the default InterfaceBroker.
      RegisterServerUsingBrokers(instance, false, new InterfaceBrokers());
    }

    /// <summary>
    /// Register an instance of IBmm as a server for BMMI<br/>
    /// <br/>
    /// A client, which may be a remote process, can invoke methods on the interfaces 
    /// implemented by the registered \b instance by connecting from that process to
    /// the registered \b instance.
    /// <br/>
    /// </summary>
    /// <param name="instance">An object that implements IBmm</param>
    /// <param name="allowRemote">Allow clients to connect via the network from a remote machine.</param>
    /// <remarks>
    /// See the Ipc2 programmers' guide for a more thorough explanation on registering
    /// servers and installing callback handlers.
    /// </remarks>
    public static void RegisterServer(IBmm instance, bool allowRemote) {
      RegisterServerUsingBrokers(instance, allowRemote, new InterfaceBrokers());
    }

    /// <summary>
    /// Same as the full overload with allowRemote false, for callers that supply their own brokers
    /// to specialize the stubs.
    /// </summary>
    public static void RegisterServerUsingBrokers(IBmm instance, IInterfaceBrokers brokers) {
      RegisterServerUsingBrokers(instance, false, brokers);
    }

    public static void RegisterServerUsingBrokers(IBmm instance, bool allowRemote, IInterfaceBrokers brokers) {
      // The checksum is handed to the connector before RegisterServerImpl, so it is already set
      // when registration runs.
      sInstance.SetProtocolChksum("EE0430C12F72E126A4A4D49D0C6E4F9B");
      // The module name "bmmi" is the same string proxies and stubs pass to GetModuleId to get the
      // module byte in every call header.
      List<string> moduleNames = new List<string>();
      moduleNames.Add( "bmmi" );
      // The lambda captures both brokers and instance, so the root stub is built by
      // brokers.Bmmi.MakeBmmStub and an overridden broker can return its own stub type for the
      // registered object.
      sInstance.RegisterServerImpl( "BMMI", allowRemote, typeof( IBmm ), instance, ( key, id, ch ) => { return brokers.Bmmi.MakeBmmStub(key, id, ch, brokers, instance); }, moduleNames ); 
    }
    /// <summary>
    /// Unregister a previously registered IBmm server for BMMI.<br/>
    /// <br/>
    /// Please note that this call will also close any still open client connections
    /// <br/>
    /// </summary>
    public static void UnregisterServer() {
      sInstance.UnregisterServerImpl();
    }

    // <summary>
    // Connect and return an IBmm proxy for the given interface BMMI. 
    // <br/>
    // </summary>
    // <remarks>
    // See the Ipc2 Programmers' Guide for a more thorough description on connecting IPC proxies.
    // </remarks>
    public static IBmm Connect() {
      // A null host goes to ConnectUsingBrokers unchanged; Connect(string) is the overload for
      // reaching a remote server.
      return ConnectUsingBrokers(null, new InterfaceBrokers());
    }

    // <summary>
    // Connect and return an IBmm proxy for the given interface BMMI. 
    // <br/>
    //
    // </summary>
    // <param name="host">The remote host name. A server should be registered as remote allowed to use this function.</param>
    // <remarks>
    // See the Ipc2 Programmers' Guide for a more thorough description on connecting IPC proxies.
    // </remarks>
    public static IBmm Connect(string host) {
      return ConnectUsingBrokers(host, new InterfaceBrokers());
    }

    // <summary>
    // Connect and return an IBmm proxy for the given interface BMMI. 
    // <br/>
    // </summary>
    // <remarks>
    // See the Ipc2 Programmers' Guide for a more thorough description on connecting IPC proxies.
    // </remarks>
    public static IBmm ConnectUsingBrokers(IInterfaceBrokers brokers) {
      return ConnectUsingBrokers(null, brokers);
    }

    // <summary>
    // Connect and return an IBmm proxy for the given interface BMMI. 
    // <br/>
    // </summary>
    // <remarks>
    // See the Ipc2 Programmers' Guide for a more thorough description on connecting IPC proxies.
    // </remarks>
    public static IBmm ConnectUsingBrokers(String host, IInterfaceBrokers brokers) {
      List<string> moduleNames = new List<string>();
      moduleNames.Add( "bmmi" );

      // The handler returned here is shared by the proxy decoded below and by every proxy created
      // from this connection later.
      ConnectionHandler ch = sInstance.ConnectImpl( "BMMI", host, moduleNames );
      // Nine bytes hold the header alone: an int stub id, a byte module id and an int function id.
      // ReleaseReferences allocates 13 for the same header plus one int.
      ByteStream request = ch.Allocate(9);
      // Stub id 0 and module 0 are written because no proxy exists yet. The server's answer
      // supplies the stub id that the new proxy uses from then on.
      IntMarshaller.Encode(request.Writer, 0, ch);
      ByteMarshaller.Encode(request.Writer, 0, ch);
      IntMarshaller.Encode(request.Writer, (int) FunctionID.BMM__CONNECT, ch);
      // The reply holds the server's IBmm stub id followed by its version string, in the order
      // that the BMM__CONNECT case of BmmStub.Receive encodes them.
      ByteStream result = ch.Send(request, true);
      IBmm proxy = BmmMarshaller.Decode(result.Reader, ch, brokers);
      string remoteVersion = StringMarshaller.Decode(result.Reader, ch);
      // The reply is freed only after both values have been read from its reader.
      ch.Free(result);
      // Differing version strings are passed to Dus.Assert with both values in the message. If the
      // assert returns, the proxy is still returned.
      Dus.Assert(remoteVersion == CLIENT_VERSION, "Server version differs from client version (" + remoteVersion + " != " + CLIENT_VERSION + ")" , "DUS",  "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bmmi.ifcodegen\\generated\\cs2\\bmmi\\csharp2\\src\\IBmm.cs",  104, "ConnectUsingBrokers");
      return proxy;
    }

    /// <summary>
    /// For internal use only. Use <code>Bmm.Disconnect()<code> instead.<br/>
    /// </summary>
    public static void Disconnect(IBmm connectorProxy) {
      // The argument must be a BmmProxy from Connect. Any other IBmm makes the as-cast yield null,
      // and the call then throws before anything is disconnected.
      sInstance.DisconnectImpl((connectorProxy as BmmProxy).GetConnectionHandler());
    }

    /// <summary>
    /// Every static method in the class routes through this single object, so registration and
    /// connection state lives here for the whole process.
    /// </summary>
    private static BmmConnector sInstance = new BmmConnector();
  } // BmmConnector

  /// <summary>
  /// Turns IBmm references into one Int32 stub id on the wire and back, with different behaviour on
  /// the server and client sides of a connection.
  /// </summary>
  public static class BmmMarshaller {

    public static int SizeOf(IBmm value) {
      // Always 4, whatever the value, because Encode writes exactly one Int32.
      return 4;
    }

    public static void Encode(BinaryWriter toSend, IBmm bmm,  ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      // On the server, the local object is wrapped in a stub from the broker factory, and the stub
      // id is sent. On the client, the value is expected to be a proxy, and its StubId is sent
      // back so the server can find its own object.
      if (ch.IsServer) {
        IStub bmmStub = ch.GetOrCreateStub(bmm, typeof(IBmm), (key, id, handler) => brokers.Bmmi.MakeBmmStub(key, id, handler, brokers, bmm));
        toSend.Write(bmmStub.Id);
      } else {
        // A client-side value that is not an IProxy makes bmmProxy null, and the next line throws.
        IProxy bmmProxy = bmm as IProxy;
        toSend.Write(bmmProxy.StubId);
      }
    }

    /// <summary>
    /// Reads the Int32 that Encode wrote and maps it back to an object according to which side the
    /// handler is on.
    /// </summary>
    public static IBmm Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      IBmm bmm = null;
      int bmmId = data.ReadInt32();

      if (ch.IsServer) {
        // On the server, the id names a stub it created earlier, and the broker unwraps it so
        // server code receives its real IBmm instance rather than a proxy.
        IStub bmmStub = ch.GetStub(bmmId);
        bmm = brokers.Bmmi.GetBmmInstance(bmmStub);
      } else {
        // On the client, the handler is asked for a proxy for this id and is given a broker
        // factory for when one must be built. The as-cast yields null if the proxy is not an IBmm.
        bmm = ch.GetOrCreateProxy(bmmId, (stubId, handler) => brokers.Bmmi.MakeBmmProxy(stubId, handler, brokers)) as IBmm;
      }
      return bmm; 
    }
  }

  #region ProxyCode
  /// <summary>
  /// Client-side IBmm: each method sends a request to the server stub named by StubId and decodes
  /// the reply, and it never calls a local implementation.
  /// </summary>
  internal class BmmProxy: IBmm, IProxy {

    
    public int StubId {get; }

    /// <summary>
    /// Set by ReleaseReferences so that the finalizer does not release a second time.
    /// </summary>
    private bool mDisposed = false;
    private ConnectionHandler mConnectionHandler;
    private readonly IInterfaceBrokers mBrokers;
    /// <summary>
    /// Resolved once in the constructor from the "bmmi" module name and written into every request
    /// header.
    /// </summary>
    private byte mModuleId = 0;
    /// <summary>
    /// Starts at 1 for the reference that created the proxy. The whole count is sent in the
    /// remove-ref message so the stub can subtract it in one step.
    /// </summary>
    private int mReferenceCount = 1;

    internal BmmProxy(int stubId,
    ConnectionHandler connectionHandler, IInterfaceBrokers brokers) {
        StubId = stubId;
        mConnectionHandler = connectionHandler;
        mBrokers = brokers;
        mModuleId = mConnectionHandler.GetModuleId("bmmi");
    }
    /// <summary>
    /// Exceptions are swallowed because an exception escaping a .NET finalizer ends the process. A
    /// connection lost during the send must not do that.
    /// </summary>
    ~BmmProxy() {
        try {
            if (!mDisposed) {
                ReleaseReferences();
            }
        } catch (Exception) {
            // ignore all exceptions from GC
        }
    }

    /// <summary>
    /// mDisposed is set first so that the finalizer skips this proxy even if the send below throws.
    /// For example, after two IncreaseReferenceCount calls the count is 3, and the stub is told to
    /// drop 3. When disconnected, no message is sent, but the proxy is still removed from the
    /// handler.
    /// </summary>
    public void ReleaseReferences() {
      mDisposed = true;
      if (mConnectionHandler.IsConnected) { 
        ByteStream request = mConnectionHandler.Allocate(13);
        IntMarshaller.Encode(request.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(request.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(request.Writer, (int) FunctionID.BMM__REMOVE_REF, mConnectionHandler);
        IntMarshaller.Encode(request.Writer, mReferenceCount, mConnectionHandler);
        ByteStream reply = mConnectionHandler.Send(request, true);
        mConnectionHandler.Free(reply);
      }
      mConnectionHandler.RemoveProxy(StubId);
    }
    /// <summary>
    /// Guarded by a lock on the proxy so that concurrent increments are not lost.
    /// </summary>
    public void IncreaseReferenceCount()
    {
        lock (this)
        {
            mReferenceCount++;
       }
    }

    public ConnectionHandler GetConnectionHandler() {
      return mConnectionHandler;
    }

    /// <summary>
    /// The size is the 9-byte header plus the encoded int and string. Arguments are written in the
    /// order that the BMM_ATTACH case reads them: id, then ripUnitId.
    /// </summary>
    public IBitmap Attach( Int32 id, string ripUnitId )
    {
      int size = 9;
      size += IntMarshaller.SizeOf(id);
      size += StringMarshaller.SizeOf(ripUnitId);
      ByteStream request = mConnectionHandler.Allocate(size);
      IntMarshaller.Encode(request.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(request.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(request.Writer, (int) FunctionID.BMM_ATTACH, mConnectionHandler);
      IntMarshaller.Encode(request.Writer, id, mConnectionHandler);
      StringMarshaller.Encode(request.Writer, ripUnitId, mConnectionHandler);
      ByteStream reply = mConnectionHandler.Send(request, true);
  
      // A null reply means the connection dropped during Send. Because a bitmap must be decoded,
      // the call asserts instead of reading from a missing stream.
      Dus.Assert( reply != null, "The connection was lost unexpectedly during method call but 'Bmm.Attach' has a return value or out params!", "DUS",  "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bmmi.ifcodegen\\generated\\cs2\\bmmi\\csharp2\\src\\BmmProxy.cs",  102, "Attach" );

      IBitmap result = BitmapMarshaller.Decode(reply.Reader, mConnectionHandler, mBrokers);
      
      mConnectionHandler.Free(reply);
      
      // Keeps the proxy reachable until the call ends. Otherwise the finalizer could run mid-call,
      // send a remove-ref and drop the proxy while its request is in flight.
      GC.KeepAlive(this);
      return result;
    }

    /// <summary>
    /// Only info is sent. The reply carries the bitmap stub id, then bitmapId, then ripUnitId, the
    /// order in which the BMM_CREATE case encodes them.
    /// </summary>
    public IBitmap Create( BitmapInfo info, out Int32 bitmapId, out string ripUnitId )
    {
      int size = 9;
      size += BitmapInfoMarshaller.SizeOf(info);
      ByteStream request = mConnectionHandler.Allocate(size);
      IntMarshaller.Encode(request.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(request.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(request.Writer, (int) FunctionID.BMM_CREATE, mConnectionHandler);
      BitmapInfoMarshaller.Encode(request.Writer, info, mConnectionHandler, mBrokers);
      ByteStream reply = mConnectionHandler.Send(request, true);
  
      Dus.Assert( reply != null, "The connection was lost unexpectedly during method call but 'Bmm.Create' has a return value or out params!", "DUS",  "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bmmi.ifcodegen\\generated\\cs2\\bmmi\\csharp2\\src\\BmmProxy.cs",  123, "Create" );

      IBitmap result = BitmapMarshaller.Decode(reply.Reader, mConnectionHandler, mBrokers);
      bitmapId = IntMarshaller.Decode(reply.Reader, mConnectionHandler);
      ripUnitId = StringMarshaller.Decode(reply.Reader, mConnectionHandler);
      
      mConnectionHandler.Free(reply);
      
      GC.KeepAlive(this);
      return result;
    }

    /// <summary>
    /// The request is header only, because the method takes no arguments.
    /// </summary>
    public string GetRipUnitId()
    {
      int size = 9;
      ByteStream request = mConnectionHandler.Allocate(size);
      IntMarshaller.Encode(request.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(request.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(request.Writer, (int) FunctionID.BMM_GET_RIP_UNIT_ID, mConnectionHandler);

ByteStream reply = mConnectionHandler.Send(request, true);
      Dus.Assert( reply != null, "The connection was lost unexpectedly during method call but 'Bmm.GetRipUnitId' has a return value or out params!", "DUS",  "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bmmi.ifcodegen\\generated\\cs2\\bmmi\\csharp2\\src\\BmmProxy.cs",  144, "GetRipUnitId" );
      string result = StringMarshaller.Decode(reply.Reader, mConnectionHandler); 
      mConnectionHandler.Free(reply);
      GC.KeepAlive(this);
      return result;
    }

  }
  #endregion

  #region StubCode
  /// <summary>
  /// Server-side partner of BmmProxy: it holds the real IBmm, decodes each request by function id,
  /// calls the instance and encodes the reply.
  /// </summary>
  internal class BmmStub: IStub {

    internal BmmStub(object key, int id,
      ConnectionHandler ch, IInterfaceBrokers brokers, IBmm instance) {
      mModuleId = ch.GetModuleId("bmmi");
      Key = key;
      Id = id;
      mConnection = ch;
      mBrokers = brokers;

      Instance = instance;
    }

    /// <summary>
    /// The local object that calls are made on, and the value GetBmmInstance returns when a client
    /// sends this stub's id back.
    /// </summary>
    internal IBmm Instance { get; }
    
    /// <summary>
    /// The id that BmmMarshaller.Encode writes and that proxies send back as StubId.
    /// </summary>
    public int Id { get; }
  
    public object Key { get; }
    
    readonly private byte mModuleId = 0;
    readonly private ConnectionHandler mConnection;
    readonly private IInterfaceBrokers mBrokers;
    /// <summary>
    /// Starts at 1 like the proxy's count. It is lowered by remove-ref messages through the
    /// connection handler.
    /// </summary>
    private int mReferenceCount = 1;
    const string SERVER_VERSION = "1.2.0";

    /// <summary>
    /// Returns true for every method id.
    /// </summary>
    public bool LogCall(int methodId) {
      return true;
    }

    /// <summary>
    /// Reads a module byte, which is discarded, and a function id from the request. Each case then
    /// decodes its arguments in the order the proxy wrote them, frees the request and allocates a
    /// reply sized exactly from the SizeOf values of what it will encode.
    /// </summary>
    public ByteStream Receive(ByteStream data, ConnectionHandler ch) {
      ByteStream result = null;
      ByteMarshaller.Decode(data.Reader, ch);
      int _functionId = IntMarshaller.Decode(data.Reader, ch);
      FunctionID methodId = (FunctionID) _functionId;

      switch( methodId ) {
        // Encoding Instance on the server side makes or finds its stub, so the client receives a
        // real stub id to replace the 0 it used, plus the version string for its comparison.
        case FunctionID.BMM__CONNECT:
        {
          int size = 0;
          size += BmmMarshaller.SizeOf(Instance);
          size += StringMarshaller.SizeOf(SERVER_VERSION);
          result = ch.Allocate(size);
          ch.Free(data);

          BmmMarshaller.Encode(result.Writer, Instance, ch, mBrokers);
          StringMarshaller.Encode(result.Writer, SERVER_VERSION, ch);
          break;
        }

        // The amount is the proxy's whole reference count. An empty, zero-byte reply is still
        // returned, so the proxy's Send gets an answer.
        case FunctionID.BMM__REMOVE_REF:
        {
          var amount = IntMarshaller.Decode(data.Reader, ch);
          DecreaseReferenceCountLocked(amount);
          result = ch.Allocate(0);
          ch.Free(data);
          break;
        }

        case FunctionID.BMM_ATTACH:
        {
          var id = IntMarshaller.Decode(data.Reader, ch);
          var ripUnitId = StringMarshaller.Decode(data.Reader, ch);
          ch.Free(data);
          // The returned bitmap is turned into a stub id by BitmapMarshaller, so the client gets a
          // proxy for it rather than a copy.
          IBitmap _result = Instance.Attach(id, ripUnitId); 
          int _size = 0;
          _size += BitmapMarshaller.SizeOf(_result);
          result = ch.Allocate(_size);
          BitmapMarshaller.Encode(result.Writer, _result, ch, mBrokers);
          break;
        }

        // The out values are appended after the bitmap id, in the order the proxy's Create decodes
        // them.
        case FunctionID.BMM_CREATE:
        {
          var info = BitmapInfoMarshaller.Decode(data.Reader, ch, mBrokers);
          ch.Free(data);
          int bitmapId; 
          string ripUnitId; 
          IBitmap _result = Instance.Create(info, out bitmapId, out ripUnitId); 
          int _size = 0;
          _size += BitmapMarshaller.SizeOf(_result);
          _size += IntMarshaller.SizeOf(bitmapId);
          _size += StringMarshaller.SizeOf(ripUnitId);
          result = ch.Allocate(_size);
          BitmapMarshaller.Encode(result.Writer, _result, ch, mBrokers);
          IntMarshaller.Encode(result.Writer, bitmapId, ch);
          StringMarshaller.Encode(result.Writer, ripUnitId, ch);
          break;
        }

        // There are no arguments, so the request is freed before the instance is called.
        case FunctionID.BMM_GET_RIP_UNIT_ID:
        {
          ch.Free(data);
          string _result = Instance.GetRipUnitId();
          int _size = 0;
          _size += StringMarshaller.SizeOf(_result);
          result = ch.Allocate(_size);
          StringMarshaller.Encode(result.Writer, _result, ch);

          break;
         }

        // An unknown function id goes to Dus.Fatal. If that returns, result stays null and null is
        // returned.
        default:
          Dus.Fatal("Unsupported method: " + _functionId, "DUS", "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bmmi.ifcodegen\\generated\\cs2\\bmmi\\csharp2\\src\\BmmStub.cs", 147, "Receive" );
          break;
      }
      return result;
    }

    public void IncreaseReferenceCount()
    {
      mReferenceCount++;
    }

    /// <summary>
    /// Subtracts the amount and returns what is left. For example, count 3 and amount 3 leave 0,
    /// while count 1 and amount 2 leave -1, which trips the assert.
    /// </summary>
    public int DecreaseReferenceCount(int amount)
    {
      mReferenceCount -= amount;
      Dus.Assert(mReferenceCount >= 0, "Negative reference count", "DUS",  "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bmmi.ifcodegen\\generated\\cs2\\bmmi\\csharp2\\src\\BmmStub.cs",  165, "DecreaseReferenceCount" );
      return mReferenceCount;
    }

    /// <summary>
    /// Receive lowers the count through the connection handler, passing this stub and the IBmm
    /// type, instead of calling DecreaseReferenceCount itself.
    /// </summary>
    private void DecreaseReferenceCountLocked(int amount)
    {
      mConnection.DecreaseStubReferenceCount(this, amount, typeof( IBmm ));
    }

  }
  #endregion

  /// <summary>
  /// Same stub-id scheme as BmmMarshaller, applied to the IBitmap values returned by Attach and
  /// Create.
  /// </summary>
  public static class BitmapMarshaller {

    public static int SizeOf(IBitmap value) {
      return 4;
    }

    public static void Encode(BinaryWriter toSend, IBitmap bitmap,  ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      if (ch.IsServer) {
        IStub bitmapStub = ch.GetOrCreateStub(bitmap, typeof(IBitmap), (key, id, handler) => brokers.Bmmi.MakeBitmapStub(key, id, handler, brokers, bitmap));
        toSend.Write(bitmapStub.Id);
      } else {
        IProxy bitmapProxy = bitmap as IProxy;
        toSend.Write(bitmapProxy.StubId);
      }
    }

    public static IBitmap Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      IBitmap bitmap = null;
      int bitmapId = data.ReadInt32();

      if (ch.IsServer) {
        IStub bitmapStub = ch.GetStub(bitmapId);
        bitmap = brokers.Bmmi.GetBitmapInstance(bitmapStub);
      } else {
        bitmap = ch.GetOrCreateProxy(bitmapId, (stubId, handler) => brokers.Bmmi.MakeBitmapProxy(stubId, handler, brokers)) as IBitmap;
      }
      return bitmap; 
    }
  }

  #region ProxyCode
  /// <summary>
  /// Client-side IBitmap using the same header, reply assert, reference counting and KeepAlive
  /// pattern as BmmProxy, with BITMAP function ids.
  /// </summary>
  internal class BitmapProxy: IBitmap, IProxy {

    
    public int StubId {get; }

    private bool mDisposed = false;
    private ConnectionHandler mConnectionHandler;
    private readonly IInterfaceBrokers mBrokers;
    private byte mModuleId = 0;
    private int mReferenceCount = 1;

    internal BitmapProxy(int stubId,
    ConnectionHandler connectionHandler, IInterfaceBrokers brokers) {
        StubId = stubId;
        mConnectionHandler = connectionHandler;
        mBrokers = brokers;
        mModuleId = mConnectionHandler.GetModuleId("bmmi");
    }
    ~BitmapProxy() {
        try {
            if (!mDisposed) {
                ReleaseReferences();
            }
        } catch (Exception) {
            // ignore all exceptions from GC
        }
    }

    /// <summary>
    /// Same as BmmProxy.ReleaseReferences, except that it sends BITMAP__REMOVE_REF for this
    /// bitmap's stub.
    /// </summary>
    public void ReleaseReferences() {
      mDisposed = true;
      if (mConnectionHandler.IsConnected) { 
        ByteStream request = mConnectionHandler.Allocate(13);
        IntMarshaller.Encode(request.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(request.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(request.Writer, (int) FunctionID.BITMAP__REMOVE_REF, mConnectionHandler);
        IntMarshaller.Encode(request.Writer, mReferenceCount, mConnectionHandler);
        ByteStream reply = mConnectionHandler.Send(request, true);
        mConnectionHandler.Free(reply);
      }
      mConnectionHandler.RemoveProxy(StubId);
    }
    public void IncreaseReferenceCount()
    {
        lock (this)
        {
            mReferenceCount++;
       }
    }

    /// <summary>
    /// The request is header only, and the reply is decoded as a BitmapInfo.
    /// </summary>
    public Ixvera.IFace.Bmmi.BitmapInfo GetInfo()
    {
      int size = 9;
      ByteStream request = mConnectionHandler.Allocate(size);
      IntMarshaller.Encode(request.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(request.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(request.Writer, (int) FunctionID.BITMAP_GET_INFO, mConnectionHandler);

ByteStream reply = mConnectionHandler.Send(request, true);
      Dus.Assert( reply != null, "The connection was lost unexpectedly during method call but 'Bitmap.GetInfo' has a return value or out params!", "DUS",  "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bmmi.ifcodegen\\generated\\cs2\\bmmi\\csharp2\\src\\BitmapProxy.cs",  93, "GetInfo" );
      BitmapInfo result = BitmapInfoMarshaller.Decode(reply.Reader, mConnectionHandler, mBrokers); 
      mConnectionHandler.Free(reply);
      GC.KeepAlive(this);
      return result;
    }

    /// <summary>
    /// Same shape as GetInfo, but with its own function id, so the server decides which info to
    /// return.
    /// </summary>
    public Ixvera.IFace.Bmmi.BitmapInfo GetCompressedInfo()
    {
      int size = 9;
      ByteStream request = mConnectionHandler.Allocate(size);
      IntMarshaller.Encode(request.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(request.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(request.Writer, (int) FunctionID.BITMAP_GET_COMPRESSED_INFO, mConnectionHandler);

ByteStream reply = mConnectionHandler.Send(request, true);
      Dus.Assert( reply != null, "The connection was lost unexpectedly during method call but 'Bitmap.GetCompressedInfo' has a return value or out params!", "DUS",  "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bmmi.ifcodegen\\generated\\cs2\\bmmi\\csharp2\\src\\BitmapProxy.cs",  112, "GetCompressedInfo" );
      BitmapInfo result = BitmapInfoMarshaller.Decode(reply.Reader, mConnectionHandler, mBrokers); 
      mConnectionHandler.Free(reply);
      GC.KeepAlive(this);
      return result;
    }

    /// <summary>
    /// The request is header only, and the reply is one bool.
    /// </summary>
    public bool Available()
    {
      int size = 9;
      ByteStream request = mConnectionHandler.Allocate(size);
      IntMarshaller.Encode(request.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(request.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(request.Writer, (int) FunctionID.BITMAP_AVAILABLE, mConnectionHandler);
      ByteStream reply = mConnectionHandler.Send(request, true);
      Dus.Assert( reply != null, "The connection was lost unexpectedly during method call but 'Bitmap.Available' has a return value or out params!", "DUS",  "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bmmi.ifcodegen\\generated\\cs2\\bmmi\\csharp2\\src\\BitmapProxy.cs",  131, "Available" );
      bool result = BoolMarshaller.Decode(reply.Reader, mConnectionHandler);
      mConnectionHandler.Free(reply);
      GC.KeepAlive(this);
      return result;
    }

    /// <summary>
    /// The mode is appended after the header, and the request size grows by its SizeOf.
    /// </summary>
    public Ixvera.IFace.Bmmi.BitmapData Open(OpenMode mode)
    {
      int size = 9;
      size += OpenModeMarshaller.SizeOf(mode);
      ByteStream request = mConnectionHandler.Allocate(size);
      IntMarshaller.Encode(request.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(request.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(request.Writer, (int) FunctionID.BITMAP_OPEN, mConnectionHandler);
      OpenModeMarshaller.Encode(request.Writer, mode, mConnectionHandler);
      ByteStream reply = mConnectionHandler.Send(request, true);
  
      Dus.Assert( reply != null, "The connection was lost unexpectedly during method call but 'Bitmap.Open' has a return value or out params!", "DUS",  "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bmmi.ifcodegen\\generated\\cs2\\bmmi\\csharp2\\src\\BitmapProxy.cs",  152, "Open" );

      BitmapData result = BitmapDataMarshaller.Decode(reply.Reader, mConnectionHandler, mBrokers); 
      mConnectionHandler.Free(reply);
      GC.KeepAlive(this);
      return result;
    }

    /// <summary>
    /// The same request as Open with a different function id, and a FileInfo is decoded instead of
    /// BitmapData.
    /// </summary>
    public Ixvera.IFace.Bmmi.FileInfo OpenFile(OpenMode mode)
    {
      int size = 9;
      size += OpenModeMarshaller.SizeOf(mode);
      ByteStream request = mConnectionHandler.Allocate(size);
      IntMarshaller.Encode(request.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(request.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(request.Writer, (int) FunctionID.BITMAP_OPEN_FILE, mConnectionHandler);
      OpenModeMarshaller.Encode(request.Writer, mode, mConnectionHandler);
      ByteStream reply = mConnectionHandler.Send(request, true);
  
      Dus.Assert( reply != null, "The connection was lost unexpectedly during method call but 'Bitmap.OpenFile' has a return value or out params!", "DUS",  "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bmmi.ifcodegen\\generated\\cs2\\bmmi\\csharp2\\src\\BitmapProxy.cs",  173, "OpenFile" );

      FileInfo result = FileInfoMarshaller.Decode(reply.Reader, mConnectionHandler, mBrokers); 
      mConnectionHandler.Free(reply);
      GC.KeepAlive(this);
      return result;
    }

    /// <summary>
    /// The request is header only, and the reply is one Int32.
    /// </summary>
    public Int32 CreateThumbnail()
    {
      int size = 9;
      ByteStream request = mConnectionHandler.Allocate(size);
      IntMarshaller.Encode(request.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(request.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(request.Writer, (int) FunctionID.BITMAP_CREATE_THUMBNAIL, mConnectionHandler);

ByteStream reply = mConnectionHandler.Send(request, true);
      Dus.Assert( reply != null, "The connection was lost unexpectedly during method call but 'Bitmap.CreateThumbnail' has a return value or out params!", "DUS",  "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bmmi.ifcodegen\\generated\\cs2\\bmmi\\csharp2\\src\\BitmapProxy.cs",  192, "CreateThumbnail" );
      int result = IntMarshaller.Decode(reply.Reader, mConnectionHandler); 
      mConnectionHandler.Free(reply);
      GC.KeepAlive(this);
      return result;
    }

    /// <summary>
    /// With no return value or out parameters, the reply is freed without a null check, because
    /// nothing is read from it.
    /// </summary>
    public void CloseThumbnail(Ixvera.IFace.Bmmi.ThumbnailInfo info)
    {
      int size = 9;
      size += ThumbnailInfoMarshaller.SizeOf(info);
      ByteStream request = mConnectionHandler.Allocate(size);
      IntMarshaller.Encode(request.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(request.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(request.Writer, (int) FunctionID.BITMAP_CLOSE_THUMBNAIL, mConnectionHandler);
      ThumbnailInfoMarshaller.Encode(request.Writer, info, mConnectionHandler, mBrokers);
      ByteStream reply = mConnectionHandler.Send(request, true);
      mConnectionHandler.Free(reply);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Header-only request with no result to decode. Like CloseThumbnail, it frees the reply
    /// without a null check.
    /// </summary>
    public void Close()
    {
      int size = 9;
      ByteStream request = mConnectionHandler.Allocate(size);
      IntMarshaller.Encode(request.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(request.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(request.Writer, (int) FunctionID.BITMAP_CLOSE, mConnectionHandler);
      ByteStream reply = mConnectionHandler.Send(request, true);
      mConnectionHandler.Free(reply);
      GC.KeepAlive(this);
    }

  }
  #endregion
}
