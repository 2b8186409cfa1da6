/*
 * Defines four UNET messages for the time sync, each with a MsgType taken from TsMsg. Every
 * Deserialize reads the fields in the same order and with the same types that Serialize writes
 * them, and the two must stay matched, because the stream carries no field names.
 */
using UnityEngine.Networking;

namespace UCHTrapSync.Sync
{
    // Eigene Nachrichten fuer den Zeitabgleich.
    internal class MsgTsPing : MessageBase
    {
        public const short MsgType = TsMsg.Ping;
        /// <summary>
        /// Serialized as Seq, then HostTime.
        /// </summary>
        public int Seq;
        public double HostTime;
        public override void Serialize(NetworkWriter writer) { writer.Write(Seq); writer.Write(HostTime); }
        public override void Deserialize(NetworkReader reader) { Seq = reader.ReadInt32(); HostTime = reader.ReadDouble(); }
    }

    internal class MsgTsPong : MessageBase
    {
        public const short MsgType = TsMsg.Pong;
        /// <summary>
        /// Serialized as Seq, HostTime, ClientTime, then Version; a field added to only one of the
        /// two methods shifts every later read.
        /// </summary>
        public int Seq;
        public double HostTime;
        public double ClientTime;
        public string Version;
        public override void Serialize(NetworkWriter writer) { writer.Write(Seq); writer.Write(HostTime); writer.Write(ClientTime); writer.Write(Version); }
        public override void Deserialize(NetworkReader reader) { Seq = reader.ReadInt32(); HostTime = reader.ReadDouble(); ClientTime = reader.ReadDouble(); Version = reader.ReadString(); }
    }

    internal class MsgTsState : MessageBase
    {
        public const short MsgType = TsMsg.State;
        /// <summary>
        /// Serialized as Version, Offset, Rtt, then Samples.
        /// </summary>
        public string Version;
        public double Offset;
        public double Rtt;
        public int Samples;
        public override void Serialize(NetworkWriter writer) { writer.Write(Version); writer.Write(Offset); writer.Write(Rtt); writer.Write(Samples); }
        public override void Deserialize(NetworkReader reader) { Version = reader.ReadString(); Offset = reader.ReadDouble(); Rtt = reader.ReadDouble(); Samples = reader.ReadInt32(); }
    }

    internal class MsgTsPhaseRef : MessageBase
    {
        public const short MsgType = TsMsg.PhaseRef;
        /// <summary>
        /// Serialized as Phase, HostTime, then Seed.
        /// </summary>
        public int Phase;
        public double HostTime;
        public int Seed;
        public override void Serialize(NetworkWriter writer) { writer.Write(Phase); writer.Write(HostTime); writer.Write(Seed); }
        public override void Deserialize(NetworkReader reader) { Phase = reader.ReadInt32(); HostTime = reader.ReadDouble(); Seed = reader.ReadInt32(); }
    }
}
