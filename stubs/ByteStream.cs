// Stand-in for the maker's Ixvera.Proglibs.Ipc2 library (not served by any registry): one
// message, as src/ reads and writes it.
using System.IO;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// One message. The writer covers a buffer of exactly the allocated size, so writing past it
    /// throws; the reader reads the same buffer from its start.
    /// </summary>
    public class ByteStream
    {
        internal ByteStream(byte[] buffer)
        {
            Buffer = buffer;
            Writer = new BinaryWriter(new MemoryStream(buffer, true));
            Reader = new BinaryReader(new MemoryStream(buffer, false));
        }

        public BinaryWriter Writer { get; }
        public BinaryReader Reader { get; }

        internal byte[] Buffer { get; }

        internal void Dispose()
        {
            Writer.Dispose();
            Reader.Dispose();
        }
    }

    /// <summary>
    /// The server side of one interface object: receives the calls that name its id.
    /// </summary>
    public interface IStub
    {
        int Id { get; }
        /// <summary>
        /// Handles one message, read past the stub id, and returns the reply.
        /// </summary>
        ByteStream Receive(ByteStream data, ConnectionHandler ch);
        void IncreaseReferenceCount();
        /// <summary>
        /// Returns the references left.
        /// </summary>
        int DecreaseReferenceCount(int amount);
    }

    /// <summary>
    /// The client side of one interface object, addressing the stub with StubId.
    /// </summary>
    public interface IProxy
    {
        int StubId { get; }
        void IncreaseReferenceCount();
        /// <summary>
        /// Releases every reference this proxy holds on its stub.
        /// </summary>
        void ReleaseReferences();
    }
}
