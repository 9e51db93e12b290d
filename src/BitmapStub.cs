using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

#pragma warning disable 164  // This label has not been referenced
#pragma warning disable 219  // The variable is assigned but its value is never used

namespace Ixvera.IFace.Bmmi
{
    /// <summary>
    /// Dispatches remote calls for one IBitmap instance. Each call arrives as a message, is
    /// decoded, is forwarded to Instance, and the result is encoded into a reply message.
    /// </summary>
    internal class BitmapStub : IStub
    {
        private readonly byte mModuleId;
        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;
        /// <summary>
        /// The stub starts with one reference, the one held by whoever created it. Later references
        /// are added through IncreaseReferenceCount and released in batches through
        /// BITMAP__REMOVE_REF.
        /// </summary>
        private int mReferenceCount = 1;

        internal BitmapStub(
            object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers,
            IBitmap instance)
        {
            // The module id is looked up by the fixed interface name "bmmi" once, when the stub is
            // built.
            mModuleId = ch.GetModuleId("bmmi");
            Key = key;
            Id = id;
            mConnection = ch;
            mBrokers = brokers;
            Instance = instance;
        }

        internal IBitmap Instance { get; }
        public int Id { get; }
        public object Key { get; }

        /// <summary>
        /// Every method of this interface is logged. The methodId argument is not consulted.
        /// </summary>
        public bool LogCall(int methodId)
        {
            return true;
        }

        ///
        // Receive a function invocation and an interface ID, deserialize
        // the arguments, call the implementation object, and serialize
        // the return value back to a message.

        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            // Stays null only when the function id is unknown. In that case Dus.Fatal is reached
            // instead of a reply being built.
            ByteStream messageToSend = null;
            // Read local address
            ByteMarshaller.Decode(data.Reader, ch);

            // Read the function ID.
            int functionCode = IntMarshaller.Decode(data.Reader, ch);
            // The cast does not check the value. An integer that matches no FunctionID member ends
            // up in the default branch.
            FunctionID functionID = (FunctionID)functionCode;

            // Call the invoked function
            switch (functionID) {
                // Releases `amount` references that the caller held on this stub. The count is
                // read before the incoming buffer is freed, because it must still be readable.
                case FunctionID.BITMAP__REMOVE_REF:
                {
                    // Decode the method's arguments.
                    int amount = IntMarshaller.Decode(data.Reader, ch);

                    // Release the references held by the caller
                    DecreaseReferenceCountLocked(amount);

                    // Create a reply with a size large enough for the
                    // return value plus all output arguments.
                    int messageSize = 0;
                    // A zero-size reply still goes back, so the caller can tell that the release
                    // has been handled.
                    messageToSend = ch.Allocate(messageSize);

                    // Release the incoming buffer back to the heap
                    ch.Free(data);
                    break;
                }
                // There are no arguments, so the incoming buffer is freed at once. It is freed
                // before the implementation runs, so it is not held during the call.
                case FunctionID.BITMAP_GET_INFO:
                {
                    // Release the incoming buffer back to the heap
                    ch.Free(data);

                    // Call the object's method.
                    BitmapInfo returnValue = Instance.GetInfo();


                    // Create a reply with a size large enough for the
                    // return value plus all output arguments.
                    int messageSize = 0;
                    // Size of returnValue
                    messageSize += BitmapInfoMarshaller.SizeOf(returnValue);
                    // The reply is allocated at exactly the size SizeOf reports. SizeOf and Encode
                    // must therefore write the same fields, or the encoded data will not fit the
                    // buffer.
                    messageToSend = ch.Allocate(messageSize);


                    // Encode the return value and output arguments.
                    BitmapInfoMarshaller.Encode(
                        messageToSend.Writer, returnValue, ch, mBrokers);
                    break;
                }
                // Same layout as BITMAP_GET_INFO. Only the implementation method differs, so both
                // replies decode with BitmapInfoMarshaller.
                case FunctionID.BITMAP_GET_COMPRESSED_INFO:
                {
                    // Release the incoming buffer back to the heap
                    ch.Free(data);

                    // Call the object's method.
                    BitmapInfo returnValue = Instance.GetCompressedInfo();


                    // Create a reply with a size large enough for the
                    // return value plus all output arguments.
                    int messageSize = 0;
                    // Size of returnValue
                    messageSize += BitmapInfoMarshaller.SizeOf(returnValue);
                    messageToSend = ch.Allocate(messageSize);


                    // Encode the return value and output arguments.
                    BitmapInfoMarshaller.Encode(
                        messageToSend.Writer, returnValue, ch, mBrokers);
                    break;
                }
                // The reply carries only the bool, sized by BoolMarshaller.
                case FunctionID.BITMAP_AVAILABLE:
                {
                    // Release the incoming buffer back to the heap
                    ch.Free(data);

                    // Call the object's method.
                    bool returnValue = Instance.Available();


                    // Create a reply with a size large enough for the
                    // return value plus all output arguments.
                    int messageSize = 0;
                    // Size of returnValue
                    messageSize += BoolMarshaller.SizeOf(returnValue);
                    messageToSend = ch.Allocate(messageSize);


                    // Encode the return value and output arguments.
                    BoolMarshaller.Encode(
                        messageToSend.Writer, returnValue, ch);
                    break;
                }
                // The open mode must be decoded before the buffer is freed, because the reader
                // points into that buffer.
                case FunctionID.BITMAP_OPEN:
                {
                    // Decode the method's arguments.
                    OpenMode mode = OpenModeMarshaller.Decode(
                        data.Reader, ch);

                    // Release the incoming buffer back to the heap
                    ch.Free(data);

                    // Call the object's method.
                    BitmapData returnValue = Instance.Open(mode);


                    // Create a reply with a size large enough for the
                    // return value plus all output arguments.
                    int messageSize = 0;
                    // Size of returnValue
                    messageSize += BitmapDataMarshaller.SizeOf(returnValue);
                    // The reply holds only Size and Offset. The bitmap data itself is not part of
                    // this message.
                    messageToSend = ch.Allocate(messageSize);


                    // Encode the return value and output arguments.
                    BitmapDataMarshaller.Encode(
                        messageToSend.Writer, returnValue, ch, mBrokers);
                    break;
                }
                // Same argument handling as BITMAP_OPEN. The reply is a FileInfo, with file name,
                // bitmap location and thumbnail locations.
                case FunctionID.BITMAP_OPEN_FILE:
                {
                    // Decode the method's arguments.
                    OpenMode mode = OpenModeMarshaller.Decode(
                        data.Reader, ch);

                    // Release the incoming buffer back to the heap
                    ch.Free(data);

                    // Call the object's method.
                    FileInfo returnValue = Instance.OpenFile(mode);


                    // Create a reply with a size large enough for the
                    // return value plus all output arguments.
                    int messageSize = 0;
                    // Size of returnValue
                    messageSize += FileInfoMarshaller.SizeOf(returnValue);
                    messageToSend = ch.Allocate(messageSize);


                    // Encode the return value and output arguments.
                    FileInfoMarshaller.Encode(
                        messageToSend.Writer, returnValue, ch, mBrokers);
                    break;
                }
                // The int result of the implementation is returned unchanged, as a single encoded
                // int.
                case FunctionID.BITMAP_CREATE_THUMBNAIL:
                {
                    // Release the incoming buffer back to the heap
                    ch.Free(data);

                    // Call the object's method.
                    int returnValue = Instance.CreateThumbnail();


                    // Create a reply with a size large enough for the
                    // return value plus all output arguments.
                    int messageSize = 0;
                    // Size of returnValue
                    messageSize += IntMarshaller.SizeOf(returnValue);
                    messageToSend = ch.Allocate(messageSize);


                    // Encode the return value and output arguments.
                    IntMarshaller.Encode(
                        messageToSend.Writer, returnValue, ch);
                    break;
                }
                // The thumbnail record is decoded in full before the buffer is freed, for the same
                // reason as the open mode above.
                case FunctionID.BITMAP_CLOSE_THUMBNAIL:
                {
                    // Decode the method's arguments.
                    ThumbnailInfo thumbnailMetaData = ThumbnailInfoMarshaller.Decode(
                        data.Reader, ch, mBrokers);

                    // Release the incoming buffer back to the heap
                    ch.Free(data);

                    // Call the object's method.
                    Instance.CloseThumbnail(thumbnailMetaData);


                    // Create a reply with a size large enough for the
                    // return value plus all output arguments.
                    int messageSize = 0;
                    // There is no return value, so an empty reply only confirms that the call
                    // completed.
                    messageToSend = ch.Allocate(messageSize);
                    break;
                }
                // There are no arguments and no return value. The empty reply is sent after Close
                // returns.
                case FunctionID.BITMAP_CLOSE:
                {
                    // Release the incoming buffer back to the heap
                    ch.Free(data);

                    // Call the object's method.
                    Instance.Close();


                    // Create a reply with a size large enough for the
                    // return value plus all output arguments.
                    int messageSize = 0;
                    messageToSend = ch.Allocate(messageSize);
                    break;
                }
                default:
                    // An unknown function id is treated as fatal and is not answered with an error
                    // reply.
                    Dus.Fatal("Unsupported method: " + functionCode);
                    break;
            }
            return messageToSend;
        }

        /// <summary>
        /// There is no locking here. Callers are responsible for any synchronisation.
        /// </summary>
        public void IncreaseReferenceCount()
        {
            ++mReferenceCount;
        }

        /// <summary>
        /// Returns the count left after the release. The assert catches releases of more references
        /// than were added.
        /// </summary>
        public int DecreaseReferenceCount(int amount)
        {
            mReferenceCount -= amount;
            // A result below zero means more references were released than were ever held.
            Dus.Assert(mReferenceCount >= 0, "Negative reference count");
            return mReferenceCount;
        }

        /// <summary>
        /// Goes through the connection rather than calling DecreaseReferenceCount directly. The
        /// connection performs the decrement under its own control, and also owns what happens when
        /// the count reaches zero.
        /// </summary>
        private void DecreaseReferenceCountLocked(int amount)
        {
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IBitmap));
        }

    }
}

#pragma warning restore 219
#pragma warning restore 164
