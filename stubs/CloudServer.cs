// A plain stand-in for the hosting server's SDK (the objects server that loads and hosts objects).
// It holds only the members that the hosted object and its host call; what would go to subscribed
// clients is written as lines to a TextWriter.
using System;
using System.IO;
using System.Text.Json;

using US.OpenServer;

namespace US.CloudServer
{
    /// <summary>
    /// Marks the methods, variables and events that remote clients may reach.
    /// </summary>
    public class ObjectInterfaceAttribute : Attribute
    {
    }

    /// <summary>
    /// The server that hosts objects. It writes one line for each log entry, variable change and
    /// event, under a lock on the writer, because worker threads write too.
    /// </summary>
    public class ObjectsServer
    {
        private TextWriter output;

        public ObjectsServer(TextWriter output)
        {
            this.output = output;
        }

        public void WriteLine(string format, params object[] args)
        {
            lock (output)
            {
                output.WriteLine(format, args);
            }
        }
    }

    /// <summary>
    /// The base of every hosted object.
    /// </summary>
    public class ObjectImplementationBase
    {
        private ObjectsServer server;

        /// <summary>
        /// Set by Close; the object's worker threads end when they see it.
        /// </summary>
        protected volatile bool signalClose;

        public ObjectImplementationBase(string id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }

        public virtual void Initialize(ObjectsServer server)
        {
            this.server = server;
        }

        public void Close()
        {
            signalClose = true;
        }

        protected void Log(Level level, string message)
        {
            server.WriteLine("[{0}] {1}", level, message);
        }

        protected void FireVariableSubscriptions(string name, object value)
        {
            server.WriteLine("[Variable] {0} = {1}", name, JsonSerializer.Serialize(value));
        }

        protected void FireEventSubscriptions(string name, object[] values)
        {
            server.WriteLine("[Event] {0} {1}", name, JsonSerializer.Serialize(values));
        }
    }
}
