// Stand-in of the game's network package: a byte buffer that really round-trips what is written.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    MemoryStream m_stream = new MemoryStream();
    BinaryWriter m_writer;
    BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }
    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(ulong v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(byte v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? string.Empty);
    public void Write(byte[] v)
    {
        m_writer.Write(v.Length);
        m_writer.Write(v);
    }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
    public void Clear()
    {
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }
}
