/*
 * Builds outgoing frame text as a JSON object with t written before d, where d is an object whose
 * contents come from the optional callback and stays empty without one.
 */
using System.Text;
using System.Text.Json;

namespace MapData
{
    /// <summary>送信フレーム <c>{ t, d }</c> の組み立て。キー順は <c>t</c> が先。</summary>
    public static class EnvelopeWriter
    {
        public static string Serialize(string kind, Action<Utf8JsonWriter>? payload = null)
        {
            using var buffer = new MemoryStream(128);
            // Disposing the writer at the end of this block flushes it, so the buffer holds the
            // finished JSON before it is decoded.
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                writer.WriteString("t", kind);
                writer.WritePropertyName("d");
                writer.WriteStartObject();
                payload?.Invoke(writer);
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            // 最終文字列のみ確保（中間の MemoryStream→byte[]→string 総コピーを避ける）。
            return buffer.TryGetBuffer(out var seg)
                ? Encoding.UTF8.GetString(seg.Array!, seg.Offset, seg.Count)
                : Encoding.UTF8.GetString(buffer.ToArray());
        }
    }
}
