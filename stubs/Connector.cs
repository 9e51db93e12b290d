// Stand-in for the maker's Ixvera.Proglibs.Ipc2 library (not served by any registry): registers a
// server on a TCP port and connects clients to it, as src/ calls it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// Base of an interface's connector. The port is the environment variable IPC2_PORT, read at
    /// each register and connect; DefaultPort when it is unset.
    /// </summary>
    public class Connector
    {
        private const int DefaultPort = 47110;

        private readonly List<ConnectionHandler> mServerConnections = new List<ConnectionHandler>();
        private TcpListener mListener;
        private string mProtocolChksum;

        /// <summary>
        /// A server sends this value as each connection opens; a client that holds another one
        /// refuses the connection.
        /// </summary>
        protected void SetProtocolChksum(string value)
        {
            mProtocolChksum = value;
        }

        /// <summary>
        /// Listens before it returns, on the loopback address or, with allowRemote, on every
        /// address. Each connection gets its connect entry point, stub id 0, from stubFactory.
        /// </summary>
        protected void RegisterServerImpl(
            string name, bool allowRemote, Type type, object instance,
            Func<object, int, ConnectionHandler, IStub> stubFactory, List<string> moduleNames)
        {
            TcpListener listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, Port());
            listener.Start();
            lock (mServerConnections) {
                mListener = listener;
            }
            Thread accept = new Thread(() => {
                while (true) {
                    TcpClient client;
                    try {
                        client = listener.AcceptTcpClient();
                    } catch (Exception) {
                        return;
                    }
                    ConnectionHandler ch = new ConnectionHandler(client, true, moduleNames);
                    lock (mServerConnections) {
                        if (mListener != listener) {
                            ch.Close();
                            return;
                        }
                        mServerConnections.Add(ch);
                    }
                    Thread serve = new Thread(() => {
                        ch.Serve(stubFactory(instance, 0, ch), mProtocolChksum ?? "");
                        lock (mServerConnections) {
                            mServerConnections.Remove(ch);
                        }
                    });
                    serve.IsBackground = true;
                    serve.Start();
                }
            });
            accept.IsBackground = true;
            accept.Name = name + " server";
            accept.Start();
        }

        /// <summary>
        /// Stops listening and closes every open connection.
        /// </summary>
        protected void UnregisterServerImpl()
        {
            lock (mServerConnections) {
                mListener?.Stop();
                mListener = null;
                foreach (ConnectionHandler ch in mServerConnections) {
                    ch.Close();
                }
                mServerConnections.Clear();
            }
        }

        /// <summary>
        /// Connects to host, or to this machine's loopback address when host is null. Throws when
        /// nothing listens or the server's protocol checksum differs from this connector's.
        /// </summary>
        protected ConnectionHandler ConnectImpl(string name, string host, List<string> moduleNames)
        {
            TcpClient client = new TcpClient();
            if (host == null) {
                client.Connect(IPAddress.Loopback, Port());
            } else {
                client.Connect(host, Port());
            }
            ConnectionHandler ch = new ConnectionHandler(client, false, moduleNames);
            string chksum = ch.ReceiveChksum();
            if (mProtocolChksum != null && chksum != mProtocolChksum) {
                ch.Close();
                throw new IOException(name + ": the server's protocol checksum " + chksum + " differs from " + mProtocolChksum);
            }
            return ch;
        }

        protected void DisconnectImpl(ConnectionHandler ch)
        {
            ch.Close();
        }

        private static int Port()
        {
            string value = Environment.GetEnvironmentVariable("IPC2_PORT");
            return string.IsNullOrEmpty(value) ? DefaultPort : int.Parse(value);
        }
    }
}
