// Stand-in for Unity's UNET networking (UnityEngine.Networking): messages with real
// serialisation, each sent as one UDP datagram (its id, then its fields) on this machine's
// loopback, and handled on the main thread during the frame. Both ends send a heartbeat every half
// second; a connection that stays silent for two seconds is gone.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace UnityEngine.Networking
{
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;

        public NetworkWriter() { writer = new BinaryWriter(stream); }

        public void Write(short value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(double value) => writer.Write(value);
        public void Write(string value) => writer.Write(value ?? "");
        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;

        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }

        public short ReadInt16() => reader.ReadInt16();
        public int ReadInt32() => reader.ReadInt32();
        public double ReadDouble() => reader.ReadDouble();
        public string ReadString() => reader.ReadString();
    }

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var msg = new TMsg();
            msg.Deserialize(reader);
            return msg;
        }
    }

    /// <summary>A link to one peer; the host's own connection has no address and sends
    /// nothing.</summary>
    public class NetworkConnection
    {
        /// <summary>Asks for a connection, and keeps it alive once it stands.</summary>
        internal const short Heartbeat = 32;

        public int hostId;
        public int connectionId;
        internal UdpClient socket;
        internal IPEndPoint address;
        internal double lastHeard = Time.realtimeSinceStartupAsDouble;
        internal double lastSent;

        public bool Send(short msgType, MessageBase msg)
        {
            if (address == null) return false;
            var writer = new NetworkWriter();
            writer.Write(msgType);
            msg.Serialize(writer);
            var data = writer.ToArray();
            socket.Send(data, data.Length, address);
            lastSent = Time.realtimeSinceStartupAsDouble;
            return true;
        }

        internal void Receive(byte[] data, Dictionary<short, NetworkMessageDelegate> handlers)
        {
            lastHeard = Time.realtimeSinceStartupAsDouble;
            var msg = new NetworkMessage { conn = this, reader = new NetworkReader(data) };
            msg.msgType = msg.reader.ReadInt16();
            try { if (handlers.TryGetValue(msg.msgType, out var handler)) handler(msg); }
            catch (Exception e) { Console.Error.WriteLine(e); }
        }

        /// <summary>Sends the heartbeat when due; false once the peer has been silent too
        /// long.</summary>
        internal bool KeepAlive()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (now - lastSent >= 0.5) Send(Heartbeat, new MessageBase());
            return now - lastHeard <= 2.0;
        }

        internal static IEnumerable<(IPEndPoint, byte[])> Arrived(UdpClient socket)
        {
            while (socket.Available > 0)
            {
                IPEndPoint from = null;
                var data = socket.Receive(ref from);
                yield return (from, data);
            }
        }
    }

    public static class NetworkServer
    {
        static UdpClient socket;
        static readonly List<NetworkConnection> list = new List<NetworkConnection>();
        static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        public static bool active => socket != null;

        /// <summary>Slot 0 is the host's own connection; a client that leaves leaves a null
        /// slot, so every connectionId stays its index.</summary>
        public static ReadOnlyCollection<NetworkConnection> connections => list.AsReadOnly();

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        /// <summary>Listens on the port of this machine's loopback.</summary>
        public static bool Listen(int port)
        {
            socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            list.Add(new NetworkConnection { hostId = -1 });
            return true;
        }

        internal static void Poll()
        {
            if (socket == null) return;
            foreach (var (from, data) in NetworkConnection.Arrived(socket))
            {
                var conn = list.FirstOrDefault(c => c != null && from.Equals(c.address));
                if (conn == null)
                {
                    conn = new NetworkConnection { connectionId = list.Count, socket = socket, address = from };
                    list.Add(conn);
                }
                conn.Receive(data, handlers);
            }
            for (int i = 1; i < list.Count; i++)
                if (list[i] != null && !list[i].KeepAlive()) list[i] = null;
        }
    }

    public class NetworkClient
    {
        internal static readonly List<NetworkClient> all = new List<NetworkClient>();
        readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        NetworkConnection connection;

        public bool isConnected { get; private set; }

        /// <summary>Round trip of the first answer from the server, in seconds.</summary>
        internal double rtt;

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        /// <summary>Asks the server every half second until it answers.</summary>
        public void Connect(string serverIp, int serverPort)
        {
            var server = Dns.GetHostAddresses(serverIp).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            connection = new NetworkConnection { socket = new UdpClient(), address = new IPEndPoint(server, serverPort) };
            all.Add(this);
        }

        internal void Poll()
        {
            foreach (var (from, data) in NetworkConnection.Arrived(connection.socket))
            {
                if (!isConnected) rtt = Time.realtimeSinceStartupAsDouble - connection.lastSent;
                isConnected = true;
                connection.Receive(data, handlers);
            }
            if (!connection.KeepAlive() && isConnected)
            {
                isConnected = false;
                all.Remove(this);
                connection.socket.Close();
            }
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool hasAuthority { get; set; }
    }

    public enum TransformSyncMode { SyncTransform }

    /// <summary>Only its settings: the stand-in moves nothing.</summary>
    public class NetworkTransform : NetworkBehaviour
    {
        public float sendInterval = 0.1f;
        public float interpolateMovement = 1f;
        public TransformSyncMode transformSyncMode = TransformSyncMode.SyncTransform;
        public float movementTheshold = 0.001f;
        public float snapThreshold = 5f;
        public float velocityThreshold = 0.0001f;
    }
}
