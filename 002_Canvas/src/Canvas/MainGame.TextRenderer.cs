/*
 * Batches textured quads from FontStashSharp through a BasicEffect and draws them as indexed
 * triangle lists, and also holds plain data types for UI, sprites, items and records, plus two
 * asynchronous update checks. A caller sets the projection with ResetView and the transform with
 * SetOffsetAndScale, then feeds quads through DrawQuad. Quads collect in a growable vertex array
 * until the texture changes or Flush is called. GetFrameRect turns an elapsed tick count into a
 * cell of a sprite sheet grid. The two version checks fetch remote data, compare it ordinally with
 * localVersion, and only set latestVersion and updateFound when it differs.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;
using FontStashSharp.Interfaces;
using Concentus;
using System.IO.Compression;

namespace Canvas;

public partial class MainGame : Game
{
    readonly partial struct MapStall
    {
    }

    sealed record NameShopRow(string Id, string Name, string StyleText, string Style, int Tier, int Price1, int Price2);

    sealed partial class TextRenderer : IFontStashRenderer2
    {
        readonly GraphicsDevice graphicsDevice;
        readonly BasicEffect basicEffect;
        /// <summary>
        /// Starts at 256 vertices, which is 64 quads at four vertices each, matching the 64 quads
        /// that indices is built for.
        /// </summary>
        VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[256];
        /// <summary>
        /// Six indices per quad, so 64 quads need 384 entries; it is rebuilt whenever vertices
        /// grows.
        /// </summary>
        short[] indices = BuildIndices(64);
        int quadCount;
        Texture2D? currentTexture;
        /// <summary>
        /// Every incoming vertex position is scaled and then offset by these values in
        /// TransformVertex before it is stored.
        /// </summary>
        float offsetX, offsetY, scaleX, scaleY;
        uint indexCount;
        float viewWidth, viewHeight, zoom, opacity, lineSpacing;
        bool batchOpen;
        readonly RasterizerState scissorRasterizer = new()
        {
            CullMode = CullMode.None,
            ScissorTestEnable = true
        };
        /// <summary>
        /// When true, FlushBatch uses scissorRasterizer, so drawing is clipped to the device's
        /// current scissor rectangle.
        /// </summary>
        public bool cullingEnabled;
        public TextRenderer(GraphicsDevice gd)
        {
            graphicsDevice = gd;
            basicEffect = new BasicEffect(gd)
            {
                TextureEnabled = true,
                VertexColorEnabled = true,
                LightingEnabled = false
            };
        }
        public GraphicsDevice GraphicsDevice => graphicsDevice;
        /// <summary>
        /// Each scale is clamped to at least 1, so w = 0.5 gives scaleX = 1 and text is never
        /// shrunk below unit scale.
        /// </summary>
        public void SetOffsetAndScale(float x, float y, float w, float h)
        {
            offsetX = x;
            offsetY = y;
            scaleX = Math.Max(1, w);
            scaleY = Math.Max(1, h);
        }
        /// <summary>
        /// Quads that are still pending are dropped without being drawn, so call Flush first if
        /// they matter.
        /// </summary>
        public void ResetView()
        {
            var vp = graphicsDevice.Viewport;
            basicEffect.World = Matrix.Identity;
            basicEffect.View = Matrix.Identity;
            // Top 0 and bottom height make y grow downward, so vertex positions are in viewport
            // pixels from the top-left corner.
            basicEffect.Projection = Matrix.CreateOrthographicOffCenter(0, vp.Width, vp.Height, 0, 0, -1);
            quadCount = 0;
            currentTexture = null;
        }

        public void Flush() => FlushBatch();

        public void DrawQuad(
            Texture2D tex,
            ref VertexPositionColorTexture tl,
            ref VertexPositionColorTexture tr,
            ref VertexPositionColorTexture bl,
            ref VertexPositionColorTexture br)
        {
            // A batch can hold only one texture, so a different texture forces the earlier quads
            // to be drawn first.
            if (currentTexture != null && currentTexture != tex)
            {
                FlushBatch();
            }
            currentTexture = tex;
            // With quadCount = 64, (64 + 1) * 4 = 260 > 256, so the array doubles to 512 and
            // indices are rebuilt for 128 quads.
            if ((quadCount + 1) * 4 > vertices.Length)
            {
                Array.Resize(ref vertices, vertices.Length * 2);
                indices = BuildIndices(vertices.Length / 4);
            }
            int v = quadCount * 4;
            vertices[v + 0] = TransformVertex(tl);
            vertices[v + 1] = TransformVertex(tr);
            vertices[v + 2] = TransformVertex(bl);
            vertices[v + 3] = TransformVertex(br);
            quadCount++;
        }
        VertexPositionColorTexture TransformVertex(VertexPositionColorTexture v)
        {
            // Z is left unchanged; with offsetX = 10 and scaleX = 2, an input x of 3 becomes 16.
            v.Position = new Vector3(offsetX + v.Position.X * scaleX, offsetY + v.Position.Y * scaleY, v.Position.Z);
            return v;
        }
        void FlushBatch()
        {
            // With nothing queued or no texture set, only the count is cleared and no device state
            // is touched.
            if (quadCount == 0 || currentTexture == null)
            {
                quadCount = 0;
                return;
            }
            // Device states are set on every flush because other drawing code may have changed
            // them in between.
            graphicsDevice.BlendState = BlendState.AlphaBlend;
            graphicsDevice.DepthStencilState = DepthStencilState.None;
            graphicsDevice.RasterizerState = cullingEnabled ? scissorRasterizer : RasterizerState.CullNone;
            graphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;
            basicEffect.Texture = currentTexture;
            foreach (var pass in basicEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                graphicsDevice.DrawUserIndexedPrimitives(
                    primitiveType: PrimitiveType.TriangleList,
                    vertexData: vertices,
                    vertexOffset: 0,
                    numVertices: quadCount * 4,
                    indexData: indices,
                    indexOffset: 0,
                    primitiveCount: quadCount * 2);
            }
            // currentTexture is kept, so later quads with the same texture continue without
            // another flush.
            quadCount = 0;
        }
        /// <summary>
        /// Vertex order per quad is tl, tr, bl, br, giving triangles (tl, tr, bl) and (tr, br, bl);
        /// for quad 1 that is 4,5,6,5,7,6.
        /// </summary>
        static short[] BuildIndices(int q)
        {
            var z = new short[q * 6];
            for (int x = 0; x < q; x++)
            {
                int v = x * 4;
                int i = x * 6;
                z[i + 0] = (short)(v + 0);
                z[i + 1] = (short)(v + 1);
                z[i + 2] = (short)(v + 2);
                z[i + 3] = (short)(v + 1);
                z[i + 4] = (short)(v + 3);
                z[i + 5] = (short)(v + 2);
            }
            return z;
        }
    }

    sealed class UiState
    {
        public int selectedIndex;
        public int scrollOffset;
        public bool isVisible;
        public string title = "";
        public string subtitle = "";
        public string caption = "";
    }

    sealed record OutskirtsRow(long No, string Name, string Owner);

    sealed class Vector2Pair
    {
        public Vector2 first;
        public Vector2 second;
    }

    sealed class BoundsInfo
    {
        public float minimum;
        public float maximum;
        public string label = "";
        public float limit = float.MaxValue;
    }

    sealed class SpriteEntry
    {
        public bool isLoaded;
        public string name = "";
        public string category = "";
        public string description = "";
        public float scale;
        public Texture2D? texture;
        public string? path;
        public bool isFlipped;
        public Rectangle sourceRect;
        public SpriteSheet? sheet;
        public bool isAnimated;
        public long frameTicks;
    }

    sealed class SpriteSheet
    {
        public Texture2D sheetTexture = null!;
        public int frameWidth;
        public int frameHeight, columns, period;
        public int[] frameDurations = Array.Empty<int>();
        public Rectangle GetFrameRect(long q)
        {
            // Needs period and columns above zero. Each duration is subtracted in turn, and
            // the last frame takes any remainder. With durations {3,5}, x=4 gives frame 1.
            long x = q % period;
            int i = 0;
            // The loop stops at the last index, so a remainder beyond the total duration still
            // lands on the last frame.
            while (i < frameDurations.Length - 1 && x >= frameDurations[i])
            {
                x -= frameDurations[i];
                i++;
            }
            // Frames fill the sheet row by row; with columns = 4, frame 5 is column 1 of row 1.
            return new Rectangle(
                (i % columns) * frameWidth,
                (i / columns) * frameHeight,
                frameWidth,
                frameHeight);
        }
    }

    sealed class RecordData
    {
        public long id5;
        public int level;
        public int rank;
        public int count;
        public long createdTicks;
        public long updatedTicks;
        public long expiresTicks;
        public int slot;
        public int flags;
        public string label = "";
        public string note = "";
    }

    sealed class ItemDetail
    {
        public string iconName = "", modelName = "";
        public int quality, durability, stackSize, maxDurability;
        public int rarity = -1;
        public long itemId, buyPrice, sellPrice, cooldownTicks;
        public string[] tags = Array.Empty<string>();
        public string tooltip = "";
        public bool isEquipped;
        public int slotIndex, enchantLevel, damage, magicPower, minLevel, maxLevel, socketCount, weightGrams, defense;
    }

    readonly record struct SearchableItem(int Seller, string SellerName, string Name, int Qty, long Price, string File, int Icon, bool Hc);

    /// <summary>
    /// Runs with a four-second timeout; any exception is logged and swallowed, leaving
    /// latestVersion and updateFound unchanged.
    /// </summary>
    async Task CheckAppVersionAsync()
    {
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            // Environment.TickCount64 is appended as a query value so each request uses a distinct
            // URL.
            string url = SiteUrl("https://download.app-updates.example/Online/App/app.ver") + "?t=" + Environment.TickCount64;
            var remote = (await http.GetStringAsync(url)).Trim();
            WriteBootLog($"appver local={localVersion} remote={remote} url=https://download.app-updates.example/Online/App/app.ver");
            // Any ordinal difference counts as an update, including a remote version that is
            // older; empty or over-64-character replies are ignored.
            if (remote.Length > 0 && remote.Length <= 64
                && !string.Equals(remote, localVersion, StringComparison.Ordinal))
            {
                latestVersion = remote;
                updateFound = true;
            }
        }
        catch (Exception ex)
        {
            WriteBootLog($"appver 실패 url=https://download.app-updates.example/Online/App/app.ver: {ex.Message}");
        }
    }

    /// <summary>
    /// Fetches the manifest JSON with an eight-second timeout and lets ParseBuildInfo choose an
    /// entry; a null result ends the check after one log line.
    /// </summary>
    async Task CheckMacAppVersionAsync()
    {
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var json = await http.GetStringAsync(GetManifestUrl() + "?t=" + Environment.TickCount64);
            var pick = ParseBuildInfo(json);
            if (pick == null)
            {
                WriteBootLog("appver mac: 이 아키텍처의 빌드가 매니페스트에 없다");
                return;
            }
            WriteBootLog($"appver mac local={localVersion} remote={pick.displayName} minOs={pick.status} size={pick.contactId}");
            // The entry's displayName acts as the remote version, and its status is passed to
            // IsMacOsVersionAtLeast as the minimum OS version.
            if (!string.Equals(pick.displayName, localVersion, StringComparison.Ordinal))
            {
                if (!IsMacOsVersionAtLeast(pick.status))
                {
                    WriteBootLog($"appver mac: minOs={pick.status} 미달 — 업데이트 건너뜀");
                    return;
                }
                // The chosen entry is stored only after the OS check passes, so pendingBuild is
                // set together with updateFound and never on its own.
                pendingBuild = pick;
                latestVersion = pick.displayName;
                updateFound = true;
            }
        }
        catch (Exception ex)
        {
            WriteBootLog($"appver mac 실패 url={GetManifestUrl()}: {ex.Message}");
        }
    }
}
