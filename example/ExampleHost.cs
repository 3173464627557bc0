using System;
using System.IO;
using System.Reflection;
using System.Text.Json;

using US.CloudServer;
using US.OpenServer;

namespace HelloObject.Example
{
    /// <summary>
    /// Does the hosting server's part for the Hello Object: hosts it, passes the remote calls read
    /// from the input to it, and closes it at the end of the input.
    /// </summary>
    public static class ExampleHost
    {
        public static void Main()
        {
            Run(Console.In, Console.Out);
        }

        /// <summary>
        /// Each input line is a member's name, then a JSON array of its arguments, which may be left out.
        /// </summary>
        public static void Run(TextReader input, TextWriter output)
        {
            ObjectsServer server = new ObjectsServer(output);
            HelloObjectImplementation hosted = new HelloObjectImplementation();
            hosted.Initialize(server);
            server.WriteLine("Hosting {0} ({1})", hosted.Name, hosted.Id);

            SessionBase session = new SessionBase();
            session.AuthenticationProtocol.UserId = Environment.UserName;

            string line;
            while ((line = input.ReadLine()) != null)
            {
                try
                {
                    server.WriteLine("{0}", JsonSerializer.Serialize(CrossWire(Call(hosted, session, line))));
                }
                catch (Exception e)
                {
                    Exception cause = e is TargetInvocationException ? e.InnerException : e;
                    server.WriteLine("Error: {0}", cause.Message);
                }
            }

            hosted.Close();
        }

        private static object Call(HelloObjectImplementation hosted, SessionBase session, string line)
        {
            string[] parts = line.Split(' ', 2);
            JsonElement[] args = parts.Length > 1 ? JsonSerializer.Deserialize<JsonElement[]>(parts[1]) : new JsonElement[0];

            MethodInfo method = hosted.GetType().GetMethod(parts[0]);
            PropertyInfo property = hosted.GetType().GetProperty(parts[0]);
            if (method != null && method.IsDefined(typeof(ObjectInterfaceAttribute)))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (args.Length != parameters.Length - 1)
                {
                    throw new ArgumentException(string.Format("{0} takes {1} arguments", parts[0], parameters.Length - 1));
                }

                object[] values = new object[parameters.Length];
                values[0] = session;
                for (int i = 1; i < parameters.Length; i++)
                {
                    values[i] = CrossWire(args[i - 1].Deserialize(parameters[i].ParameterType));
                }
                return method.Invoke(hosted, values);
            }

            if (property != null && property.IsDefined(typeof(ObjectInterfaceAttribute)) && args.Length < 2)
            {
                if (args.Length == 0)
                {
                    return property.GetValue(hosted);
                }
                property.SetValue(hosted, CrossWire(args[0].Deserialize(property.PropertyType)));
                return null;
            }

            throw new MissingMemberException(string.Format("No remote member {0} with {1} arguments", parts[0], args.Length));
        }

        /// <summary>
        /// An array of ISerializable values crosses in its binary form, as on the wire: it is written
        /// with SerializeOut and read back with SerializeIn into new objects. Other values pass as they are.
        /// </summary>
        private static object CrossWire(object value)
        {
            ISerializable[] items = value as ISerializable[];
            if (items == null)
            {
                return value;
            }

            MemoryStream stream = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(stream);
            foreach (ISerializable item in items)
            {
                item.SerializeOut(bw);
            }

            stream.Position = 0;
            BinaryReader br = new BinaryReader(stream);
            Type elementType = value.GetType().GetElementType();
            Array received = Array.CreateInstance(elementType, items.Length);
            for (int i = 0; i < items.Length; i++)
            {
                ISerializable item = (ISerializable)Activator.CreateInstance(elementType);
                item.SerializeIn(br);
                received.SetValue(item, i);
            }
            return received;
        }
    }
}
