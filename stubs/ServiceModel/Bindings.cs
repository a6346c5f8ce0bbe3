// Stand-in for WCF's (System.ServiceModel.Channels) binding classes, only as the project builds its binding:
// CustomBinding(ReliableSessionBindingElement, NamedPipeTransportBindingElement). The named-pipe element selects
// this assembly's local-socket transport; ReceiveTimeout / InactivityTimeout bound how long a connection may stay
// silent (TimeSpan.MaxValue = never), and Ordered makes one-way messages run one after another in arrival order.
using System;
using System.Linq;

namespace System.ServiceModel.Channels {
    public abstract class BindingElement {
    }

    public sealed class ReliableSessionBindingElement : BindingElement {
        public bool Ordered { get; set; }
        public TimeSpan InactivityTimeout { get; set; } = TimeSpan.FromMinutes(10);
    }

    public sealed class NamedPipeTransportBindingElement : BindingElement {
    }

    public abstract class Binding {
        public TimeSpan ReceiveTimeout { get; set; } = TimeSpan.FromMinutes(10);

        internal abstract BindingElement[] Elements { get; }

        internal T Find<T>() where T : BindingElement {
            return Elements.OfType<T>().FirstOrDefault();
        }

        /// <summary>Idle limit of a connection in ms for Socket.ReceiveTimeout (0 = none).</summary>
        internal int IdleTimeoutMs {
            get {
                var idle = ReceiveTimeout;
                var reliable = Find<ReliableSessionBindingElement>();
                if (reliable != null && reliable.InactivityTimeout < idle)
                    idle = reliable.InactivityTimeout;
                return idle.TotalMilliseconds >= int.MaxValue ? 0 : (int)idle.TotalMilliseconds;
            }
        }

        internal bool Ordered {
            get {
                var reliable = Find<ReliableSessionBindingElement>();
                return reliable != null && reliable.Ordered;
            }
        }
    }

    public class CustomBinding : Binding {
        private readonly BindingElement[] _elements;

        public CustomBinding(params BindingElement[] bindingElements) {
            _elements = bindingElements ?? new BindingElement[0];
        }

        internal override BindingElement[] Elements {
            get { return _elements; }
        }
    }
}
