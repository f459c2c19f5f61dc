// Stand-in for the game's network package: a byte buffer written and read in order.
using System;
using System.IO;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int v) { m_writer.Write(v); }
    public void Write(long v) { m_writer.Write(v); }
    public void Write(float v) { m_writer.Write(v); }
    public void Write(double v) { m_writer.Write(v); }
    public void Write(bool v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v ?? ""); }
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage v) { Write(v.GetArray()); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { return m_reader.ReadBytes(m_reader.ReadInt32()); }
    /// <summary>A package written inside this one, as a new package at position 0.</summary>
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public Vector3 ReadVector3() { return new Vector3(ReadSingle(), ReadSingle(), ReadSingle()); }

    public int GetPos() { return (int)m_stream.Position; }
    public void SetPos(int pos) { m_stream.Position = pos; }
    public int Size() { return (int)m_stream.Length; }
    public byte[] GetArray() { return m_stream.ToArray(); }

    // Routed calls: arguments packed by their own type and read back by the handler's parameter types.
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case byte[] a: Write(a); break;
            case ZPackage p: Write(p); break;
            case Vector3 v: Write(v); break;
            default: throw new ArgumentException("ZPackage can't pack " + (o == null ? "null" : o.GetType().Name));
        }
    }

    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(Vector3)) return ReadVector3();
        throw new ArgumentException("ZPackage can't read " + t.Name);
    }
}
