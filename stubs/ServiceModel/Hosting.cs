// Stand-in for WCF's (System.ServiceModel) hosting and client classes: ServiceHost, DuplexChannelFactory<T>,
// InstanceContext, OperationContext, EndpointAddress -- only the members the project uses. A net.pipe address
// names a Unix domain socket file on this machine (see SessionChannel.SocketPath); ServiceHost listens on it and
// creates one instance of the service type per connection, DuplexChannelFactory connects to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel.Channels;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace System.ServiceModel {
    /// <summary>
    /// Unlike WCF's EndpointAddress, whose Uri is public, this one keeps its Uri internal and
    /// accepts only a string.
    /// </summary>
    public sealed class EndpointAddress {
        public EndpointAddress(string uri) {
            Uri = new Uri(uri);
        }

        internal Uri Uri { get; private set; }
    }

    /// <summary>The object that handles the calls arriving on one session (service instance or client callbacks).</summary>
    public sealed class InstanceContext {
        public InstanceContext(object implementation) {
            Instance = implementation;
        }

        internal object Instance { get; set; }

        public event EventHandler Faulted;

        internal void RaiseFaulted() {
            var handler = Faulted;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }

    /// <summary>The session of the call being dispatched on this thread.</summary>
    public sealed class OperationContext {
        [ThreadStatic]
        private static OperationContext _current;

        private readonly SessionChannel _channel;

        internal OperationContext(SessionChannel channel) {
            _channel = channel;
        }

        /// <summary>
        /// The setter is internal here, while WCF lets any code set OperationContext.Current.
        /// </summary>
        public static OperationContext Current {
            get { return _current; }
            internal set { _current = value; }
        }

        public InstanceContext InstanceContext {
            get { return _channel.InstanceContext; }
        }

        public ICommunicationObject Channel {
            get { return _channel; }
        }

        public T GetCallbackChannel<T>() {
            return (T)_channel.CreateProxy(typeof(T));
        }
    }

    public class DuplexChannelFactory<TChannel> {
        private readonly InstanceContext _callbackInstance;
        private readonly Binding _binding;
        private readonly EndpointAddress _address;

        public DuplexChannelFactory(InstanceContext callbackInstance, Binding binding, EndpointAddress remoteAddress) {
            _callbackInstance = callbackInstance;
            _binding = binding;
            _address = remoteAddress;
        }

        /// <summary>A proxy implementing TChannel and ICommunicationObject; Open() connects it.</summary>
        public TChannel CreateChannel() {
            // Unlike a WCF proxy, which opens itself on its first call, this one must be opened
            // through ICommunicationObject.Open before any operation.
            var callbackContract = SessionChannel.ContractOf(typeof(TChannel)).CallbackContract;
            var channel = new SessionChannel(null, SessionChannel.SocketPath(_address.Uri, _binding), callbackContract, typeof(TChannel), _binding);
            channel.InstanceContext = _callbackInstance;
            return (TChannel)channel.CreateProxy(typeof(TChannel));
        }
    }

    public class ServiceHost {
        private readonly Type _serviceType;
        private readonly Uri _baseAddress;
        private readonly List<Endpoint> _endpoints = new List<Endpoint>();
        private readonly List<SessionChannel> _sessions = new List<SessionChannel>();

        private sealed class Endpoint {
            internal Type Contract;
            internal Binding Binding;
            internal string Path;
            internal Socket Listener;
        }

        public ServiceHost(Type serviceType, params Uri[] baseAddresses) {
            _serviceType = serviceType;
            // Only the first base address is kept, whereas WCF keeps one per scheme and resolves
            // each endpoint against the one matching its binding.
            _baseAddress = baseAddresses.FirstOrDefault();
        }

        public CommunicationState State { get; private set; }

        public void AddServiceEndpoint(Type implementedContract, Binding binding, string address) {
            SessionChannel.ContractOf(implementedContract);
            var uri = new Uri(new Uri(_baseAddress.AbsoluteUri.TrimEnd('/') + "/"), address);
            _endpoints.Add(new Endpoint {Contract = implementedContract, Binding = binding, Path = SessionChannel.SocketPath(uri, binding)});
        }

        public void Open() {
            State = CommunicationState.Opening;
            try {
                foreach (var endpoint in _endpoints) {
                    if (File.Exists(endpoint.Path)) {
                        // WCF reports a taken address with AddressAlreadyInUseException, while
                        // this stub throws InvalidOperationException.
                        if (SomeoneListensOn(endpoint.Path))
                            throw new InvalidOperationException("Another endpoint is already listening on " + endpoint.Path);
                        File.Delete(endpoint.Path);
                    }
                    endpoint.Listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                    endpoint.Listener.Bind(new UnixEndPoint(endpoint.Path));
                    endpoint.Listener.Listen(16);
                    Syscall.chmod(endpoint.Path, FilePermissions.DEFFILEMODE);//any local user may connect, like a named pipe
                    var ep = endpoint;
                    new Thread(() => AcceptLoop(ep)) {IsBackground = true, Name = "ServiceHost " + ep.Path}.Start();
                }
                State = CommunicationState.Opened;
            }
            catch {
                Close();
                State = CommunicationState.Faulted;
                throw;
            }
        }

        public void Close() {
            if (State == CommunicationState.Closed)
                return;
            State = CommunicationState.Closing;
            foreach (var endpoint in _endpoints.Where(e => e.Listener != null)) {
                endpoint.Listener.Close();
                endpoint.Listener = null;
                File.Delete(endpoint.Path);
            }
            SessionChannel[] sessions;
            lock (_sessions) sessions = _sessions.ToArray();
            foreach (var session in sessions)
                session.Close();
            State = CommunicationState.Closed;
        }

        private static bool SomeoneListensOn(string path) {
            using (var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP)) {
                try {
                    probe.Connect(new UnixEndPoint(path));
                    return true;
                }
                catch (SocketException) {
                    return false;
                }
            }
        }

        private void AcceptLoop(Endpoint endpoint) {
            var listener = endpoint.Listener;
            while (true) {
                Socket socket;
                try {
                    socket = listener.Accept();
                }
                catch (Exception) {
                    return;//listener closed
                }
                ThreadPool.QueueUserWorkItem(_ => StartSession(endpoint, socket));
            }
        }

        /// <summary>One connection = one session: a new service instance created inside its OperationContext.</summary>
        private void StartSession(Endpoint endpoint, Socket socket) {
            var callbackContract = SessionChannel.ContractOf(endpoint.Contract).CallbackContract;
            var channel = new SessionChannel(socket, endpoint.Path, endpoint.Contract, callbackContract, endpoint.Binding);
            channel.InstanceContext = new InstanceContext(null);
            OperationContext.Current = new OperationContext(channel);
            try {
                channel.InstanceContext.Instance = Activator.CreateInstance(_serviceType);
            }
            catch (Exception) {
                socket.Close();
                return;
            }
            finally {
                OperationContext.Current = null;
            }

            channel.Faulted += (s, e) => {
                channel.InstanceContext.RaiseFaulted();
                channel.Close();
            };
            channel.Closed += (s, e) => {
                lock (_sessions) _sessions.Remove(channel);
                var disposable = channel.InstanceContext.Instance as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            };
            lock (_sessions) _sessions.Add(channel);
            channel.Open();
            if (State != CommunicationState.Opened)
                channel.Close();//the host closed meanwhile
        }
    }
}
