using System.IO.Compression;
using System.Text;

namespace Tests.MapData;

/// <summary>Little-endian builders for the small files the MapData tests read.</summary>
static class Bin
{
	public static byte[] Bytes(Action<BinaryWriter> a) { var m = new MemoryStream(); using (var w = new BinaryWriter(m)) a(w); return m.ToArray(); }
	public static void S8(this BinaryWriter w, string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((byte)b.Length); w.Write(b); }
	public static void S16(this BinaryWriter w, string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((ushort)b.Length); w.Write(b); }
	public static void U(this BinaryWriter w, params uint[] v) { foreach (var x in v) w.Write(x); }
	public static void H(this BinaryWriter w, params ushort[] v) { foreach (var x in v) w.Write(x); }
	public static string Dir() { var d = Path.Combine(Path.GetTempPath(), "mdt" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
	public static string Put(string path, byte[] data) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, data); return path; }

	public static byte[] Z(byte[] d) { var m = new MemoryStream(); using (var z = new ZLibStream(m, CompressionLevel.Optimal)) z.Write(d); return m.ToArray(); }

	/// <summary>.jmm: signature, major, minor, chunks (tag, flags, raw size, stored size, 4 spare, body; flag 1 = zlib).</summary>
	public static byte[] Jmm(ushort major, params (string tag, byte flags, byte[] body)[] chunks) => Bytes(w =>
	{
		w.S8("JoyTalk MapData 2.0"); w.H(major, 0); w.U((uint)chunks.Length);
		foreach (var (tag, flags, body) in chunks)
		{
			var stored = (flags & 1) != 0 ? Z(body) : body;
			w.Write(Encoding.ASCII.GetBytes(tag)); w.Write(flags); w.U((uint)body.Length, (uint)stored.Length, 0); w.Write(stored);
		}
	});

	public static (string, byte, byte[]) Info(ushort w, ushort h, string title) => ("INFO", 0, Bytes(b => { b.H(w, h); b.Write(new byte[8]); b.U(42); b.S16(title); }));

	/// <summary>.rmm: header, u32 size, CP949 title, revision, one path, 8-byte cells.</summary>
	public static byte[] Rmm(uint width, uint height, params byte[][] cells) => Bytes(b =>
	{
		b.S8("RedMoon MapData 1.0"); b.U(width, height);
		var t = CodePagesEncodingProvider.Instance.GetEncoding(949).GetBytes("공원");
		b.Write((byte)t.Length); b.Write(t); b.U(3, 1); b.H(4); b.U(1, 2, 3, 4);
		foreach (var c in cells) b.Write(c);
	});

	/// <summary>.irs with one frame: rows of RGB565 pixels (op 1 = pixels, op 3 = next row, op 0 = end).</summary>
	public static byte[] Irs(uint scaleId, params ushort[][] rows) => Bytes(b =>
	{
		b.Write(Encoding.ASCII.GetBytes("Resource File\0")); b.U(scaleId, 1, 26);
		var body = Bytes(f =>
		{
			foreach (var r in rows) { f.Write((byte)1); f.U((uint)r.Length); f.H(r); f.Write((byte)3); }
			f.Write((byte)0);
		});
		b.U((uint)(32 + body.Length), 0, 0, (uint)rows[0].Length, (uint)rows.Length); b.Write(new byte[16]); b.Write(body);
	});

	/// <summary>.lst: header, skipped name and u32, entries (name, id, row, and column only when id != row).</summary>
	public static byte[] Lst(params (string n, uint id, uint row, uint col)[] e) => Bytes(b =>
	{
		b.S8("RedMoon Lst File"); b.S8("x"); b.U(0, (uint)e.Length);
		foreach (var (n, id, row, col) in e) { b.S8(n); b.U(id, row); if (id != row) b.U(col); }
	});

	/// <summary>A CSMI pattern: crop box (seq, ox)-(oy, sx), kind and one link.</summary>
	public record struct Pat(uint Seq, uint Ox, uint Oy, uint Sx, uint Kind, uint Link);

	/// <summary>CSMI 2.0: per file header, id, name, description (255 = u16 length), tags, one page of patterns, one id index.</summary>
	public static byte[] Csmi(params (uint id, string name, string desc, string tags, Pat[] pats, ushort[] ids)[] files) => Bytes(b =>
	{
		b.U((uint)files.Length);
		foreach (var f in files)
		{
			b.S8("CSMI File 2.0"); b.U(f.id, 0, 0); b.S8(f.name); b.U(0, 0);
			var d = Encoding.ASCII.GetBytes(f.desc);
			if (d.Length >= 255) { b.Write((byte)255); b.H((ushort)d.Length); } else b.Write((byte)d.Length);
			b.Write(d); b.S8(f.tags); b.U(1, (uint)f.pats.Length);
			foreach (var p in f.pats) { b.U(p.Seq, p.Ox, p.Oy, p.Sx, 0); b.Write(0); b.U(3, 4, p.Kind, 0, 1, p.Link); }
			b.U(1, (uint)f.ids.Length); b.H(f.ids); b.U(0);
		}
	});
}
