/*
 * Defines the commands and packets of the chat protocol and how one command is framed on a stream.
 * Write serializes the packet to XML using the type its name gives, builds the whole frame in
 * memory and copies it to the stream under a lock. Read takes the frame apart in the same order
 * and rebuilds the packet from the type name.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using Netis.Core.Helpers;

namespace LanTalk.Core
{
    /// <summary>
    /// Commands exchanged by the chat client and server.
    /// </summary>
    public enum ChatCommand
    {
        /// <summary>
        /// Each member is sent as its int value, so the order matters: inserting a member shifts
        /// the numbers both sides read.
        /// </summary>
        Authenticate,
        RequestUsers,
        UserConnected,
        UserDisconnected,
        ServerDisconnect,
        Message,
        PrivateMessage,
        Error,
        ChangePassword
    }

    public enum UserStrings
    {
        [StrEnum("Server")]
        Server,
        [StrEnum("All")]
        All
    }

    public class BasePacket
    {
        public string Response { get; set; }
    }

    public class ResponsePacket : BasePacket
    {
        public string From { get; set; }
        public string To { get; set; }
    }

    /// <summary>
    /// One command on the wire: the command, the packet's assembly-qualified type name and the packet
    /// serialized as XML. The receiver rebuilds the packet from the type name.
    /// </summary>
    public class ChatSocket
    {
        public ChatSocket(ChatCommand command, string metadataType, BasePacket metadata)
        {
            Command = command;
            MetadataType = metadataType;
            Metadata = metadata;
        }

        public ChatCommand Command { get; private set; }
        public string MetadataType { get; private set; }
        public BasePacket Metadata { get; private set; }

        public void Write(Stream stream)
        {
            // Frame layout: a 4-byte little-endian command, then the type name and the XML, each
            // as a length-prefixed UTF-8 string; with no packet, both strings are empty.
            MemoryStream frame = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(frame);
            StringWriter xml = new StringWriter();
            if (Metadata != null)
                new XmlSerializer(Type.GetType(MetadataType, true)).Serialize(xml, Metadata);
            writer.Write((int)Command);
            writer.Write(Metadata == null ? string.Empty : MetadataType);
            writer.Write(xml.ToString());
            writer.Flush();
            // The finished frame goes out in one call under a lock on the stream, so threads
            // sharing it never mix frames.
            lock (stream)
                frame.WriteTo(stream);
        }

        /// <summary>
        /// Reads the next command; null when the stream has ended.
        /// </summary>
        public static ChatSocket Read(Stream stream)
        {
            // The reader is not disposed, because disposing a BinaryReader also closes the stream.
            BinaryReader reader = new BinaryReader(stream);
            ChatCommand command;
            try
            {
                command = (ChatCommand)reader.ReadInt32();
            }
            catch (EndOfStreamException)
            {
                // Only an end before the command counts as a clean end; an end inside the frame
                // propagates as an EndOfStreamException.
                return null;
            }
            string typeName = reader.ReadString();
            string xml = reader.ReadString();
            BasePacket packet = null;
            if (typeName.Length > 0)
            {
                Type type = Type.GetType(typeName, true);
                // Only types deriving from BasePacket are built, whatever name arrives.
                if (!typeof(BasePacket).IsAssignableFrom(type))
                    throw new InvalidDataException("Not a packet type: " + typeName);
                packet = (BasePacket)new XmlSerializer(type).Deserialize(new StringReader(xml));
            }
            return new ChatSocket(command, typeName, packet);
        }
    }
}
