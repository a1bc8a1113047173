/*
 * Stand-in for Photon's wire protocol (the serialization of Photon3Unity3D and the frames its
 * peers exchange): a small tagged binary format for event and RPC payloads, plus
 * length-prefixed frames over a TCP stream. Types survive the trip: null, bool, byte, short,
 * int, long, float, double, string, byte[], int[], string[], object[], Vector3, Quaternion, and
 * PhotonView (sent as its view id, read back as a ViewRef that Dispatch resolves on the main
 * thread).
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Photon.Pun;
using UnityEngine;

namespace Photon.Realtime
{
    /// <summary>A PhotonView that arrived as a view id; resolved to the view in Dispatch.</summary>
    internal sealed class ViewRef
    {
        public readonly int ViewId;
        public ViewRef(int viewId) { ViewId = viewId; }
    }

    internal static class Wire
    {
        /// <summary>
        /// These tag values, together with the little-endian numbers and the UTF-8 strings with a
        /// 7-bit-encoded length that BinaryWriter writes, form this stub's own encoding. Photon's
        /// serialization uses other type codes, so bytes written by one cannot be read by the
        /// other.
        /// </summary>
        const byte TNull = 0, TFalse = 1, TTrue = 2, TByte = 3, TShort = 4, TInt = 5, TLong = 6,
            TFloat = 7, TDouble = 8, TString = 9, TBytes = 10, TInts = 11, TStrings = 12,
            TObjects = 13, TVector3 = 14, TQuaternion = 15, TView = 16;

        /// <summary>Largest frame accepted (a guard against a broken stream).</summary>
        public const int MaxFrame = 64 * 1024 * 1024;

        public static byte[] Serialize(object value)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                Write(w, value);
                w.Flush();
                return ms.ToArray();
            }
        }

        public static object Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var r = new BinaryReader(ms, Encoding.UTF8))
                return Read(r);
        }

        static void Write(BinaryWriter w, object v)
        {
            switch (v)
            {
                case null: w.Write(TNull); return;
                case bool b: w.Write(b ? TTrue : TFalse); return;
                case byte x: w.Write(TByte); w.Write(x); return;
                case short x: w.Write(TShort); w.Write(x); return;
                case int x: w.Write(TInt); w.Write(x); return;
                case long x: w.Write(TLong); w.Write(x); return;
                case float x: w.Write(TFloat); w.Write(x); return;
                case double x: w.Write(TDouble); w.Write(x); return;
                case string s: w.Write(TString); w.Write(s); return;
                case byte[] a: w.Write(TBytes); w.Write(a.Length); w.Write(a); return;
                case int[] a:
                    w.Write(TInts); w.Write(a.Length);
                    foreach (int x in a) w.Write(x);
                    return;
                case string[] a:
                    w.Write(TStrings); w.Write(a.Length);
                    foreach (string s in a) { w.Write(s != null); if (s != null) w.Write(s); }
                    return;
                case object[] a:
                    w.Write(TObjects); w.Write(a.Length);
                    foreach (object o in a) Write(w, o);
                    return;
                case Vector3 p: w.Write(TVector3); w.Write(p.x); w.Write(p.y); w.Write(p.z); return;
                case Quaternion q: w.Write(TQuaternion); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); return;
                case PhotonView pv: w.Write(TView); w.Write(pv.ViewID); return;
                case ViewRef vr: w.Write(TView); w.Write(vr.ViewId); return;
            }
            throw new ArgumentException("Photon cannot serialize type " + v.GetType().FullName);
        }

        static object Read(BinaryReader r)
        {
            byte t = r.ReadByte();
            switch (t)
            {
                case TNull: return null;
                case TFalse: return false;
                case TTrue: return true;
                case TByte: return r.ReadByte();
                case TShort: return r.ReadInt16();
                case TInt: return r.ReadInt32();
                case TLong: return r.ReadInt64();
                case TFloat: return r.ReadSingle();
                case TDouble: return r.ReadDouble();
                case TString: return r.ReadString();
                case TBytes: return r.ReadBytes(Count(r));
                case TInts:
                {
                    var a = new int[Count(r)];
                    for (int i = 0; i < a.Length; i++) a[i] = r.ReadInt32();
                    return a;
                }
                case TStrings:
                {
                    var a = new string[Count(r)];
                    for (int i = 0; i < a.Length; i++) a[i] = r.ReadBoolean() ? r.ReadString() : null;
                    return a;
                }
                case TObjects:
                {
                    var a = new object[Count(r)];
                    for (int i = 0; i < a.Length; i++) a[i] = Read(r);
                    return a;
                }
                case TVector3: return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case TQuaternion: return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case TView: return new ViewRef(r.ReadInt32());
            }
            throw new InvalidDataException("unknown type tag " + t);
        }

        static int Count(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > MaxFrame) throw new InvalidDataException("bad length " + n);
            return n;
        }

        // ---------- frames: int32 little-endian length, then the serialized message ----------

        /// <summary>One whole frame (length prefix and body), ready to write to any number of streams.</summary>
        public static byte[] Frame(object message)
        {
            byte[] body = Serialize(message);
            byte[] frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(frame, 0, 4), body.Length);
            Buffer.BlockCopy(body, 0, frame, 4, body.Length);
            return frame;
        }

        /// <summary>Reads one frame; null when the stream ended cleanly between frames.</summary>
        public static object ReadFrame(Stream s)
        {
            byte[] head = new byte[4];
            if (!ReadExactly(s, head, true)) return null;
            int len = BinaryPrimitives.ReadInt32LittleEndian(head);
            if (len < 0 || len > MaxFrame) throw new InvalidDataException("bad frame length " + len);
            byte[] body = new byte[len];
            ReadExactly(s, body, false);
            return Deserialize(body);
        }

        static bool ReadExactly(Stream s, byte[] buf, bool eofOk)
        {
            int got = 0;
            while (got < buf.Length)
            {
                int n = s.Read(buf, got, buf.Length - got);
                if (n <= 0)
                {
                    if (got == 0 && eofOk) return false;
                    throw new EndOfStreamException();
                }
                got += n;
            }
            return true;
        }
    }
}
