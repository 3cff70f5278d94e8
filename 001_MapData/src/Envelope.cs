/*
 * Turns a JSON frame with properties s, t and d into an immutable value holding a sequence number,
 * a kind string and the payload element, then reads payload fields leniently. Both public TryParse
 * overloads parse text or UTF-8 bytes into a JsonDocument, hand its root to the private overload
 * and turn any thrown exception into false. Each getter returns its fallback when d is not an
 * object or lacks the named property.
 */
using System.Globalization;
using System.Text.Json;

namespace MapData
{
    /// <summary>フレーム <c>{ s, t, d }</c> の解析済み表現。</summary>
    public readonly struct Envelope
    {
        public readonly long Sequence;
        public readonly string Kind;
        public readonly JsonElement Payload;

        public Envelope(long sequence, string kind, JsonElement payload)
        {
            Sequence = sequence;
            Kind = kind;
            Payload = payload;
        }

        /// <summary>生 JSON テキストから <see cref="Envelope"/> を生成する。失敗時は <c>false</c>。</summary>
        public static bool TryParse(string jsonText, out Envelope r)
        {
            r = default;
            try
            {
                // The document is disposed when this block ends, so the private overload clones d
                // before returning.
                using var doc = JsonDocument.Parse(jsonText);
                return TryParse(doc.RootElement, out r);
            }
            catch
            {
                // This also catches throws from the private overload, such as t holding a number
                // or s holding a fraction.
                return false;
            }
        }

        /// <summary>UTF-8 バイト列から解析する。UTF-16 文字列への変換を挟まないので GC 負荷が小さい。失敗時は <c>false</c>。</summary>
        public static bool TryParse(ReadOnlyMemory<byte> jsonUtf8, out Envelope r)
        {
            r = default;
            try
            {
                using var doc = JsonDocument.Parse(jsonUtf8);
                return TryParse(doc.RootElement, out r);
            }
            catch
            {
                return false;
            }
        }

        private static bool TryParse(JsonElement root, out Envelope r)
        {
            r = default;
            string? t = root.TryGetProperty("t", out var te) ? te.GetString() : null;
            // A missing t or a JSON null t rejects the frame.
            if (t == null) return false;
            // A missing s gives sequence 0.
            long s = root.TryGetProperty("s", out var se) ? se.GetInt64() : 0;
            // Without d the payload is the default element with kind Undefined, so every getter
            // returns its fallback and HasValue returns false.
            JsonElement d = root.TryGetProperty("d", out var de) ? de.Clone() : default;
            r = new Envelope(s, t, d);
            return true;
        }

        /// <summary>型安全なペイロード抽出（<c>d</c> が Object でない場合は既定値）。</summary>
        public int GetInt(string name, int fallback = 0)
        {
            if (Payload.ValueKind != JsonValueKind.Object || !Payload.TryGetProperty(name, out var v)) return fallback;
            // Numbers outside the int range or with a fraction, such as 3.5, give the fallback;
            // true and false give 1 and 0.
            return v.ValueKind switch
            {
                JsonValueKind.Number => v.TryGetInt32(out var n) ? n : fallback,
                JsonValueKind.True => 1,
                JsonValueKind.False => 0,
                _ => fallback,
            };
        }

        public long GetLong(string name, long fallback = 0)
        {
            if (Payload.ValueKind != JsonValueKind.Object || !Payload.TryGetProperty(name, out var v)) return fallback;
            return v.ValueKind switch
            {
                JsonValueKind.Number => v.TryGetInt64(out var n) ? n : fallback,
                JsonValueKind.True => 1,
                JsonValueKind.False => 0,
                _ => fallback,
            };
        }

        public double GetDouble(string name, double fallback = 0.0)
        {
            if (Payload.ValueKind != JsonValueKind.Object || !Payload.TryGetProperty(name, out var v)) return fallback;
            // Numeric strings are also accepted and read with the invariant culture, so "1.5"
            // gives 1.5 whatever the machine's locale.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
            if (v.ValueKind == JsonValueKind.String
                && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p)) return p;
            return fallback;
        }

        public string GetText(string name, string fallback = "")
        {
            if (Payload.ValueKind != JsonValueKind.Object || !Payload.TryGetProperty(name, out var v))
                return fallback;
            return v.ValueKind == JsonValueKind.String ? (v.GetString() ?? fallback) : fallback;
        }

        public bool GetFlag(string name, bool fallback = false)
        {
            if (Payload.ValueKind != JsonValueKind.Object || !Payload.TryGetProperty(name, out var v)) return fallback;
            // Only a missing property or an unlisted kind such as null gives the fallback; a
            // number like 1.5 and any other string, like "yes", give false.
            return v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => v.TryGetInt32(out var n) && n != 0,
                JsonValueKind.String => v.GetString() == "1" || v.GetString() == "true" || v.GetString() == "True",
                _ => fallback,
            };
        }

        /// <summary>プロパティ存在かつ非 null。</summary>
        public bool HasValue(string name)
        {
            // An explicit JSON null counts the same as an absent property.
            return Payload.ValueKind == JsonValueKind.Object
                && Payload.TryGetProperty(name, out var v)
                && v.ValueKind != JsonValueKind.Null;
        }
    }
}
