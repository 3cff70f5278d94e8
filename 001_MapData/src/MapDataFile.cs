/*
 * Reads .jmm map files. A file is a length-prefixed ASCII signature, a version, and a list of
 * tagged chunks, each of which may be ZLib-compressed. Parse first expands every chunk into
 * memory, then reads INFO for the map size and title, then decodes the other chunks into per-cell
 * arrays, object records and region rectangles, and finally builds a Level from them. Unknown
 * optional chunks are noted in messages and skipped. Bad headers, unknown required chunks and
 * truncated data end the read with a null Level. RSRC fills the segments list that ResolveOffset
 * uses to map a global tile or object number to a segment.
 */
using System.IO.Compression;
using System.Text;

namespace MapData;

/// <summary>.jmm 맵 파일: 청크 컨테이너, 청크별 ZLib 압축</summary>
public static class MapDataFile
{
    /// <summary>
    /// Stored with a 1-byte length prefix and compared as ASCII by both IsValidFile and Parse.
    /// </summary>
    public const string Signature = "JoyTalk MapData 2.0";

    /// <summary>
    /// Chunk flag bits as Parse tests them: bit 0 marks a ZLib-compressed body and bit 1 marks a
    /// chunk that must be understood.
    /// </summary>
    private const byte CompressedFlag = 0x01;
    private const byte RequiredFlag = 0x02;

    /// <summary>
    /// Checks only the length-prefixed signature, not the version or the chunks. Any I/O error
    /// counts as invalid.
    /// </summary>
    public static bool IsValidFile(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            int length = stream.ReadByte();
            if (length != Signature.Length) return false;
            byte[] text = new byte[length];
            if (stream.Read(text, 0, length) != length) return false;
            return Encoding.ASCII.GetString(text) == Signature;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>jmm 하나를 파일에서 읽는다.</summary>
    public static Level Read(string path, out List<MapSegment> segments, out List<string> messages)
    {
        // Both lists are always freshly created, even on failure. On failure messages gets the
        // exception text, and segments may hold entries parsed before the error.
        segments = [];
        messages = [];
        try
        {
            return Parse(File.ReadAllBytes(path), segments, messages);
        }
        catch (Exception ex)
        {
            messages.Add(ex.Message);
            return null;
        }
    }

    private static Level Parse(byte[] data, List<MapSegment> segments, List<string> messages)
    {
        int pos = 0;
        // The first byte is the signature length, and it must equal Signature.Length before the
        // text is compared.
        int signatureLength = data[pos++];
        if (signatureLength != Signature.Length || Encoding.ASCII.GetString(data, pos, signatureLength) != Signature)
        {
            throw new InvalidDataException("jmm 헤더가 아닙니다");
        }

        pos += signatureLength;
        // Only the first of two ushorts is checked; the second is skipped. Only major version 2 is
        // accepted.
        ushort major = BitConverter.ToUInt16(data, pos);
        pos += 2;
        pos += 2;
        if (major != 0x2)
        {
            throw new InvalidDataException("지원하지 않는 major 버전: " + major);
        }

        // Each chunk header is a 4-byte ASCII tag, a flags byte, a raw size, a stored size and 4
        // skipped bytes, 17 bytes before the body. All chunks are read before any is decoded.
        uint chunkCount = BitConverter.ToUInt32(data, pos);
        pos += 4;
        List<(string, byte, byte[])> chunks = [];
        for (uint chunk = 0; chunk < chunkCount; chunk++)
        {
            string tag = Encoding.ASCII.GetString(data, pos, 4);
            pos += 4;
            byte flags = data[pos++];
            uint rawSize = BitConverter.ToUInt32(data, pos);
            pos += 4;
            uint storedSize = BitConverter.ToUInt32(data, pos);
            pos += 4;
            pos += 4;
            byte[] stored = new byte[storedSize];
            // If storedSize runs past the end of the data, Array.Copy throws and the read ends.
            Array.Copy(data, pos, stored, 0, storedSize);
            pos += (int)storedSize;
            // rawSize sets the output buffer size. Inflate stops early if the stream ends and
            // leaves the remainder zero-filled.
            byte[] body = (flags & 0x1) != 0 ? Inflate(stored, (int)rawSize) : stored;
            chunks.Add((tag, flags, body));
        }

        int width = 0;
        int height = 0;
        uint revision = 0;
        string title = "";
        // INFO is read in its own pass so width and height are known before other chunks are
        // decoded, whatever their order. If several INFO chunks exist, the last wins. The layout
        // is u16 width, u16 height, 8 skipped bytes, u32 revision and a length-prefixed UTF-8
        // title.
        foreach ((string infoTag, byte infoFlags, byte[] info) in chunks)
        {
            if (infoTag == "INFO")
            {
                int offset = 0;
                width = BitConverter.ToUInt16(info, offset);
                offset += 2;
                height = BitConverter.ToUInt16(info, offset);
                offset += 2;
                offset += 8;
                revision = BitConverter.ToUInt32(info, offset);
                offset += 4;
                title = ReadString(info, ref offset);
            }
        }

        // A missing INFO chunk leaves width at 0 and fails here. An INFO with zero width or height
        // is rejected the same way.
        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException("INFO 청크가 없습니다");
        }

        // The per-cell arrays are row-major, so cell = y*width + x; x 3, y 2 in a 10-wide map is
        // cell 23. Cells no chunk covers stay 0.
        int cellCount = width * height;
        uint[] tileFirst = new uint[cellCount];
        uint[] tileSecond = new uint[cellCount];
        byte[] attributes = new byte[cellCount];
        uint[] tags = new uint[cellCount];
        uint[] objectFirstIds = new uint[cellCount];
        uint[] objectLastIds = new uint[cellCount];
        // Object records are collected here and applied only after the Level exists.
        List<(int, int, SegmentRecord)> objects = [];
        List<uint[]> pathRects = [];
        List<(int, int, int, int)> revealRects = [];
        Level level;
        foreach ((string tag, byte flags, byte[] body) in chunks)
        {
            switch (tag)
            {
                // Each entry is a length-prefixed name, one skipped byte, then tile offset, tile
                // count, object offset and object count as uint32s, 17 bytes after the name.
                case "RSRC":
                    {
                        int offset = 0;
                        ushort count = BitConverter.ToUInt16(body, offset);
                        offset += 2;
                        for (int index = 0; index < count; index++)
                        {
                            MapSegment segment = new()
                            {
                                Name = ReadString(body, ref offset),
                            };
                            offset++;
                            segment.TileOffset = BitConverter.ToUInt32(body, offset);
                            offset += 4;
                            segment.TileCount = BitConverter.ToUInt32(body, offset);
                            offset += 4;
                            segment.ObjectOffset = BitConverter.ToUInt32(body, offset);
                            offset += 4;
                            segment.ObjectCount = BitConverter.ToUInt32(body, offset);
                            offset += 4;
                            segments.Add(segment);
                        }
                        break;
                    }
                case "TILE":
                    {
                        // Tile data starts at byte 3, and each cell takes two little-endian
                        // ushorts. A short body fills only the leading cells.
                        int offset = 3;
                        int cell = 0;
                        while (cell < cellCount)
                        {
                            if (offset + 3 >= body.Length)
                            {
                                break;
                            }

                            tileFirst[cell] = (uint)(body[offset] | (body[offset + 1] << 8));
                            tileSecond[cell] = (uint)(body[offset + 2] | (body[offset + 3] << 8));
                            cell++;
                            offset += 4;
                        }

                        break;
                    }
                // Each record is 2 skipped bytes, then ushort first id, last id, cell x and cell
                // y, then short offset x, offset y and width, a uint32 flags value, and kind and
                // variant bytes: 22 bytes. A uint32 extra follows when kind bit 1 is set.
                case "OBJ ":
                    {
                        int offset = 0;
                        uint count = BitConverter.ToUInt32(body, offset);
                        offset += 4;
                        for (uint index = 0; index < count; index++)
                        {
                            // Requires the 22 fixed bytes to be present before reading the record;
                            // otherwise the remaining records are dropped.
                            if (offset + 21 >= body.Length)
                            {
                                break;
                            }

                            offset += 2;
                            uint firstId = BitConverter.ToUInt16(body, offset);
                            offset += 2;
                            uint lastId = BitConverter.ToUInt16(body, offset);
                            offset += 2;
                            int cellX = BitConverter.ToUInt16(body, offset);
                            offset += 2;
                            int cellY = BitConverter.ToUInt16(body, offset);
                            offset += 2;
                            short offsetX = BitConverter.ToInt16(body, offset);
                            offset += 2;
                            short offsetY = BitConverter.ToInt16(body, offset);
                            offset += 2;
                            short recordWidth = BitConverter.ToInt16(body, offset);
                            offset += 2;
                            uint recordFlags = BitConverter.ToUInt32(body, offset);
                            offset += 4;
                            byte kind = body[offset];
                            offset++;
                            byte variant = body[offset];
                            offset++;
                            uint extra = 0;
                            if ((kind & 0x2) != 0)
                            {
                                extra = BitConverter.ToUInt32(body, offset);
                                offset += 4;
                            }

                            // Records outside the map are skipped. cellX and cellY come from
                            // ushorts, so they cannot be negative.
                            if (cellX < width && cellY < height)
                            {
                                objects.Add((cellX, cellY, new()
                                {
                                    FirstId = firstId,
                                    LastId = lastId,
                                    OffsetX = offsetX,
                                    OffsetY = offsetY,
                                    Width = recordWidth,
                                    Flags = recordFlags,
                                    Kind = kind,
                                    Variant = variant,
                                    Extra = extra,
                                }));
                                int cell = cellY * width + cellX;
                                // A cell's id pair is set only while it is still 0,0, so the first
                                // record with a nonzero id wins. Later records at that cell still
                                // go into the object list.
                                if (objectFirstIds[cell] == 0 && objectLastIds[cell] == 0)
                                {
                                    objectFirstIds[cell] = firstId;
                                    objectLastIds[cell] = lastId;
                                }
                            }
                        }

                        break;
                    }
                case "ATTR":
                    // Skips one leading byte, then copies one attribute byte per cell. A short
                    // body fills only the first cells.
                    Array.Copy(body, 1, attributes, 0, Math.Min(cellCount, body.Length - 1));
                    break;
                case "PTAG":
                    {
                        // Skips one leading byte, then reads one little-endian uint32 tag per cell
                        // until the cells or the body run out.
                        int offset = 1;
                        int cell = 0;
                        while (cell < cellCount)
                        {
                            if (offset + 3 >= body.Length)
                            {
                                break;
                            }

                            tags[cell] = (uint)(body[offset] | (body[offset + 1] << 8) | (body[offset + 2] << 16) | (body[offset + 3] << 24));
                            cell++;
                            offset += 4;
                        }

                        break;
                    }
                // Each region is a uint32 id, a type byte, 3 skipped bytes, a length-prefixed
                // string that is read and discarded, a ushort rect count, and four int32s per
                // rect. Rects of type 0 become path entries and rects of type 4 are revealed on
                // the level; other types are read past.
                case "RGN ":
                    {
                        int offset = 0;
                        uint count = BitConverter.ToUInt32(body, offset);
                        offset += 4;
                        for (uint index = 0; index < count; index++)
                        {
                            uint regionId = BitConverter.ToUInt32(body, offset);
                            offset += 4;
                            byte regionType = body[offset];
                            offset += 1;
                            offset += 1;
                            offset += 2;
                            ReadString(body, ref offset);
                            int rectCount = BitConverter.ToUInt16(body, offset);
                            offset += 2;
                            for (int rect = 0; rect < rectCount; rect++)
                            {
                                int left = BitConverter.ToInt32(body, offset);
                                offset += 4;
                                int top = BitConverter.ToInt32(body, offset);
                                offset += 4;
                                int right = BitConverter.ToInt32(body, offset);
                                offset += 4;
                                int bottom = BitConverter.ToInt32(body, offset);
                                offset += 4;
                                if (regionType == 0)
                                {
                                    // Each path entry is [id, left, top, right, bottom], and
                                    // negative coordinates wrap to large uint values.
                                    pathRects.Add(new uint[] { regionId, (uint)left, (uint)top, (uint)right, (uint)bottom });
                                }
                                else if (regionType == 4)
                                {
                                    revealRects.Add((left, top, right, bottom));
                                }
                            }
                        }

                        break;
                    }
                // These tags are accepted without decoding here; INFO was already read in the
                // earlier pass.
                case "INFO":
                case "LAYR":
                case "VOID":
                case "LGCY":
                    break;
                default:
                    // An unknown chunk with bit 1 set aborts the whole read. Otherwise it is only
                    // noted in messages.
                    if ((flags & 0x2) != 0)
                    {
                        throw new InvalidDataException("모르는 필수 청크 '" + tag + "'");
                    }

                    messages.Add("모르는 청크 '" + tag + "' 건너뜀");
                    break;
            }
        }

        // Reveal rectangles are applied first, then objects, then every cell's FrameRect.
        Level created = new Level(width, height);
        created.Title = title;
        created.Revision = revision;
        created.Paths = pathRects;
        level = created;
        foreach ((int left, int top, int right, int bottom) in revealRects)
        {
            level.Reveal(left, top, right, bottom);
        }

        foreach ((int cellX, int cellY, SegmentRecord record) in objects)
        {
            level.Objects.Set(cellX, cellY, record);
        }

        for (int cell = 0; cell < cellCount; cell++)
        {
            // cell % width and cell / width recover x and y from the row-major index; cell 7 in a
            // 5-wide map is (2, 1).
            level.SetCell(cell % width, cell / width, new FrameRect(objectFirstIds[cell], objectLastIds[cell], tileFirst[cell], tileSecond[cell], attributes[cell], tags[cell]));
        }

        return level;
    }

    /// <summary>전체 번호가 어느 구간의 몇 번째인지 찾는다.</summary>
    public static (string Name, uint Index) ResolveOffset(List<MapSegment> segments, uint index, bool objects)
    {
        // The first segment whose range [start, start+count) holds index wins. With offset 100 and
        // count 50, index 120 gives that segment's name and 20. With no match the result is an
        // empty name and the unchanged index.
        foreach (MapSegment segment in segments)
        {
            uint start = objects ? segment.ObjectOffset : segment.TileOffset;
            uint count = objects ? segment.ObjectCount : segment.TileCount;
            if (index >= start && index < start + count)
            {
                return (segment.Name, (uint)(index - start));
            }
        }

        return ("", index);
    }

    private static string ReadString(byte[] data, ref int offset)
    {
        // Reads a ushort byte length and then that many UTF-8 bytes, moving offset past both.
        int length = BitConverter.ToUInt16(data, offset);
        offset += 2;
        string text = Encoding.UTF8.GetString(data, offset, length);
        offset += length;
        return text;
    }

    /// <summary>
    /// Reads until size bytes are filled or the stream ends. It never returns more than size, and a
    /// short stream leaves trailing zero bytes without an error.
    /// </summary>
    private static byte[] Inflate(byte[] data, int size)
    {
        using MemoryStream input = new(data);
        using ZLibStream inflater = new(input, CompressionMode.Decompress);
        byte[] output = new byte[size];
        int total = 0;
        while (total < size)
        {
            int read = inflater.Read(output, total, size - total);
            if (read <= 0)
            {
                break;
            }

            total += read;
        }

        return output;
    }
}
