// Stand-in for UNET's message serialization (UnityEngine.Networking; not Unity's code): a byte writer and reader,
// net ids, message base types, message ids, channels, attributes, and a helper that copies a behaviour's state.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    [Serializable]
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        readonly uint m_Value;
        public NetworkInstanceId(uint value) => m_Value = value;
        public uint Value => m_Value;
        public bool IsEmpty() => m_Value == 0;
        public static NetworkInstanceId Invalid = new(uint.MaxValue);
        internal static NetworkInstanceId Zero = new(0);
        public bool Equals(NetworkInstanceId other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)m_Value;
        public static bool operator ==(NetworkInstanceId c1, NetworkInstanceId c2) => c1.m_Value == c2.m_Value;
        public static bool operator !=(NetworkInstanceId c1, NetworkInstanceId c2) => c1.m_Value != c2.m_Value;
        public override string ToString() => m_Value.ToString();
    }

    // Writes little-endian bytes into a growing buffer, as UNET's writer does.
    public class NetworkWriter
    {
        byte[] buffer;
        int position;

        public NetworkWriter() => buffer = new byte[64];
        public NetworkWriter(byte[] buffer) => this.buffer = buffer;

        public short Position => (short)position;
        public byte[] ToArray() { var copy = new byte[position]; Array.Copy(buffer, copy, position); return copy; }
        public void SeekZero() => position = 0;

        void Put(byte value)
        {
            if (position >= buffer.Length) Array.Resize(ref buffer, Math.Max(64, buffer.Length * 2));
            buffer[position++] = value;
        }
        void PutLittle(ulong value, int bytes) { for (int i = 0; i < bytes; i++) Put((byte)(value >> (8 * i))); }

        public void StartMessage(short msgType)
        {
            SeekZero();
            Write((ushort)0);
            Write(msgType);
        }
        public void FinishMessage()
        {
            int size = position - 4;
            buffer[0] = (byte)size;
            buffer[1] = (byte)(size >> 8);
        }

        public void WritePackedUInt32(uint value)
        {
            if (value <= 240) { Put((byte)value); return; }
            if (value <= 2287) { Put((byte)((value - 240) / 256 + 241)); Put((byte)((value - 240) % 256)); return; }
            if (value <= 67823) { Put(249); Put((byte)((value - 2288) / 256)); Put((byte)((value - 2288) % 256)); return; }
            if (value <= 16777215) { Put(250); PutLittle(value, 3); return; }
            Put(251); PutLittle(value, 4);
        }

        public void Write(byte value) => Put(value);
        public void Write(sbyte value) => Put((byte)value);
        public void Write(bool value) => Put(value ? (byte)1 : (byte)0);
        public void Write(char value) => PutLittle(value, 2);
        public void Write(short value) => PutLittle((ushort)value, 2);
        public void Write(ushort value) => PutLittle(value, 2);
        public void Write(int value) => PutLittle((uint)value, 4);
        public void Write(uint value) => PutLittle(value, 4);
        public void Write(long value) => PutLittle((ulong)value, 8);
        public void Write(ulong value) => PutLittle(value, 8);
        public void Write(float value) => PutLittle((uint)BitConverter.SingleToInt32Bits(value), 4);
        public void Write(double value) => PutLittle((ulong)BitConverter.DoubleToInt64Bits(value), 8);
        public void Write(string value)
        {
            if (value == null) { Write((ushort)0); return; }
            var bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length >= 32768) throw new IndexOutOfRangeException("Serialize(string) too long: " + bytes.Length);
            Write((ushort)bytes.Length);
            Write(bytes, bytes.Length);
        }
        public void Write(byte[] buffer, int count) => Write(buffer, 0, count);
        public void Write(byte[] buffer, int offset, int count) { for (int i = 0; i < count; i++) Put(buffer[offset + i]); }
        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            if (buffer == null || count == 0) { Write((ushort)0); return; }
            // A count above 65535 is written here cut to its low 16 bits; UNET logs an error and
            // writes nothing for such a buffer.
            Write((ushort)count);
            Write(buffer, count);
        }

        public void Write(Vector2 value) { Write(value.x); Write(value.y); }
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(Vector4 value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(Color value) { Write(value.r); Write(value.g); Write(value.b); Write(value.a); }
        public void Write(Color32 value) { Put(value.r); Put(value.g); Put(value.b); Put(value.a); }
        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);
        public void Write(NetworkIdentity value) => WritePackedUInt32(value ? value.netId.Value : 0);
        public void Write(GameObject value) => Write(value ? value.GetComponent<NetworkIdentity>() : null);
        public void Write(Transform value) => Write(value ? value.gameObject : null);
        public void Write(MessageBase msg) => msg.Serialize(this);
    }

    // Reads what NetworkWriter wrote; reading past the end throws, as UNET does.
    public class NetworkReader
    {
        readonly byte[] buffer;
        readonly int length;
        int position;

        public NetworkReader() : this(new byte[0]) { }
        public NetworkReader(byte[] buffer) { this.buffer = buffer ?? new byte[0]; length = this.buffer.Length; }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }

        public uint Position => (uint)position;
        public int Length => length;
        public void SeekZero() => position = 0;

        public byte ReadByte()
        {
            if (position >= length) throw new IndexOutOfRangeException("ReadByte out of range:" + ToString());
            return buffer[position++];
        }
        ulong Little(int bytes) { ulong value = 0; for (int i = 0; i < bytes; i++) value |= (ulong)ReadByte() << (8 * i); return value; }

        public uint ReadPackedUInt32()
        {
            byte a0 = ReadByte();
            if (a0 < 241) return a0;
            byte a1 = ReadByte();
            if (a0 <= 248) return (uint)(240 + 256 * (a0 - 241) + a1);
            byte a2 = ReadByte();
            if (a0 == 249) return (uint)(2288 + 256 * a1 + a2);
            byte a3 = ReadByte();
            if (a0 == 250) return a1 | ((uint)a2 << 8) | ((uint)a3 << 16);
            byte a4 = ReadByte();
            if (a0 == 251) return a1 | ((uint)a2 << 8) | ((uint)a3 << 16) | ((uint)a4 << 24);
            throw new IndexOutOfRangeException("ReadPackedUInt32() failure: " + a0);
        }

        public bool ReadBoolean() => ReadByte() != 0;
        public short ReadInt16() => (short)Little(2);
        public ushort ReadUInt16() => (ushort)Little(2);
        public int ReadInt32() => (int)Little(4);
        public uint ReadUInt32() => (uint)Little(4);
        public float ReadSingle() => BitConverter.Int32BitsToSingle((int)Little(4));
        public string ReadString()
        {
            int count = ReadUInt16();
            return count == 0 ? "" : Encoding.UTF8.GetString(ReadBytes(count));
        }
        public byte[] ReadBytes(int count)
        {
            if (count < 0 || position + count > length) throw new IndexOutOfRangeException("ReadBytes out of range: (" + count + ") " + ToString());
            var bytes = new byte[count];
            Array.Copy(buffer, position, bytes, 0, count);
            position += count;
            return bytes;
        }
        public byte[] ReadBytesAndSize()
        {
            int count = ReadUInt16();
            return count == 0 ? new byte[0] : ReadBytes(count);
        }

        public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new(ReadPackedUInt32());
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() { var msg = new TMsg(); msg.Deserialize(this); return msg; }

        public override string ToString() => "NetBuf sz:" + length + " pos:" + position;
    }

    public abstract class MessageBase
    {
        public virtual void Deserialize(NetworkReader reader) { }
        public virtual void Serialize(NetworkWriter writer) { }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public int channelId;
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() { var msg = new TMsg(); msg.Deserialize(reader); return msg; }
        public void ReadMessage<TMsg>(TMsg msg) where TMsg : MessageBase => msg.Deserialize(reader);
    }

    public class MsgType
    {
        public const short InternalHighest = 31;
    }

    public class Channels
    {
        public const int DefaultReliable = 0;
        public const int DefaultUnreliable = 1;
    }

    [AttributeUsage(AttributeTargets.Field)] public class SyncVarAttribute : Attribute { public string hook; }
    [AttributeUsage(AttributeTargets.Method)] public class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ServerCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ClientAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ClientCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class CommandAttribute : Attribute { public int channel = Channels.DefaultReliable; }
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { public int channel = Channels.DefaultReliable; }
    [AttributeUsage(AttributeTargets.Method)] public class TargetRpcAttribute : Attribute { public int channel = Channels.DefaultReliable; }
    [AttributeUsage(AttributeTargets.Class)] public class NetworkSettingsAttribute : Attribute { public int channel = Channels.DefaultReliable; public float sendInterval = 0.1f; }

    // Stand-in helper (not a Unity API): plays the part of UNET's state replication between a host-side
    // behaviour and its client-side copy, through real bytes.
    public static class NetworkSerialization
    {
        // Runs from.OnSerialize into a fresh writer; returns the bytes when it reported data (always for the initial state).
        // A non-initial serialise that wrote data clears the source's dirty bits, as a sent update does.
        public static byte[] Serialize(NetworkBehaviour from, bool initialState)
        {
            var writer = new NetworkWriter();
            bool wrote = from.OnSerialize(writer, initialState);
            if (!wrote && !initialState) return null;
            if (!initialState) from.ClearAllDirtyBits();
            return writer.ToArray();
        }

        public static void Deserialize(NetworkBehaviour to, byte[] data, bool initialState) => to.OnDeserialize(new NetworkReader(data), initialState);

        // Serialises `from` and, when it produced an update, deserialises it into `to`. Returns whether `to` received one.
        public static bool Copy(NetworkBehaviour from, NetworkBehaviour to, bool initialState)
        {
            var data = Serialize(from, initialState);
            if (data == null) return false;
            Deserialize(to, data, initialState);
            return true;
        }

        // Copies every NetworkBehaviour of one object to the same-typed behaviour at the same position on the other.
        public static int Copy(GameObject from, GameObject to, bool initialState)
        {
            var sources = from.GetComponents<NetworkBehaviour>();
            var targets = to.GetComponents<NetworkBehaviour>();
            int copied = 0;
            for (int i = 0; i < sources.Length && i < targets.Length; i++)
                if (sources[i].GetType() == targets[i].GetType() && Copy(sources[i], targets[i], initialState)) copied++;
            return copied;
        }
    }
}
