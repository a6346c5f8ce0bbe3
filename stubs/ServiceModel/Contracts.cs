// Stand-in for WCF's (System.ServiceModel) contract attributes and communication-object surface: only the
// members the project uses. Mono's WCF cannot run the project's reliable duplex named-pipe binding, so the
// service, Core and the tray build against this assembly; the transport itself is in SessionChannel.cs.
using System;

namespace System.ServiceModel {
    /// <summary>Marks a service contract; CallbackContract is the contract the service calls back on the client.</summary>
    [AttributeUsage(AttributeTargets.Interface, Inherited = false)]
    public sealed class ServiceContractAttribute : Attribute {
        public Type CallbackContract { get; set; }
        public SessionMode SessionMode { get; set; }
    }

    /// <summary>Marks an operation of a contract; one-way operations do not wait for the other side.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationContractAttribute : Attribute {
        public bool IsOneWay { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceBehaviorAttribute : Attribute {
        public InstanceContextMode InstanceContextMode { get; set; }
    }

    /// <summary>This transport is always sessionful: one connection is one session.</summary>
    public enum SessionMode {
        Required
    }

    /// <summary>The host creates one service instance per connection (session).</summary>
    public enum InstanceContextMode {
        PerSession
    }

    public enum CommunicationState {
        Created,
        Opening,
        Opened,
        Closing,
        Closed,
        Faulted
    }

    /// <summary>A channel end: the client proxy casts to it, and OperationContext.Channel is one.</summary>
    public interface ICommunicationObject {
        CommunicationState State { get; }
        void Open();
        void Close();
        event EventHandler Closed;
        event EventHandler Faulted;
    }
}
