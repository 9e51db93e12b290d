using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Bmmi
{
  /* 
   * InterfaceBroker wraps the code responsible for selecting the implementation to return. By 
   * overriding this class and using BmmConnector::RegisterServerUsingBrokers() or 
   * BmmConnector::ConnectUsingBrokers() one can return a specialization of the returned implementation. 
   */
  
  public class InterfaceBroker {
    #region Bmm

    /// <summary>
    /// Each factory method here is virtual so a subclass passed through the brokers can return a
    /// specialized proxy, stub or instance.
    /// </summary>
    public virtual IProxy MakeBmmProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      return new BmmProxy(id, ch, brokers);
    }

    public virtual IStub MakeBmmStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBmm instance)
    {
      return new BmmStub(key, id, ch, brokers, instance);
    }

    public virtual IBmm GetBmmInstance(IStub stub)
    {
      // Assumes the stub was made by MakeBmmStub; any other stub type gives null here and the
      // property access throws.
      return (stub as BmmStub).Instance;
    }

    #endregion

    #region Bitmap

    public virtual IProxy MakeBitmapProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      return new BitmapProxy(id, ch, brokers);
    }

    public virtual IStub MakeBitmapStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBitmap instance)
    {
      return new BitmapStub(key, id, ch, brokers, instance);
    }

    public virtual IBitmap GetBitmapInstance(IStub stub)
    {
      // Assumes the stub was made by MakeBitmapStub; any other stub type gives null here and the
      // property access throws.
      return (stub as BitmapStub).Instance;
    }

    #endregion

  }


  /*
   * Default implementation of IInterfaceBrokers. Creates the default interface brokers. 
   */

  public class InterfaceBrokers : IInterfaceBrokers {
    public InterfaceBrokers() {
      // The single broker for the bmmi module; proxies, stubs and marshallers all reach it through
      // this property.
      Bmmi = new InterfaceBroker();
     }

    public InterfaceBroker Bmmi { get; }
  }
}
