// Stand-in for the maker's Skyline message bus: in the process, each message a type name and a JSON body.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// A message on the bus: its type name and its JSON body.
    /// </summary>
    public class GenericMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GenericMessage"/> class.
        /// </summary>
        /// <param name="typeName">The name of the message type.</param>
        /// <param name="body">The message as JSON.</param>
        public GenericMessage(string typeName, string body)
        {
            this.TypeName = typeName;
            this.Body = body;
        }

        /// <summary>Gets the name of the message type.</summary>
        public string TypeName { get; }

        /// <summary>Gets the message as JSON.</summary>
        public string Body { get; }

        /// <summary>Reads a message written as <c>TypeName {json}</c>; no body is an empty one.</summary>
        /// <param name="line">The message.</param>
        /// <returns>The message.</returns>
        public static GenericMessage Parse(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            return new GenericMessage(parts[0], parts.Length > 1 ? parts[1] : "{}");
        }

        /// <summary>Reads the body as a message of a type.</summary>
        /// <typeparam name="T">The message type.</typeparam>
        /// <returns>The message.</returns>
        public T To<T>()
        {
            return JsonConvert.DeserializeObject<T>(this.Body);
        }

        /// <summary>Writes the message as <c>TypeName {json}</c>.</summary>
        /// <returns>The message as text.</returns>
        public override string ToString()
        {
            return this.TypeName + " " + this.Body;
        }
    }

    /// <summary>
    /// A message sent to one service: a request, or work that it answers with a generic response.
    /// </summary>
    public class RoutedMessage
    {
        /// <summary>Gets or sets who sent the message.</summary>
        public string Origin { get; set; }
    }

    /// <summary>
    /// The answer to a routed message, addressed to its origin.
    /// </summary>
    public class ResponseMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ResponseMessage"/> class.
        /// </summary>
        /// <param name="request">The message answered.</param>
        protected ResponseMessage(RoutedMessage request)
        {
            this.Destination = request.Origin;
        }

        /// <summary>Gets who the response goes to.</summary>
        public string Destination { get; }
    }

    /// <summary>
    /// Tells the origin of a routed message that it was handled.
    /// </summary>
    public class GenericResponse : ResponseMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GenericResponse"/> class.
        /// </summary>
        /// <param name="request">The message handled.</param>
        public GenericResponse(RoutedMessage request)
            : base(request)
        {
        }
    }

    /// <summary>
    /// Receives the message types registered with it.
    /// </summary>
    public class MessageSubscriber
    {
        private readonly Dictionary<string, Action<GenericMessage>> _callbacks = new Dictionary<string, Action<GenericMessage>>();

        /// <summary>Routes the messages of a type to a callback.</summary>
        /// <param name="typeName">The name of the message type.</param>
        /// <param name="callback">Receives each message of that type.</param>
        public void Register(string typeName, Action<GenericMessage> callback)
        {
            _callbacks[typeName] = callback;
        }

        /// <summary>Hands a message to its callback, if its type is registered.</summary>
        /// <param name="message">The message.</param>
        internal void Receive(GenericMessage message)
        {
            Action<GenericMessage> callback;
            if (_callbacks.TryGetValue(message.TypeName, out callback))
            {
                callback(message);
            }
        }
    }

    /// <summary>
    /// The bus: hands each message to every subscriber, and each message that a service publishes to every listening client, synchronously.
    /// </summary>
    public class MessageService
    {
        private readonly List<MessageSubscriber> _subscribers = new List<MessageSubscriber>();

        /// <summary>Raised for every message that a service publishes, for the clients that listen.</summary>
        public event Action<GenericMessage> MessagePublished;

        /// <summary>Starts handing messages to a subscriber.</summary>
        /// <param name="subscriber">The subscriber.</param>
        public void Subscribe(MessageSubscriber subscriber)
        {
            lock (_subscribers)
            {
                _subscribers.Add(subscriber);
            }
        }

        /// <summary>Stops handing messages to a subscriber.</summary>
        /// <param name="subscriber">The subscriber.</param>
        public void Unsubscribe(MessageSubscriber subscriber)
        {
            lock (_subscribers)
            {
                _subscribers.Remove(subscriber);
            }
        }

        /// <summary>Publishes a service's message object as JSON under the name of its type, to the clients that listen and the subscribers.</summary>
        /// <param name="message">The message.</param>
        public void Publish(object message)
        {
            var generic = new GenericMessage(message.GetType().Name, JsonConvert.SerializeObject(message));
            this.MessagePublished?.Invoke(generic);
            this.Publish(generic);
        }

        /// <summary>Hands a message to the subscribers.</summary>
        /// <param name="message">The message.</param>
        public void Publish(GenericMessage message)
        {
            MessageSubscriber[] subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToArray();
            }

            foreach (MessageSubscriber subscriber in subscribers)
            {
                subscriber.Receive(message);
            }
        }
    }
}
