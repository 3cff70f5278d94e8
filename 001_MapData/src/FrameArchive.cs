/*
 * Reads and writes frame archives. An archive is a 4-byte magic, a ushort frame count and one
 * 31-byte index entry per frame, followed by data blobs. Each blob is an AES-CBC encrypted Deflate
 * stream holding a palette and one palette index per pixel. The AES key is a SHA-256 hash built
 * from the archive's parent folder name and base file name, so packing and reading must use paths
 * that agree on those two parts. OpenFrame loads each archive's index once and caches every
 * decoded frame under a lock on the shared dictionary, including null results for missing files
 * and failed decodes.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace MapData;

/// <summary>.jhd 프레임 묶음 — 경로에서 만든 키로 AES 암호화 + Deflate</summary>
public static class FrameArchive
{
    public const string ArchiveExtension = ".jhd";

    /// <summary>
    /// A decoded frame holding RGBA pixels, 4 bytes per pixel. ScaledWidth and ScaledHeight
    /// truncate, so width 100 at scale 3 gives 33. Frames built by DecodeFrame always have a scale
    /// of at least 1, because LoadArchive drops entries below that.
    /// </summary>
    public sealed class Frame(int scale, int width, int height, byte[] pixels)
    {
        private readonly int scale = scale;
        private readonly int width = width;
        private readonly int height = height;
        private readonly byte[] pixels = pixels;

        public int Scale() => scale;
        public int Width() => width;
        public int Height() => height;
        public byte[] Pixels() => pixels;
        public int ScaledWidth() => this.Width() / this.Scale();
        public int ScaledHeight() => this.Height() / this.Scale();
    }

    /// <summary>
    /// Compared byte by byte in LoadArchive and written first by PackArchive.
    /// </summary>
    private static readonly byte[] Magic = { (byte)'J', (byte)'H', (byte)'D', 1 };

    /// <summary>
    /// One index record. DataOffset is measured from the start of the file, DataLength is the
    /// encrypted byte count, and Iv is the 16-byte CBC IV for that blob.
    /// </summary>
    private sealed class FrameEntry
    {
        public int Scale;
        public int Width;
        public int Height;
        public long DataOffset;
        public int DataLength;
        public byte[] Iv = Array.Empty<byte>();
    }

    /// <summary>
    /// Path holds the file actually found on disk, whose case may differ from the requested path.
    /// Key is derived from the requested path instead.
    /// </summary>
    private sealed class ArchiveFile
    {
        public string Path = "";
        public byte[] Key = Array.Empty<byte>();
        public readonly Dictionary<int, FrameEntry> FrameEntries = new();
        public readonly Dictionary<int, Frame> FrameCache = new();
    }

    /// <summary>
    /// Keyed case-insensitively. A null value records that the archive could not be loaded, so
    /// later calls return null without touching the disk again.
    /// </summary>
    private static readonly Dictionary<string, ArchiveFile> archives = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>경로와 프레임 번호로 프레임을 읽는다. 결과(실패 포함)는 캐시한다.</summary>
    public static Frame OpenFrame(string path, int frameId)
    {
        ArchiveFile archive;
        // The lock only guards dictionary access and decoding runs outside it. Two threads asking
        // for the same uncached frame may therefore both decode it, and the later store replaces
        // the earlier one.
        lock (archives)
        {
            if (!archives.TryGetValue(path, out archive))
            {
                archive = LoadArchive(path);
                archives[path] = archive;
            }

            // A null archive means the .jhd file was missing or its header or index could not be
            // read.
            if (archive is null) return null;
            if (archive.FrameCache.TryGetValue(frameId, out var cached)) return cached;
        }

        Frame frame = null;
        // An unknown frame id and any exception thrown while decoding both produce null. That null
        // is then cached like a real frame.
        if (archive.FrameEntries.TryGetValue(frameId, out var entry))
        {
            try { frame = DecodeFrame(archive, entry); } catch { frame = null; }
        }

        lock (archives)
        {
            archive.FrameCache[frameId] = frame;
        }

        return frame;
    }

    private static ArchiveFile LoadArchive(string path)
    {
        try
        {
            // The extension is swapped for .jhd before the case-insensitive lookup, so callers may
            // pass a path with any extension.
            string file = MapPaths.FindFileIgnoreCase(Path.ChangeExtension(path, ArchiveExtension));
            if (file is null) return null;
            using FileStream stream = File.OpenRead(file);
            using BinaryReader reader = new(stream);
            byte[] header = reader.ReadBytes(4);
            if (header.Length != 4 || header[0] != Magic[0] || header[1] != Magic[1] || header[2] != Magic[2] || header[3] != Magic[3]) return null;
            // The key comes from the requested path, not the found file, so KeySource sees the
            // caller's folder and base name.
            var archive = new ArchiveFile { Path = file, Key = DeriveKey(KeySource(path)) };
            // A truncated index throws here, and the catch below then discards the whole archive.
            int count = reader.ReadUInt16();
            for (int index = 0; index < count; index++)
            {
                int frameId = reader.ReadUInt16();
                var entry = new FrameEntry
                {
                    Scale = reader.ReadByte(),
                    Width = reader.ReadUInt16(),
                    Height = reader.ReadUInt16(),
                    DataOffset = reader.ReadUInt32(),
                    DataLength = (int)reader.ReadUInt32(),
                    Iv = reader.ReadBytes(16),
                };
                // Entries with scale 0 or zero width or height are dropped without rejecting the
                // archive. If an id repeats, the later entry replaces the earlier one.
                if (entry.Scale >= 1 && entry.Width > 0 && entry.Height > 0)
                    archive.FrameEntries[frameId] = entry;
            }

            return archive;
        }
        catch
        {
            return null;
        }
    }

    private static Frame DecodeFrame(ArchiveFile archive, FrameEntry entry)
    {
        // Reads exactly DataLength bytes starting at DataOffset, looping because Read may return
        // fewer than requested. A file that ends early throws EndOfStreamException, which
        // OpenFrame turns into null.
        byte[] encrypted = new byte[entry.DataLength];
        using (FileStream stream = File.OpenRead(archive.Path))
        {
            stream.Seek(entry.DataOffset, SeekOrigin.Begin);
            int total = 0;
            while (total < encrypted.Length)
            {
                int read = stream.Read(encrypted, total, encrypted.Length - total);
                if (read <= 0) throw new EndOfStreamException();
                total += read;
            }
        }

        using Aes aes = Aes.Create();
        aes.Key = archive.Key;
        // The decrypted Deflate stream holds a little-endian ushort color count, then 4 bytes per
        // color, then one index byte per pixel.
        byte[] compressed = aes.DecryptCbc(encrypted, entry.Iv, PaddingMode.PKCS7);
        using DeflateStream inflater = new(new MemoryStream(compressed), CompressionMode.Decompress);
        byte[] countBytes = new byte[2];
        ReadFully(countBytes);
        int colorCount = countBytes[0] | (countBytes[1] << 8);
        // One index byte can address at most 256 entries, so counts outside 1..256 are rejected.
        if (colorCount < 1 || colorCount > 256) throw new InvalidDataException();
        byte[] palette = new byte[colorCount * 4];
        ReadFully(palette);
        byte[] indices = new byte[entry.Width * entry.Height];
        ReadFully(indices);
        byte[] pixels = new byte[entry.Width * entry.Height * 4];
        for (int pixel = 0; pixel < indices.Length; pixel++)
        {
            int color = indices[pixel];
            // An index past the palette falls back to color 0. For example, index 10 with an
            // 8-color palette copies color 0's 4 bytes.
            if (color >= colorCount) color = 0;
            // Palette entries are copied verbatim as the pixel's 4 bytes, so channel order is
            // whatever the packer stored.
            Buffer.BlockCopy(palette, color * 4, pixels, pixel * 4, 4);
        }

        return new Frame(entry.Scale, entry.Width, entry.Height, pixels);

        // This local helper reads from inflater and throws when the stream ends early, so a
        // truncated frame never returns half-filled pixels.
        void ReadFully(byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = inflater.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0) throw new InvalidDataException();
                offset += read;
            }
        }
    }

    /// <summary>
    /// 편집기용 저장: 프레임들을 .jhd로 묶는다.
    /// 프레임 튜플은 (id, scale, width, height, palette, indices) 순서.
    /// palette는 색당 4바이트, indices는 픽셀당 팔레트 번호 1바이트.
    /// </summary>
    public static byte[] PackArchive(string path, IEnumerable<(int id, int scale, int width, int height, byte[] palette, byte[] indices)> frames)
    {
        // Uses the same KeySource and DeriveKey as the reader. The path given here must share its
        // parent folder name and base name with the one later passed to OpenFrame; case is ignored
        // because KeySource lowercases.
        byte[] key = DeriveKey(KeySource(path));
        var packed = new List<(int id, int scale, int width, int height, byte[] iv, byte[] enc)>();
        using (Aes aes = Aes.Create())
        {
            aes.Key = key;
            foreach (var frame in frames)
            {
                using MemoryStream buffer = new();
                // leaveOpen is true so buffer stays usable after the deflater is disposed.
                // Disposing the deflater flushes the final block before ToArray reads the buffer.
                using (DeflateStream deflater = new(buffer, CompressionLevel.SmallestSize, true))
                {
                    // The count is written as two little-endian bytes to match DecodeFrame. The
                    // reader accepts only 1..256 colors and needs at least width*height index
                    // bytes, reading exactly that many.
                    int colorCount = frame.palette.Length / 4;
                    deflater.WriteByte((byte)colorCount);
                    deflater.WriteByte((byte)(colorCount >> 8));
                    deflater.Write(frame.palette, 0, frame.palette.Length);
                    deflater.Write(frame.indices, 0, frame.indices.Length);
                }

                // Each frame gets a fresh random IV, which is stored in its index entry.
                byte[] iv = RandomNumberGenerator.GetBytes(16);
                packed.Add((frame.id, frame.scale, frame.width, frame.height, iv, aes.EncryptCbc(buffer.ToArray(), iv, PaddingMode.PKCS7)));
            }
        }

        using MemoryStream output = new();
        BinaryWriter writer = new(output);
        writer.Write(Magic);
        writer.Write((ushort)packed.Count);
        // Data starts after the 6-byte header and 31 bytes per index entry. With 2 frames the
        // first blob sits at 68 and the second at 68 plus the first blob's length.
        long offset = 6 + packed.Count * 31;
        foreach (var item in packed)
        {
            writer.Write((ushort)item.id);
            writer.Write((byte)item.scale);
            writer.Write((ushort)item.width);
            writer.Write((ushort)item.height);
            writer.Write((uint)offset);
            writer.Write((uint)item.enc.Length);
            writer.Write(item.iv);
            offset += item.enc.Length;
        }

        // Blobs are written in the same order as the index entries, so the running offsets above
        // match where they land.
        foreach (var item in packed)
            writer.Write(item.enc);
        writer.Flush();
        return output.ToArray();
    }

    /// <summary>
    /// For example, "Maps/Town/Hall.jhd" gives "town/hall". The extension and any higher folders do
    /// not affect the key.
    /// </summary>
    private static string KeySource(string path) =>
        (Path.GetFileName(Path.GetDirectoryName(path) ?? "") + "/"
        + Path.GetFileNameWithoutExtension(path)).ToLowerInvariant();

    /// <summary>
    /// Builds the same fixed 32-byte seed on every call using xorshift steps, appends the UTF-8
    /// source text, and hashes the result with SHA-256 to get a 32-byte AES-256 key.
    /// </summary>
    private static byte[] DeriveKey(string source)
    {
        byte[] seed = new byte[32];
        uint state = 0x9E3779B9;
        for (int index = 0; index < seed.Length; index++)
        {
            state ^= state << 13; state ^= state >> 17; state ^= state << 5;
            // Addition binds tighter than XOR, so state plus index*73 is computed first and then
            // XORed before truncating to a byte.
            seed[index] = (byte)(unchecked((int)state) + index * 73 ^ 0xA5);
        }

        byte[] text = Encoding.UTF8.GetBytes(source);
        byte[] combined = new byte[seed.Length + text.Length];
        Buffer.BlockCopy(seed, 0, combined, 0, seed.Length);
        Buffer.BlockCopy(text, 0, combined, seed.Length, text.Length);
        return SHA256.HashData(combined);
    }
}
