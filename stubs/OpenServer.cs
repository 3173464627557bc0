// A plain stand-in for the hosting server's SDK: log levels, sessions with their signed-in user,
// and the binary form in which serializable values cross the wire.
using System;
using System.IO;

namespace US.OpenServer
{
    public enum Level
    {
        Info,
        Error
    }

    public interface ISerializable
    {
        void SerializeIn(BinaryReader br);
        void SerializeOut(BinaryWriter bw);
    }

    /// <summary>
    /// The sign-in of a session; a plain stand-in that only holds the user's id.
    /// </summary>
    public class AuthenticationProtocol
    {
        public string UserId { get; set; }
    }

    /// <summary>
    /// A client's session, handed to remote methods as their sender.
    /// </summary>
    public class SessionBase
    {
        public AuthenticationProtocol AuthenticationProtocol { get; } = new AuthenticationProtocol();
    }

    public static class BinaryExtensions
    {
        /// <summary>
        /// Writes what BinaryReader.ReadString reads; a null string goes out empty.
        /// </summary>
        public static void WriteString(this BinaryWriter bw, string value)
        {
            bw.Write(value ?? string.Empty);
        }

        /// <summary>
        /// Writes the ticks and the Kind, so that ReadDateTime brings back the exact value.
        /// </summary>
        public static void Write(this BinaryWriter bw, DateTime value)
        {
            bw.Write(value.Ticks);
            bw.Write((byte)value.Kind);
        }

        public static DateTime ReadDateTime(this BinaryReader br)
        {
            long ticks = br.ReadInt64();
            return new DateTime(ticks, (DateTimeKind)br.ReadByte());
        }
    }
}
