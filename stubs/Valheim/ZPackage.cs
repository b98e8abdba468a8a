// Stand-in for Valheim's ZPackage (no engine here): a real binary buffer, values written and read back in order.
using System;
using System.IO;
using System.Text;
using UnityEngine;
public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true); m_reader = new BinaryReader(m_stream, Encoding.UTF8, true); }
    public ZPackage(byte[] data) : this() { Load(data); }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64 ?? "")) { }
    public void Load(byte[] data) { Clear(); if (data != null) m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }
    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }
    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) { m_stream.Position = pos; }
    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(ulong data) { m_writer.Write(data); }
    public void Write(short data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(double data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(byte data) { m_writer.Write(data); }
    public void Write(char data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(byte[] array) { array = array ?? new byte[0]; m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public short ReadShort() => m_reader.ReadInt16();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public char ReadChar() => m_reader.ReadChar();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() { long u = m_reader.ReadInt64(); return new ZDOID(u, m_reader.ReadUInt32()); }
    public Vector3 ReadVector3() { float x = ReadSingle(), y = ReadSingle(); return new Vector3(x, y, ReadSingle()); }
    public Quaternion ReadQuaternion() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(); return new Quaternion(x, y, z, ReadSingle()); }

    // Stand-in only: RPC arguments go through a package by their runtime type and come back by the handler's types.
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int v: Write(v); break; case uint v: Write(v); break; case long v: Write(v); break; case ulong v: Write(v); break;
            case short v: Write(v); break; case float v: Write(v); break; case double v: Write(v); break; case bool v: Write(v); break;
            case byte v: Write(v); break; case char v: Write(v); break; case string v: Write(v); break; case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break; case ZDOID v: Write(v); break; case Vector3 v: Write(v); break; case Quaternion v: Write(v); break;
            case Enum v: Write(Convert.ToInt32(v)); break;
            case null: Write(""); break;
            default: throw new ArgumentException("ZPackage: cannot write " + o.GetType());
        }
    }
    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt(); if (t == typeof(uint)) return ReadUInt(); if (t == typeof(long)) return ReadLong();
        if (t == typeof(ulong)) return ReadULong(); if (t == typeof(short)) return ReadShort(); if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble(); if (t == typeof(bool)) return ReadBool(); if (t == typeof(byte)) return ReadByte();
        if (t == typeof(char)) return ReadChar(); if (t == typeof(string)) return ReadString(); if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage(); if (t == typeof(ZDOID)) return ReadZDOID(); if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion(); if (t.IsEnum) return Enum.ToObject(t, ReadInt());
        throw new ArgumentException("ZPackage: cannot read " + t);
    }
}
