// Stand-in for WCF's duplex session channel (NetNamedPipe transport + reliable session, System.ServiceModel):
// one connected Unix domain socket carries the calls of both contracts, each way. A message is a Frame written
// with DataContractSerializer (binary XML; the contracts' parameter and return types are its known types),
// preceded by its length. Two-way calls wait for the Reply frame with the same id (WCF's default one-minute send
// timeout); one-way calls don't. Incoming calls are dispatched off the reading thread (ThreadPool): two-way calls
// at once, one-way calls one after another in arrival order when the binding asks for Ordered. So a handler
// that calls the other side again, even while the other side waits on it, cannot deadlock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;
using Mono.Unix;

namespace System.ServiceModel.Channels {
    /// <summary>
    /// Frames are this stub's own format, not WCF's message framing with SOAP envelopes, so these
    /// ends cannot talk to a real WCF endpoint.
    /// </summary>
    [DataContract(Namespace = "urn:prisarix:servicemodel-stub")]
    internal sealed class Frame {
        internal const int Call = 0, OneWay = 1, Reply = 2, Bye = 3;

        [DataMember] public int Kind;
        [DataMember] public long Id;
        [DataMember] public string Operation;
        [DataMember] public object[] Args;
        [DataMember] public object Result;
        [DataMember] public string Error;
    }

    internal sealed class SessionChannel : ICommunicationObject {
        #region member-data

        /// <summary>
        /// The limit is fixed here, while WCF takes it from the binding's SendTimeout, whose
        /// default is also one minute.
        /// </summary>
        private static readonly TimeSpan CallTimeout = TimeSpan.FromMinutes(1);

        private readonly object _stateSync = new object();
        private readonly object _sendSync = new object();
        private readonly string _path;
        private readonly Binding _binding;
        private readonly Dictionary<string, MethodInfo> _operations;
        private readonly DataContractSerializer _serializer;
        private readonly Dictionary<long, PendingCall> _pending = new Dictionary<long, PendingCall>();
        private readonly Queue<Frame> _oneWayQueue = new Queue<Frame>();
        private bool _oneWayRunning;
        private Socket _socket;
        private NetworkStream _stream;
        private long _lastId;

        private sealed class PendingCall {
            internal readonly ManualResetEvent Done = new ManualResetEvent(false);
            internal Frame Reply;
        }

        #endregion

        /// <param name="socket">an accepted connection (service side), or null to connect to path on Open (client side)</param>
        internal SessionChannel(Socket socket, string path, Type localContract, Type remoteContract, Binding binding) {
            _socket = socket;
            _path = path;
            _binding = binding;
            _operations = Operations(localContract).ToDictionary(m => m.Name);
            var knownTypes = Operations(localContract).Concat(Operations(remoteContract))
                .SelectMany(m => m.GetParameters().Select(p => p.ParameterType).Concat(new[] {m.ReturnType}))
                .Where(t => t != typeof(void)).Distinct();
            _serializer = new DataContractSerializer(typeof(Frame), knownTypes);
        }

        #region contracts and addresses

        internal static ServiceContractAttribute ContractOf(Type contract) {
            var attribute = contract.GetCustomAttribute<ServiceContractAttribute>();
            if (attribute == null)
                throw new InvalidOperationException(contract + " is not a service contract.");
            return attribute;
        }

        private static IEnumerable<MethodInfo> Operations(Type contract) {
            if (contract == null)
                return Enumerable.Empty<MethodInfo>();
            return contract.GetMethods().Where(m => m.IsDefined(typeof(OperationContractAttribute), false));
        }

        /// <summary>net.pipe://host/a/b names the socket file [temp dir]/net.pipe-host-a-b (lower case, like pipe names).</summary>
        internal static string SocketPath(Uri address, Binding binding) {
            if (address.Scheme != "net.pipe" || binding.Find<NamedPipeTransportBindingElement>() == null)
                throw new NotSupportedException("Only net.pipe addresses with a NamedPipeTransportBindingElement are supported: " + address);
            var name = (address.Host + address.AbsolutePath.TrimEnd('/')).ToLowerInvariant().Replace('/', '-');
            return Path.Combine(Path.GetTempPath(), "net.pipe-" + name);
        }

        internal object CreateProxy(Type contract) {
            return new ChannelProxy(contract, this).GetTransparentProxy();
        }

        #endregion

        #region ICommunicationObject

        public CommunicationState State { get; private set; }

        internal InstanceContext InstanceContext { get; set; }

        public event EventHandler Closed;
        public event EventHandler Faulted;

        public void Open() {
            lock (_stateSync) {
                if (State != CommunicationState.Created)
                    throw new InvalidOperationException("The channel is " + State + ".");
                State = CommunicationState.Opening;
            }
            try {
                if (_socket == null) {
                    _socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                    _socket.Connect(new UnixEndPoint(_path));
                }
                _socket.ReceiveTimeout = _binding.IdleTimeoutMs;
                _stream = new NetworkStream(_socket);
            }
            catch (Exception) {
                State = CommunicationState.Faulted;
                _socket.Close();
                throw;
            }
            State = CommunicationState.Opened;
            new Thread(ReadLoop) {IsBackground = true, Name = "SessionChannel " + _path}.Start();
        }

        /// <summary>
        /// Closing a faulted channel just marks it Closed and raises Closed, whereas WCF's Close on
        /// a faulted channel aborts it and throws CommunicationObjectFaultedException.
        /// </summary>
        public void Close() {
            CommunicationState previous;
            lock (_stateSync) {
                previous = State;
                if (previous == CommunicationState.Closing || previous == CommunicationState.Closed)
                    return;
                State = CommunicationState.Closing;
            }
            if (previous == CommunicationState.Opened) {
                try { Send(new Frame {Kind = Frame.Bye}); }
                catch (Exception) { }
                Teardown();
            }
            State = CommunicationState.Closed;
            Raise(Closed);
        }

        /// <summary>The connection broke (or the other side vanished) without a Bye.</summary>
        private void Fault() {
            lock (_stateSync) {
                if (State != CommunicationState.Opened)
                    return;
                State = CommunicationState.Faulted;
            }
            Teardown();
            Raise(Faulted);
        }

        private void Teardown() {
            try { _socket.Shutdown(SocketShutdown.Both); }
            catch (Exception) { }
            _socket.Close();
            lock (_pending) {
                foreach (var call in _pending.Values)
                    call.Done.Set();
            }
        }

        private void Raise(EventHandler handler) {
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        #endregion

        #region outgoing

        internal object Call(MethodInfo operation, object[] args) {
            var oneWay = operation.GetCustomAttribute<OperationContractAttribute>().IsOneWay;
            // WCF opens a Created channel on its first call and throws
            // CommunicationObjectFaultedException or ObjectDisposedException in other states,
            // while here every state but Opened gives IOException.
            if (State != CommunicationState.Opened)
                throw new IOException(string.Format("Cannot call {0}: the channel is {1}.", operation.Name, State));
            var frame = new Frame {Kind = oneWay ? Frame.OneWay : Frame.Call, Id = Interlocked.Increment(ref _lastId), Operation = operation.Name, Args = args};
            if (oneWay) {
                Send(frame);
                return null;
            }

            var pending = new PendingCall();
            lock (_pending) _pending.Add(frame.Id, pending);
            try {
                Send(frame);
                if (!pending.Done.WaitOne(CallTimeout))
                    throw new TimeoutException(string.Format("{0} got no reply within {1}.", operation.Name, CallTimeout));
            }
            finally {
                lock (_pending) _pending.Remove(frame.Id);
            }
            // WCF signals a connection lost mid-call with a CommunicationException, while this
            // stub uses IOException.
            if (pending.Reply == null)
                throw new IOException(string.Format("The channel closed before {0} returned.", operation.Name));
            // A remote error comes back as InvalidOperationException carrying the exception's type
            // name and message, where WCF would throw a FaultException and by default hide the
            // details.
            if (pending.Reply.Error != null)
                throw new InvalidOperationException(string.Format("{0} failed on the other side: {1}", operation.Name, pending.Reply.Error));
            return pending.Reply.Result;
        }

        private void Send(Frame frame) {
            byte[] body;
            using (var buffer = new MemoryStream()) {
                using (var writer = XmlDictionaryWriter.CreateBinaryWriter(buffer)) {
                    _serializer.WriteObject(writer, frame);
                }
                body = buffer.ToArray();
            }
            lock (_sendSync) {
                try {
                    _stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
                    _stream.Write(body, 0, body.Length);
                }
                catch (Exception) {
                    Fault();
                    throw;
                }
            }
        }

        #endregion

        #region incoming

        /// <summary>
        /// Two-way calls run here on pool threads at the same time, even within one session, unlike
        /// WCF's default ConcurrencyMode.Single, which admits one call at a time into a session's
        /// instance.
        /// </summary>
        private void ReadLoop() {
            try {
                while (true) {
                    var frame = Receive();
                    if (frame.Kind == Frame.Reply) {
                        PendingCall call;
                        lock (_pending) _pending.TryGetValue(frame.Id, out call);
                        if (call != null) {
                            call.Reply = frame;
                            call.Done.Set();
                        }
                    }
                    else if (frame.Kind == Frame.Bye) {
                        Close();
                        return;
                    }
                    else if (frame.Kind == Frame.OneWay && _binding.Ordered)
                        EnqueueOneWay(frame);
                    else
                        ThreadPool.QueueUserWorkItem(_ => Dispatch(frame));
                }
            }
            catch (Exception) {
                Fault();
            }
        }

        private Frame Receive() {
            // No size limit applies to a frame: the length prefix alone sets the buffer size and
            // the reader quotas are at their maximum, whereas WCF's named-pipe binding caps a
            // received message at 65,536 bytes by default.
            var body = ReadExactly(BitConverter.ToInt32(ReadExactly(4), 0));
            using (var reader = XmlDictionaryReader.CreateBinaryReader(body, XmlDictionaryReaderQuotas.Max)) {
                return (Frame)_serializer.ReadObject(reader);
            }
        }

        private byte[] ReadExactly(int count) {
            var buffer = new byte[count];
            for (var read = 0; read < count;) {
                var n = _stream.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        private void EnqueueOneWay(Frame frame) {
            lock (_oneWayQueue) {
                _oneWayQueue.Enqueue(frame);
                if (_oneWayRunning)
                    return;
                _oneWayRunning = true;
            }
            ThreadPool.QueueUserWorkItem(_ => {
                while (true) {
                    Frame next;
                    lock (_oneWayQueue) {
                        if (_oneWayQueue.Count == 0) {
                            _oneWayRunning = false;
                            return;
                        }
                        next = _oneWayQueue.Dequeue();
                    }
                    Dispatch(next);
                }
            });
        }

        /// <summary>Runs the operation on this session's instance with OperationContext.Current set; replies to two-way calls.</summary>
        private void Dispatch(Frame call) {
            var reply = new Frame {Kind = Frame.Reply, Id = call.Id};
            OperationContext.Current = new OperationContext(this);
            try {
                MethodInfo operation;
                if (!_operations.TryGetValue(call.Operation ?? "", out operation))
                    throw new InvalidOperationException("No operation " + call.Operation);
                reply.Result = operation.Invoke(InstanceContext.Instance, call.Args);
            }
            catch (Exception ex) {
                var error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                reply.Error = error.GetType().Name + ": " + error.Message;
            }
            finally {
                OperationContext.Current = null;
            }
            if (call.Kind != Frame.Call)
                return;
            try { Send(reply); }
            catch (Exception) { }//the channel is gone; the caller learns it from its channel
        }

        #endregion
    }

    /// <summary>A transparent proxy implementing a contract (calls go over the channel) and ICommunicationObject.</summary>
    internal sealed class ChannelProxy : RealProxy, IRemotingTypeInfo {
        private readonly Type _contract;
        private readonly SessionChannel _channel;

        internal ChannelProxy(Type contract, SessionChannel channel) : base(contract) {
            _contract = contract;
            _channel = channel;
        }

        public string TypeName {
            get { return _contract.FullName; }
            set { }
        }

        /// <summary>
        /// Casting the proxy to IClientChannel or IDisposable, as WCF client proxies allow, fails
        /// here.
        /// </summary>
        public bool CanCastTo(Type fromType, object o) {
            return fromType.IsAssignableFrom(_contract) || fromType == typeof(ICommunicationObject);
        }

        public override IMessage Invoke(IMessage msg) {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            try {
                var result = method.IsDefined(typeof(OperationContractAttribute), false)
                    ? _channel.Call(method, call.Args)
                    : method.Invoke(_channel, call.Args);
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException ex) {
                return new ReturnMessage(ex.InnerException, call);
            }
            catch (Exception ex) {
                return new ReturnMessage(ex, call);
            }
        }
    }
}
