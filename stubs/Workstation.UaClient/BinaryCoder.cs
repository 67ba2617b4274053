// Replacement for the Workstation.UaClient package (not served): the OPC UA binary encoding (Part 6, 5.2) of the
// built-in types the client's messages carry. Own code.
using System;
using System.IO;
using System.Text;

namespace Workstation.ServiceModel.Ua
{
	internal class BinaryEncoder
	{
		readonly MemoryStream ms = new MemoryStream();
		readonly BinaryWriter w;

		public BinaryEncoder() { w = new BinaryWriter(ms); }

		public byte[] ToArray() { w.Flush(); return ms.ToArray(); }

		public void Byte(byte v) => w.Write(v);
		public void Boolean(bool v) => w.Write((byte)(v ? 1 : 0));
		public void UInt16(ushort v) => w.Write(v);
		public void Int32(int v) => w.Write(v);
		public void UInt32(uint v) => w.Write(v);
		public void Double(double v) => w.Write(v);
		public void Bytes(byte[] v) => w.Write(v);

		public void String(string v) => ByteString(v == null ? null : Encoding.UTF8.GetBytes(v));

		public void ByteString(byte[] v)
		{
			if (v == null) { w.Write(-1); return; }
			w.Write(v.Length);
			w.Write(v);
		}

		public void DateTime(DateTime v)
		{
			w.Write(v <= System.DateTime.MinValue ? 0L : v.ToUniversalTime().ToFileTimeUtc());
		}

		public void NodeId(NodeId v)
		{
			if (v == null) { w.Write((byte)0); w.Write((byte)0); return; }
			ushort ns = v.NamespaceIndex;
			switch (v.Identifier)
			{
				case uint i when ns == 0 && i <= 255: w.Write((byte)0); w.Write((byte)i); break;
				case uint i when ns <= 255 && i <= 65535: w.Write((byte)1); w.Write((byte)ns); w.Write((ushort)i); break;
				case uint i: w.Write((byte)2); w.Write(ns); w.Write(i); break;
				case string s: w.Write((byte)3); w.Write(ns); String(s); break;
				case Guid g: w.Write((byte)4); w.Write(ns); w.Write(g.ToByteArray()); break;
				case byte[] b: w.Write((byte)5); w.Write(ns); ByteString(b); break;
			}
		}

		public void LocalizedText(string text)
		{
			if (text == null) { w.Write((byte)0); return; }
			w.Write((byte)2);
			String(text);
		}

		/// <summary>An extension object whose body is already encoded (typeId 0 and null body: none).</summary>
		public void ExtensionObject(uint typeId, byte[] body)
		{
			NodeId(new NodeId(typeId));
			if (body == null) { w.Write((byte)0); return; }
			w.Write((byte)1);
			ByteString(body);
		}

		public void Array<T>(T[] items, Action<T> each)
		{
			if (items == null) { w.Write(-1); return; }
			w.Write(items.Length);
			foreach (T t in items) each(t);
		}

		public void DataValue(DataValue v)
		{
			// Only the value is written: the StatusCode and time stamps of the DataValue never go
			// out, while the library's encoder writes each field its mask marks.
			w.Write((byte)(v == null ? 0 : 1));
			if (v != null) Variant(v.Value);
		}

		/// <summary>A variant holding a scalar or a one-dimensional array of a built-in type.</summary>
		public void Variant(object v)
		{
			if (v == null) { w.Write((byte)0); return; }
			if (v is Array a && !(v is byte[]))
			{
				Type et = a.GetType().GetElementType();
				w.Write((byte)(TypeId(et) | 0x80));
				w.Write(a.Length);
				foreach (object o in a) Scalar(o, et);
				return;
			}
			w.Write(TypeId(v.GetType()));
			Scalar(v, v.GetType());
		}

		static byte TypeId(Type t)
		{
			if (t == typeof(bool)) return 1;
			if (t == typeof(sbyte)) return 2;
			if (t == typeof(byte)) return 3;
			if (t == typeof(short)) return 4;
			if (t == typeof(ushort)) return 5;
			if (t == typeof(int)) return 6;
			if (t == typeof(uint)) return 7;
			if (t == typeof(long)) return 8;
			if (t == typeof(ulong)) return 9;
			if (t == typeof(float)) return 10;
			if (t == typeof(double)) return 11;
			if (t == typeof(string)) return 12;
			if (t == typeof(DateTime)) return 13;
			if (t == typeof(Guid)) return 14;
			if (t == typeof(byte[])) return 15;
			// Variants of NodeId, QualifiedName, LocalizedText, ExtensionObject and the other
			// structured built-in types throw here, unlike the library, which encodes them.
			throw new NotSupportedException("Variant of type " + t.Name);
		}

		void Scalar(object o, Type t)
		{
			switch (TypeId(t))
			{
				case 1: Boolean((bool)o); break;
				case 2: w.Write((sbyte)o); break;
				case 3: w.Write((byte)o); break;
				case 4: w.Write((short)o); break;
				case 5: w.Write((ushort)o); break;
				case 6: w.Write((int)o); break;
				case 7: w.Write((uint)o); break;
				case 8: w.Write((long)o); break;
				case 9: w.Write((ulong)o); break;
				case 10: w.Write((float)o); break;
				case 11: w.Write((double)o); break;
				case 12: String((string)o); break;
				case 13: DateTime((DateTime)o); break;
				case 14: w.Write(((Guid)o).ToByteArray()); break;
				case 15: ByteString((byte[])o); break;
			}
		}
	}

	internal class BinaryDecoder
	{
		readonly BinaryReader r;

		public BinaryDecoder(byte[] data) { r = new BinaryReader(new MemoryStream(data)); }

		public byte Byte() => r.ReadByte();
		public bool Boolean() => r.ReadByte() != 0;
		public ushort UInt16() => r.ReadUInt16();
		public int Int32() => r.ReadInt32();
		public uint UInt32() => r.ReadUInt32();
		public double Double() => r.ReadDouble();

		public byte[] ByteString()
		{
			int n = r.ReadInt32();
			return n < 0 ? null : r.ReadBytes(n);
		}

		public string String()
		{
			byte[] b = ByteString();
			return b == null ? null : Encoding.UTF8.GetString(b);
		}

		public DateTime DateTime()
		{
			long t = r.ReadInt64();
			return t <= 0 || t >= System.DateTime.MaxValue.ToFileTimeUtc() ? System.DateTime.MinValue : System.DateTime.FromFileTimeUtc(t);
		}

		public NodeId NodeId() => ExpandedNodeId().NodeId;

		public ExpandedNodeId ExpandedNodeId()
		{
			byte enc = r.ReadByte();
			NodeId id;
			switch (enc & 0x3f)
			{
				case 0: id = new NodeId(r.ReadByte()); break;
				case 1: { ushort ns = r.ReadByte(); id = new NodeId(r.ReadUInt16(), ns); break; }
				case 2: { ushort ns = r.ReadUInt16(); id = new NodeId(r.ReadUInt32(), ns); break; }
				case 3: { ushort ns = r.ReadUInt16(); id = new NodeId(String(), ns); break; }
				case 4: { ushort ns = r.ReadUInt16(); id = new NodeId(new Guid(r.ReadBytes(16)), ns); break; }
				case 5: { ushort ns = r.ReadUInt16(); id = new NodeId(ByteString(), ns); break; }
				default: throw new InvalidDataException("Node id encoding " + enc);
			}
			string uri = (enc & 0x80) != 0 ? String() : null;
			uint server = (enc & 0x40) != 0 ? r.ReadUInt32() : 0;
			return new ExpandedNodeId(id, uri, server);
		}

		public QualifiedName QualifiedName()
		{
			ushort ns = r.ReadUInt16();
			return new QualifiedName(String(), ns);
		}

		/// <summary>Reads a localized text and returns its text.</summary>
		public string LocalizedText()
		{
			// The locale is read and dropped, so a plain string comes back, where the library
			// returns a LocalizedText holding both.
			byte mask = r.ReadByte();
			if ((mask & 1) != 0) String();
			return (mask & 2) != 0 ? String() : null;
		}

		/// <summary>Reads an extension object; returns its type id and binary body (null if none).</summary>
		public byte[] ExtensionObject(out NodeId typeId)
		{
			typeId = NodeId();
			byte enc = r.ReadByte();
			return enc == 0 ? null : ByteString();
		}

		public void DiagnosticInfo()
		{
			byte mask = r.ReadByte();
			for (int bit = 0; bit < 4; bit++) if ((mask & (1 << bit)) != 0) r.ReadInt32();
			if ((mask & 0x10) != 0) String();
			if ((mask & 0x20) != 0) r.ReadUInt32();
			if ((mask & 0x40) != 0) DiagnosticInfo();
		}

		public T[] Array<T>(Func<T> each)
		{
			int n = r.ReadInt32();
			if (n < 0) return null;
			var a = new T[n];
			for (int i = 0; i < n; i++) a[i] = each();
			return a;
		}

		public DataValue DataValue()
		{
			byte mask = r.ReadByte();
			object v = (mask & 0x01) != 0 ? Variant() : null;
			uint status = (mask & 0x02) != 0 ? r.ReadUInt32() : 0;
			if ((mask & 0x04) != 0) DateTime(); // timestamps and picoseconds
			if ((mask & 0x10) != 0) r.ReadUInt16();
			if ((mask & 0x08) != 0) DateTime();
			if ((mask & 0x20) != 0) r.ReadUInt16();
			return new DataValue(v, status);
		}

		public object Variant()
		{
			byte mask = r.ReadByte();
			int type = mask & 0x3f;
			if (type == 0) return null;
			if ((mask & 0x80) == 0) return Scalar(type);
			int n = r.ReadInt32();
			Array a = System.Array.CreateInstance(ElementType(type), Math.Max(n, 0));
			for (int i = 0; i < n; i++) a.SetValue(Scalar(type), i);
			if ((mask & 0x40) != 0) Array(() => r.ReadInt32());
			return a;
		}

		static Type ElementType(int type)
		{
			Type[] t = { null, typeof(bool), typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
				typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(string), typeof(DateTime), typeof(Guid),
				typeof(byte[]), typeof(string), typeof(NodeId), typeof(ExpandedNodeId), typeof(uint), typeof(QualifiedName),
				typeof(string), typeof(byte[]), typeof(DataValue), typeof(object), typeof(object) };
			return t[type];
		}

		object Scalar(int type)
		{
			switch (type)
			{
				case 1: return Boolean();
				case 2: return r.ReadSByte();
				case 3: return r.ReadByte();
				case 4: return r.ReadInt16();
				case 5: return r.ReadUInt16();
				case 6: return r.ReadInt32();
				case 7: return r.ReadUInt32();
				case 8: return r.ReadInt64();
				case 9: return r.ReadUInt64();
				case 10: return r.ReadSingle();
				case 11: return r.ReadDouble();
				case 12: return String();
				case 13: return DateTime();
				case 14: return new Guid(r.ReadBytes(16));
				case 15: return ByteString();
				case 16: return String();
				case 17: return NodeId();
				case 18: return ExpandedNodeId();
				case 19: return r.ReadUInt32();
				case 20: return QualifiedName();
				case 21: return LocalizedText();
				// An extension object comes back as its raw encoded body with its type id dropped,
				// where the library returns an ExtensionObject.
				case 22: return ExtensionObject(out _);
				case 23: return DataValue();
				case 24: return Variant();
				case 25: DiagnosticInfo(); return null;
			}
			throw new InvalidDataException("Variant type " + type);
		}
	}
}
