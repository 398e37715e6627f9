// Stand-in for the maker's Skyline message bus service base: a service on the in-process bus of MessageService.cs.
using System;
using System.Threading;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The states of a managed service.
    /// </summary>
    public enum ServiceState
    {
        Starting,
        Running,
        ShuttingDown
    }

    /// <summary>
    /// Describes a managed service to its base.
    /// </summary>
    public class ManagedServiceBuilder
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ManagedServiceBuilder"/> class.
        /// </summary>
        /// <param name="name">The name of the service.</param>
        public ManagedServiceBuilder(string name)
        {
            this.Name = name;
        }

        /// <summary>Gets the name of the service.</summary>
        public string Name { get; }

        /// <summary>Gets or sets a value indicating whether the service starts without asking for its configuration.</summary>
        public bool NoConfigurationRequest { get; set; }
    }

    /// <summary>
    /// The base of a service on the message bus: routes the message types it registers to their callbacks,
    /// publishes what it sends and shuts down when the host sets the shutdown event.
    /// </summary>
    public abstract class ManagedServiceBase : IDisposable
    {
        private readonly string _name;
        private readonly ManualResetEvent _shutdownEvent;
        private Thread _shutdownThread;

        /// <summary>
        /// Initializes a new instance of the <see cref="ManagedServiceBase"/> class.
        /// </summary>
        /// <param name="builder">Describes the service.</param>
        /// <param name="shutdownEvent">Set by the host to shut the service down.</param>
        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
        {
            _name = builder.Name;
            _shutdownEvent = shutdownEvent;
            this.MessageService = new MessageService();
            this.WorkSubscriber = new MessageSubscriber();
            this.InstanceSubscriber = new MessageSubscriber();
        }

        /// <summary>Gets the bus that the service is on.</summary>
        public MessageService MessageService { get; }

        /// <summary>Gets the subscriber for the work that any instance of the service may take.</summary>
        public MessageSubscriber WorkSubscriber { get; }

        /// <summary>Gets the subscriber for the messages addressed to this instance.</summary>
        public MessageSubscriber InstanceSubscriber { get; }

        /// <summary>Gets or sets the state of the service.</summary>
        public ServiceState CurrentState { get; protected set; }

        /// <summary>
        /// Routes the messages of a type to a callback; an exception in it is reported on standard error.
        /// </summary>
        /// <param name="messageType">The message type.</param>
        /// <param name="callback">Receives each message of that type.</param>
        protected void RegisterWorkSubscriberCallback(Type messageType, Action<GenericMessage> callback)
        {
            this.WorkSubscriber.Register(messageType.Name, message =>
            {
                try
                {
                    callback(message);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"{_name}: {message.TypeName} failed: {e}");
                }
            });
        }

        /// <summary>
        /// Starts receiving messages, and waits for the shutdown event on a thread of its own.
        /// </summary>
        protected void Initialize()
        {
            this.MessageService.Subscribe(this.WorkSubscriber);
            this.CurrentState = ServiceState.Running;
            _shutdownThread = new Thread(() =>
            {
                _shutdownEvent.WaitOne();
                this.Shutdown();
            });
            _shutdownThread.IsBackground = true;
            _shutdownThread.Start();
        }

        /// <summary>Publishes the response to a request.</summary>
        /// <param name="response">The response.</param>
        protected void PublishResponse(object response)
        {
            this.MessageService.Publish(response);
        }

        /// <summary>Publishes a message to every client that listens.</summary>
        /// <param name="broadcast">The broadcast.</param>
        protected void PublishBroadcast(object broadcast)
        {
            this.MessageService.Publish(broadcast);
        }

        /// <summary>Tells the origin of a routed message that it was handled.</summary>
        /// <param name="message">The routed message.</param>
        protected void PublishGenericResponse(RoutedMessage message)
        {
            this.MessageService.Publish(new GenericResponse(message));
        }

        /// <summary>Stops receiving messages.</summary>
        protected virtual void Shutdown()
        {
            this.MessageService.Unsubscribe(this.WorkSubscriber);
        }

        /// <summary>Waits until the service has shut down, then releases it.</summary>
        public void Dispose()
        {
            _shutdownThread?.Join();
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Releases the resources of the service.</summary>
        /// <param name="disposing">Whether Dispose was called.</param>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
