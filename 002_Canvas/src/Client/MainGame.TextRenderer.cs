/*
 * Nested types for MainGame: value-equality row records with readable ToString output, a
 * FontStashSharp renderer that batches glyph quads, plain data holders, a sprite-sheet frame
 * lookup, and two hand-written async state machines for the update check. The renderer collects
 * quads per texture and draws them as an indexed triangle list whenever the texture changes or
 * Flush is called. ResetFrame must run at the start of each frame so the projection matches the
 * current viewport. The two state machines each fetch a remote version over HTTP and, when it
 * differs from owner.InstallPath, set LatestVersion and updateNoticeEnabled on the owning
 * MainGame.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Concentus;
using FontStashSharp;
using FontStashSharp.Interfaces;
using FontStashSharp.Rasterizers.StbTrueTypeSharp;
using MonoGame.Framework.Utilities;
using NLayer;
using StbImageSharp;
using StbImageWriteSharp;
using Garvinex.Core;
namespace Client;

public partial class MainGame : Microsoft.Xna.Framework.Game{
private readonly partial struct LookupKey : IEquatable<LookupKey>   {
    /// <summary>
    /// Hash over the same seven fields that Equals compares, in the same order, so keys that are
    /// equal always hash equally. Each step multiplies by -1521134295 and adds the next field's
    /// hash. Overflow wraps in the default unchecked context. The default string comparer hashes a
    /// null name or preview as 0.
    /// </summary>
    public override int GetHashCode()
    {
      return (((((EqualityComparer<int>.Default.GetHashCode(this.regionId) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.name)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.categoryId)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.cy2)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.count)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(this.minPrice)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.preview);
    }

    /// <summary>
    /// Boxed comparison: null or any non-LookupKey object gives false; otherwise it defers to the
    /// typed Equals.
    /// </summary>
    public override bool Equals(object obj)   {
      return obj is LookupKey other && this.Equals(other);
    }

    /// <summary>
    /// Field-by-field value equality. Strings compare ordinally through the default comparer, and
    /// two nulls count as equal.
    /// </summary>
    public bool Equals(LookupKey other)   {
      return EqualityComparer<int>.Default.Equals(this.regionId, other.regionId) && EqualityComparer<string>.Default.Equals(this.name, other.name) && EqualityComparer<int>.Default.Equals(this.categoryId, other.categoryId) && EqualityComparer<int>.Default.Equals(this.cy2, other.cy2) && EqualityComparer<int>.Default.Equals(this.count, other.count) && EqualityComparer<long>.Default.Equals(this.minPrice, other.minPrice) && EqualityComparer<string>.Default.Equals(this.preview, other.preview);
    }

    /// <summary>
    /// Lets a key be unpacked positionally, as in var (seller, itemName, cx, cy, itemCount,
    /// lowestPrice, previewText) = key; the seven outputs come back in exactly this order.
    /// </summary>
    public void Deconstruct(out int seller, out string itemName, out int cx, out int cy, out int itemCount, out long lowestPrice, out string previewText)
    {
      seller = this.Seller();
      itemName = this.Name();
      cx = this.Cx2();
      cy = this.Cy2();
      itemCount = this.Count();
      lowestPrice = this.MinPrice();
      previewText = this.Preview();
    }
  }
private sealed partial class CosmeticItem : IEquatable<CosmeticItem>   {
    /// <summary>
    /// Backing fields for one catalogue row. Together with style, all of them are copied by the
    /// private copy constructor used by Clone4.
    /// </summary>
    private string id5;
    private string name;
    private string styleText;
    private int tier;
    private int price1;
    private int price2;

    private Type RowType   => typeof (CosmeticItem);
    [CompilerGenerated]
    public string GetId() => this.id5;

    [CompilerGenerated]
    public void SetId(string value) => this.id5 = value;

    [CompilerGenerated]
    public string GetName() => this.name;

    [CompilerGenerated]
    public void SetName(string value) => this.name = value;

    [CompilerGenerated]
    public string GetStyleText() => this.styleText;

    [CompilerGenerated]
    public void SetStyleText(string value) => this.styleText = value;

    [CompilerGenerated]
    public int GetTier() => this.tier;

    [CompilerGenerated]
    public void SetTier(int value) => this.tier = value;

    [CompilerGenerated]
    public int GetPrice1() => this.price1;

    [CompilerGenerated]
    public void SetPrice1(int value) => this.price1 = value;

    [CompilerGenerated]
    public int GetPrice2() => this.price2;

    [CompilerGenerated]
    public void SetPrice2(int value) => this.price2 = value;
    /// <summary>
    /// Produces text of the form "NameShopRow { Id = a, Name = b, ... }". AppendFields always
    /// returns true, so the space before the closing brace is always written.
    /// </summary>
    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append("NameShopRow");
      builder.Append(" { ");
      if (this.AppendFields(builder))
        builder.Append(' ');
      builder.Append('}');
      return builder.ToString();
    }

    private bool AppendFields(StringBuilder builder)
    {
      // Throws InsufficientExecutionStackException when the thread is close to running out of
      // stack, instead of overflowing while formatting.
      RuntimeHelpers.EnsureSufficientExecutionStack();
      builder.Append("Id = ");
      builder.Append(this.GetId());
      builder.Append(", Name = ");
      builder.Append(this.GetName());
      builder.Append(", StyleText = ");
      builder.Append(this.GetStyleText());
      builder.Append(", Style = ");
      // Style is the only member read through a property rather than a getter method; it sits
      // between StyleText and Tier in the output.
      builder.Append(this.Style);
      builder.Append(", Tier = ");
      builder.Append(this.GetTier().ToString());
      builder.Append(", Price1 = ");
      builder.Append(this.GetPrice1().ToString());
      builder.Append(", Price2 = ");
      builder.Append(this.GetPrice2().ToString());
      return true;
    }

    public static bool operator !=(CosmeticItem left, CosmeticItem right) => !(left == right);

    /// <summary>
    /// A reference-equality check comes first, so two nulls or the same instance give true without
    /// calling Equals. Otherwise a non-null left operand decides through Equals, and a null left
    /// with a non-null right gives false.
    /// </summary>
    public static bool operator ==(CosmeticItem left, CosmeticItem right) => (object) left == (object) right || (object) left != null && left.Equals(right);

    /// <summary>
    /// The as cast turns any object that is not a CosmeticItem into null before the typed
    /// comparison.
    /// </summary>
    public override bool Equals(object obj) => this.Equals(obj as CosmeticItem);

      /// <summary>
      /// Returns a new instance with every field copied from this one. The strings are shared
      /// references, which is harmless because strings are immutable.
      /// </summary>
      public CosmeticItem Clone4() => new CosmeticItem(this);    

    private CosmeticItem(CosmeticItem source)
    {
      this.id5 = source.id5;
      this.name = source.name;
      this.styleText = source.styleText;
      this.style = source.style;
      this.tier = source.tier;
      this.price1 = source.price1;
      this.price2 = source.price2;
    }
  }
private sealed partial class FontStashRenderer : IFontStashRenderer2   {
    /// <summary>
    /// Draws FontStashSharp glyph quads straight onto the GraphicsDevice with a BasicEffect. Quads
    /// for a single texture build up in vertices and are drawn together by FlushBatch.
    /// </summary>
    private readonly GraphicsDevice graphicsDevice;
    private readonly BasicEffect effect;
    /// <summary>
    /// Starts at 256 vertices, enough for 64 quads of four corners each. It doubles on demand, and
    /// indices is rebuilt to match.
    /// </summary>
    private VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[256];
    /// <summary>
    /// Index pattern for 64 quads (384 shorts). It must always cover vertices.Length / 4 quads,
    /// because FlushBatch reads quadCount * 6 entries from it.
    /// </summary>
    private short[] indices = FontStashRenderer.BuildIndices(64);
    /// <summary>
    /// Number of quads queued since the last flush. The first unused vertex slot is quadCount * 4.
    /// </summary>
    private int quadCount;
    /// <summary>
    /// Texture of the queued quads. Null means nothing has been queued since the last reset or
    /// flush.
    /// </summary>
    private Texture2D currentTexture;
    private float offsetX;
    private float offsetY;
    private float scaleX;
    private float scaleY;
    private uint indexBase;
    private float padLeft;
    private float padTop;
    private float padRight;
    private float padBottom;
    private float spacing;
    private bool isDirty;
    /// <summary>
    /// Read only when a batch is flushed. Changing it before Flush therefore also affects quads
    /// that were queued earlier and have not yet been drawn.
    /// </summary>
    public bool ScissorEnabled;
    /// <summary>
    /// Disables culling like RasterizerState.CullNone and adds the scissor test, so glyphs are
    /// clipped to the device's ScissorRectangle.
    /// </summary>
    private readonly RasterizerState scissorState = new RasterizerState(){
      CullMode = CullMode.None,
      ScissorTestEnable = true
    };



    /// <summary>
    /// Texture and vertex colour are enabled and lighting is off, so each glyph pixel is the
    /// texture sample tinted by its vertex colour.
    /// </summary>
    public FontStashRenderer(GraphicsDevice device)
    {
      this.graphicsDevice = device;
      this.effect = new BasicEffect(device){
        TextureEnabled = true,
        VertexColorEnabled = true,
        LightingEnabled = false
      };
    }

    public GraphicsDevice GraphicsDevice => this.graphicsDevice;

    /// <summary>
    /// Stores the values used by TransformVertex, which DrawQuad applies to each corner. Both
    /// scales are clamped to at least 1, so a requested 0.5 is stored as 1 and a scale of 3 stays
    /// 3.
    /// </summary>
    public void SetOffsetAndScale(float x, float y, float horizontalScale, float verticalScale)
    {
      this.offsetX = x;
      this.offsetY = y;
      this.scaleX = Math.Max(1f, horizontalScale);
      this.scaleY = Math.Max(1f, verticalScale);
    }

    /// <summary>
    /// Rebuilds the projection from the current viewport and clears the batch. Any quads still
    /// queued are dropped without being drawn.
    /// </summary>
    public void ResetFrame()
    {
      Viewport viewport = this.graphicsDevice.Viewport;
      this.effect.World = Matrix.Identity;
      this.effect.View = Matrix.Identity;
      // Maps screen pixels to clip space with y growing downwards: left 0, right Width, bottom
      // Height, top 0. In a 1280x720 viewport the point (640, 360) lands at the centre of the
      // screen.
      this.effect.Projection = Matrix.CreateOrthographicOffCenter(0.0f, viewport.Width, viewport.Height, 0.0f, 0.0f, -1f);
      this.quadCount = 0;
      this.currentTexture = null;
    }

    public void Flush() => this.FlushBatch();

    public void DrawQuad(
      Texture2D texture,
      ref VertexPositionColorTexture topLeft,
      ref VertexPositionColorTexture topRight,
      ref VertexPositionColorTexture bottomLeft,
      ref VertexPositionColorTexture bottomRight)
    {
      // Quads with different textures cannot share one draw call, so the pending batch is drawn
      // before the new texture is taken over.
      if (this.currentTexture != null && this.currentTexture != texture)
        this.FlushBatch();
      this.currentTexture = texture;
      // Grows when the next quad would not fit. With 256 vertices and quadCount 64, (64+1)*4 = 260
      // > 256, so the array becomes 512 and indices are rebuilt for 128 quads.
      if ((this.quadCount + 1) * 4 > this.vertices.Length)
      {
        Array.Resize<VertexPositionColorTexture>(ref this.vertices, this.vertices.Length * 2);
        this.indices = FontStashRenderer.BuildIndices(this.vertices.Length / 4);
      }
      // The four corners go into consecutive slots. BuildIndices depends on this order: top-left,
      // top-right, bottom-left, bottom-right.
      int start = this.quadCount * 4;
      this.vertices[start] = this.TransformVertex(topLeft);
      this.vertices[start + 1] = this.TransformVertex(topRight);
      this.vertices[start + 2] = this.TransformVertex(bottomLeft);
      this.vertices[start + 3] = this.TransformVertex(bottomRight);
      ++this.quadCount;
    }

    /// <summary>
    /// Draws the queued quads with the current texture and resets the count.
    /// </summary>
    private void FlushBatch()
    {
      // With nothing queued or no texture there is nothing to draw, and only the counter is
      // cleared.
      if (this.quadCount == 0 || this.currentTexture == null)
      {
        this.quadCount = 0;
      }
      else
      {
        // These device states are set on every flush and are not restored afterwards, so later
        // drawing code inherits alpha blending, no depth test, the chosen rasterizer and linear
        // clamp sampling.
        this.graphicsDevice.BlendState = BlendState.AlphaBlend;
        this.graphicsDevice.DepthStencilState = DepthStencilState.None;
        this.graphicsDevice.RasterizerState = this.ScissorEnabled ? this.scissorState : RasterizerState.CullNone;
        this.graphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;
        this.effect.Texture = this.currentTexture;
        foreach (EffectPass pass in this.effect.CurrentTechnique.Passes)
        {
          pass.Apply();
          // Draws quadCount * 4 vertices as quadCount * 2 triangles. For 10 quads that is 40
          // vertices, 20 triangles and 60 indices.
          this.graphicsDevice.DrawUserIndexedPrimitives<VertexPositionColorTexture>(PrimitiveType.TriangleList, this.vertices, 0, this.quadCount * 4, this.indices, 0, this.quadCount * 2);
        }
        this.quadCount = 0;
      }
    }

    /// <summary>
    /// Builds six indices per quad, forming the triangles (0,1,2) and (1,3,2) relative to that
    /// quad's first vertex. For quad 1, whose first vertex is 4, the entries are 4,5,6,5,7,6.
    /// </summary>
    private static short[] BuildIndices(int count)
    {
      short[] jIndexes = new short[count * 6];
      for (int index1 = 0; index1 < count; ++index1)
      {
        int index2 = index1 * 4;
        int index3 = index1 * 6;
        jIndexes[index3] = (short) index2;
        jIndexes[index3 + 1] = (short) (index2 + 1);
        jIndexes[index3 + 2] = (short) (index2 + 2);
        jIndexes[index3 + 3] = (short) (index2 + 1);
        jIndexes[index3 + 4] = (short) (index2 + 3);
        jIndexes[index3 + 5] = (short) (index2 + 2);
      }
      return jIndexes;
    }
  }
  /// <summary>
  /// Plain mutable holder. The strings start empty rather than null, and the numbers and flag start
  /// at zero or false.
  /// </summary>
  private sealed class NewbieTask
    {
        public string Title = "";
        public string Label = "";
        public string Description = "";
        public int Count;
        public int Capacity;
        public bool IsEnabled;
    }
/// <summary>
/// Value-equality row holding a number, a name and an owner.
/// </summary>
private sealed class NeighborEntry : IEquatable<NeighborEntry>   {
    private long number;
    private string name;
    private string owner;

    public NeighborEntry(long number, string name, string owner)
    {
      this.number = number;
      this.name = name;
      this.owner = owner;
    }

    /// <summary>
    /// Included in both the hash and Equals, so only instances of the same runtime type compare
    /// equal.
    /// </summary>
    private Type RowType   => typeof (NeighborEntry);

    [CompilerGenerated]
    public long GetNumber() => this.number;

    [CompilerGenerated]
    public void SetNumber(long value) => this.number = value;

    [CompilerGenerated]
    public string GetName() => this.name;

    [CompilerGenerated]
    public void SetName(string value) => this.name = value;

    [CompilerGenerated]
    public string GetOwner() => this.owner;

    [CompilerGenerated]
    public void SetOwner(string value) => this.owner = value;
    /// <summary>
    /// Produces text of the form "OutskirtsRow { No = n, Name = a, Owner = b }".
    /// </summary>
    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append("OutskirtsRow");
      builder.Append(" { ");
      if (this.AppendFields(builder))
        builder.Append(' ');
      builder.Append('}');
      return builder.ToString();
    }

    private bool AppendFields(StringBuilder builder)
    {
      RuntimeHelpers.EnsureSufficientExecutionStack();
      builder.Append("No = ");
      builder.Append(this.GetNumber().ToString());
      builder.Append(", Name = ");
      builder.Append(this.GetName());
      builder.Append(", Owner = ");
      builder.Append(this.GetOwner());
      return true;
    }

    public static bool operator !=(NeighborEntry left, NeighborEntry right) => !(left == right);

    /// <summary>
    /// The reference check comes first, so two nulls are equal. Otherwise a non-null left operand
    /// defers to Equals.
    /// </summary>
    public static bool operator ==(NeighborEntry left, NeighborEntry right) => (object) left == (object) right || (object) left != null && left.Equals(right);

    /// <summary>
    /// Combines RowType, number, name and owner with the same -1521134295 multiply-and-add steps
    /// used by the other rows. Null strings hash as 0.
    /// </summary>
    public override int GetHashCode() => ((EqualityComparer<Type>.Default.GetHashCode(this.RowType) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(this.number)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.name)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.owner);

    public override bool Equals(object obj) => this.Equals(obj as NeighborEntry);

    /// <summary>
    /// Identical references short-circuit to true and a null other gives false. Otherwise the types
    /// and all three fields must match.
    /// </summary>
    public bool Equals(NeighborEntry other) => (object) this == (object) other || (object) other != null && this.RowType == other.RowType && EqualityComparer<long>.Default.Equals(this.number, other.number) && EqualityComparer<string>.Default.Equals(this.name, other.name) && EqualityComparer<string>.Default.Equals(this.owner, other.owner);

      /// <summary>
      /// Returns a new instance carrying the same three field values.
      /// </summary>
      public NeighborEntry Clone5() => new NeighborEntry(this);

    private NeighborEntry(NeighborEntry source)
    {
      this.number = source.number;
      this.name = source.name;
      this.owner = source.owner;
    }
    /// <summary>
    /// Supports positional unpacking as var (entryNumber, entryName, entryOwner) = entry.
    /// </summary>
    public void Deconstruct(out long entryNumber, out string entryName, out string entryOwner)
    {
      entryNumber = this.GetNumber();
      entryName = this.GetName();
      entryOwner = this.GetOwner();
    }
  }
  /// <summary>
  /// Two screen-space points with no behaviour of their own.
  /// </summary>
  private sealed class MapLayout
    {
        public Vector2 Start;
        public Vector2 End;
    }
    private sealed class ChatBubble
    {
        public string Label = "";
        public float Scale;
        public float Offset;
        /// <summary>
        /// Starts at float.MaxValue rather than zero, unlike the other numeric fields.
        /// </summary>
        public float MaxWidth = float.MaxValue;
    }
    /// <summary>
    /// Plain holder. Key, Name and Notes start empty, while Path, Texture and Sheet start null
    /// until assigned.
    /// </summary>
    private sealed class Notice
    {
        public string Key = "";
        public bool IsVisible;
        public string Name = "";
        public float Opacity;
        public Texture2D Texture;
        public string Notes = "";
        public string Path;
        public bool IsAnimated;
        public Rectangle SourceRect;
        public SpriteSheet Sheet;
        public bool IsFlipped;
        public long Timestamp;
    }
    /// <summary>
    /// Frames are laid out row by row in a grid of Columns columns. FrameTicks gives each frame's
    /// duration, and Period is the length of one full cycle.
    /// </summary>
    private sealed class SpriteSheet
    {
        public Texture2D Texture;
        public int[] FrameTicks = Array.Empty<int>();
        public int FrameWidth;
        public int FrameHeight;
        public int Columns;
        public int Period;
        /// <summary>
        /// Picks the frame active at the given time and returns its source rectangle. Period must
        /// be non-zero and Columns must be non-zero, or the % and / operations throw
        /// DivideByZeroException.
        /// </summary>
        public Rectangle GetFrameRect(long ticks)
        {
            // Wraps time into one cycle. A negative ticks value gives a negative remainder, which
            // stays on frame 0.
            long remaining = ticks % Period;
            int frame = 0;
            // Subtracts each frame's duration until the remainder falls inside one. The last frame
            // is never stepped past, so time beyond the listed durations stays on it. With
            // FrameTicks {100,50,200}, Period 350 and ticks 1000, the remainder is 300, then 200
            // after frame 0, then 150 after frame 1, so frame 2 is chosen.
            while (frame < FrameTicks.Length - 1 && remaining >= FrameTicks[frame])
            {
                remaining -= FrameTicks[frame];
                frame++;
            }
            // Converts the frame index into grid coordinates. Frame 2 with Columns 2 and 32x32
            // frames gives the rectangle (0, 32, 32, 32).
            return new Rectangle(frame % Columns * FrameWidth, frame / Columns * FrameHeight, FrameWidth, FrameHeight);
        }
    }
    /// <summary>
    /// Plain holder. Only the two strings have non-default initial values.
    /// </summary>
    private sealed class PackageInfo
    {
        public string Name = "";
        public string Path = "";
        public long Size;
        public int Major;
        public int Revision;
        public int Build;
        public long Offset;
        public long Crc;
        public long Length;
        public int Flags;
        public int Priority;
    }
    private sealed class ShopItem
    {
        public string Name = "";
        public string Url = "";
        public long Bytes;
        public int Major;
        public int Minor;
        public int Patch;
        public int Build;
        public long Offset;
        public long Crc;
        public long Timestamp;
        public string Hash = "";
        public bool IsSigned;
        public int Count;
        public int Chunks;
        public int Level;
        public int Flags;
        public int Mode;
        public int Limit;
        public int Retries;
        public int Timeout;
        public int Attempts;
        /// <summary>
        /// Starts at -1 rather than 0, while Tags starts as a shared empty array.
        /// </summary>
        public int Index = -1;
        public string[] Tags = Array.Empty<string>();
    }
/// <summary>
/// Immutable-by-convention value row for one listing. Equality, hashing and ToString cover all
/// eight fields.
/// </summary>
private struct ListingEntry : IEquatable<ListingEntry>   {
    private int sellerId;
    private string sellerName;
    private string itemName;
    private int quantity;
    private long price;
    private string fileName;
    private int iconId;
    private bool isHc;

    public ListingEntry(int sellerId, string sellerName, string itemName, int quantity, long price, string fileName, int iconId, bool isHc)
    {
      this.sellerId = sellerId;
      this.sellerName = sellerName;
      this.itemName = itemName;
      this.quantity = quantity;
      this.price = price;
      this.fileName = fileName;
      this.iconId = iconId;
      this.isHc = isHc;
    }

    [CompilerGenerated]
    public int GetSellerId() => this.sellerId;

    [CompilerGenerated]
    public void SetSellerId(int value) => this.sellerId = value;

    [CompilerGenerated]
    public string GetSellerName() => this.sellerName;

    [CompilerGenerated]
    public void SetSellerName(string value) => this.sellerName = value;

    [CompilerGenerated]
    public string GetItemName() => this.itemName;

    [CompilerGenerated]
    public void SetItemName(string value) => this.itemName = value;

    [CompilerGenerated]
    public int GetQuantity() => this.quantity;

    [CompilerGenerated]
    public void SetQuantity(int value) => this.quantity = value;

    [CompilerGenerated]
    public long GetPrice() => this.price;

    [CompilerGenerated]
    public void SetPrice(long value) => this.price = value;

    [CompilerGenerated]
    public string GetFileName() => this.fileName;

    [CompilerGenerated]
    public void SetFileName(string value) => this.fileName = value;

    [CompilerGenerated]
    public int GetIconId() => this.iconId;

    [CompilerGenerated]
    public void SetIconId(int value) => this.iconId = value;

    [CompilerGenerated]
    public bool GetIsHc() => this.isHc;

    [CompilerGenerated]
    public void SetIsHc(bool value) => this.isHc = value;

    /// <summary>
    /// Produces text of the form "StallItemRow { Seller = 1, SellerName = a, ..., Hc = True }".
    /// Booleans print as True or False.
    /// </summary>
    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append("StallItemRow");
      builder.Append(" { ");
      if (this.AppendFields(builder))
        builder.Append(' ');
      builder.Append('}');
      return builder.ToString();
    }

    private bool AppendFields(StringBuilder builder)
    {
      builder.Append("Seller = ");
      builder.Append(this.GetSellerId().ToString());
      builder.Append(", SellerName = ");
      builder.Append(this.GetSellerName());
      builder.Append(", Name = ");
      builder.Append(this.GetItemName());
      builder.Append(", Qty = ");
      builder.Append(this.GetQuantity().ToString());
      builder.Append(", Price = ");
      builder.Append(this.GetPrice().ToString());
      builder.Append(", File = ");
      builder.Append(this.GetFileName());
      builder.Append(", Icon = ");
      builder.Append(this.GetIconId().ToString());
      builder.Append(", Hc = ");
      builder.Append(this.GetIsHc().ToString());
      return true;
    }

    public static bool operator !=(ListingEntry left, ListingEntry right) => !(left == right);

    /// <summary>
    /// As a struct it cannot be null, so the operator defers directly to field-wise Equals.
    /// </summary>
    public static bool operator ==(ListingEntry left, ListingEntry right) => left.Equals(right);

    /// <summary>
    /// Folds all eight fields with the -1521134295 multiply-and-add combination, in the same order
    /// that Equals compares them.
    /// </summary>
    public override int GetHashCode() => ((((((EqualityComparer<int>.Default.GetHashCode(this.sellerId) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.sellerName)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.itemName)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.quantity)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(this.price)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.fileName)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.iconId)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.isHc);

    public override bool Equals(object obj) => obj is ListingEntry other && this.Equals(other);

    /// <summary>
    /// Compares every field: ints, the long and the bool by value, and strings ordinally. Two null
    /// strings count as equal.
    /// </summary>
    public bool Equals(ListingEntry other) => EqualityComparer<int>.Default.Equals(this.sellerId, other.sellerId) && EqualityComparer<string>.Default.Equals(this.sellerName, other.sellerName) && EqualityComparer<string>.Default.Equals(this.itemName, other.itemName) && EqualityComparer<int>.Default.Equals(this.quantity, other.quantity) && EqualityComparer<long>.Default.Equals(this.price, other.price) && EqualityComparer<string>.Default.Equals(this.fileName, other.fileName) && EqualityComparer<int>.Default.Equals(this.iconId, other.iconId) && EqualityComparer<bool>.Default.Equals(this.isHc, other.isHc);

    /// <summary>
    /// Unpacks the eight fields positionally, in declaration order.
    /// </summary>
    public void Deconstruct(
      out int seller,
      out string seller2,
      out string item,
      out int qty,
      out long cost,
      out string file,
      out int icon,
      out bool hc)
    {
      seller = this.GetSellerId();
      seller2 = this.GetSellerName();
      item = this.GetItemName();
      qty = this.GetQuantity();
      cost = this.GetPrice();
      file = this.GetFileName();
      icon = this.GetIconId();
      hc = this.GetIsHc();
    }
  }

    /// <summary>
    /// Resumable body of the plain version check. State 0 means waiting on the download, -1 means
    /// running, and -2 means finished.
    /// </summary>
    private struct LoadStateMachine : IAsyncStateMachine
    {
        public int State;
        public AsyncTaskMethodBuilder builder;
        public MainGame game;
        private HttpClient httpClient;
        private TaskAwaiter<string> awaiter;
        /// <summary>
        /// Each call resumes where the last one stopped. Network and parsing errors are caught and
        /// logged inside, so the task only faults if something fails outside that inner catch.
        /// </summary>
        void IAsyncStateMachine.MoveNext()
        {
            int state = State;
            MainGame owner = game;
            try
            {
                try
                {
                    // The client is created only on the first entry. A resumed call (state 0)
                    // keeps using the stored one.
                    if (state != 0)
                    {
                        httpClient = new HttpClient
                        {
                            Timeout = TimeSpan.FromSeconds(4.0)
                        };
                    }
                    try
                    {
                        string url;
                        TaskAwaiter<string> pending;
                        if (state != 0)
                        {
                            // Appending the current tick count makes each request URL different,
                            // so an earlier cached response is not reused.
                            url = "https://download.updates.example/Online/App/app.ver?t=" + Environment.TickCount64;
                            pending = httpClient.GetStringAsync(url).GetAwaiter();
                            // When the download is still running, the state becomes 0 and the
                            // awaiter is saved before returning. Because the state is not
                            // negative, the finally block below leaves the client open for the
                            // resumed call.
                            if (!pending.IsCompleted)
                            {
                                state = State = 0;
                                awaiter = pending;
                                builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                                return;
                            }
                        }
                        else
                        {
                            // On resume, the saved awaiter is taken back and cleared, and the
                            // state returns to -1 so that the finally block disposes the client.
                            pending = awaiter;
                            awaiter = default(TaskAwaiter<string>);
                            state = State = -1;
                        }
                        string remoteVersion = pending.GetResult().Trim();
                        LogBoot($"appver local={owner.InstallPath} remote={remoteVersion} url=https://download.updates.example/Online/App/app.ver");
                        int length = remoteVersion.Length;
                        // Accepts only a non-empty reply of at most 64 characters that differs
                        // ordinally from owner.InstallPath. For example, "1.2.4" against "1.2.3"
                        // raises the notice, while an empty reply or an identical one leaves both
                        // fields unchanged.
                        if (length > 0 && length <= 64 && !string.Equals(remoteVersion, owner.InstallPath, StringComparison.Ordinal))
                        {
                            owner.LatestVersion = remoteVersion;
                            owner.updateNoticeEnabled = true;
                        }
                    }
                    finally
                    {
                        // The client is disposed only once the request has completed or thrown,
                        // never while an await is still pending.
                        if (state < 0 && httpClient != null)
                        {
                            httpClient.Dispose();
                        }
                    }
                    httpClient = null;
                }
                catch (Exception ex)
                {
                    LogBoot("appver 실패 url=https://download.updates.example/Online/App/app.ver: " + ex.Message);
                }
            }
            catch (Exception fatal)
            {
                // Marks the machine finished and passes the error to the awaiting task.
                State = -2;
                builder.SetException(fatal);
                return;
            }
            State = -2;
            builder.SetResult();
        }

        /// <summary>
        /// Hands the boxed state machine to the builder so that later continuations resume this
        /// same instance.
        /// </summary>
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
	}
    /// <summary>
    /// Same resume protocol as LoadStateMachine, but with an 8-second timeout and a parsed manifest
    /// instead of a bare version string.
    /// </summary>
    private struct MacVersionCheckStateMachine : IAsyncStateMachine
    {
        public int State;
        public AsyncTaskMethodBuilder builder;
        public MainGame game;
        private HttpClient httpClient;
        private TaskAwaiter<string> awaiter;
        void IAsyncStateMachine.MoveNext()
        {
            int state = State;
            MainGame owner = game;
            try
            {
                try
                {
                    if (state != 0)
                    {
                        httpClient = new HttpClient
                        {
                            Timeout = TimeSpan.FromSeconds(8.0)
                        };
                    }
                    try
                    {
                        DownloadRequest request;
                        TaskAwaiter<string> pending;
                        if (state != 0)
                        {
                            // The tick count in the query keeps each manifest request distinct.
                            pending = httpClient.GetStringAsync(GetManifestUrl() + "?t=" + Environment.TickCount64).GetAwaiter();
                            if (!pending.IsCompleted)
                            {
                                state = State = 0;
                                awaiter = pending;
                                builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                                return;
                            }
                        }
                        else
                        {
                            pending = awaiter;
                            awaiter = default(TaskAwaiter<string>);
                            state = State = -1;
                        }
                        // ParseUpdateManifest returning null means the manifest has no usable
                        // entry, and the check only logs.
                        request = ParseUpdateManifest(pending.GetResult());
                        if (request == null)
                        {
                            LogBoot("appver mac: 이 아키텍처의 빌드가 매니페스트에 없다");
                        }
                        else
                        {
                            LogBoot($"appver mac local={owner.InstallPath} remote={request.Name} minOs={request.Guild} size={request.UpdatedAt}");
                            // A remote Name equal to owner.InstallPath counts as already current
                            // and changes nothing.
                            if (string.Equals(request.Name, owner.InstallPath, StringComparison.Ordinal))
                            {
                            }
                            else if (!IsMacOsVersionAtLeast(request.Guild))
                            {
                                LogBoot("appver mac: minOs=" + request.Guild + " 미달 — 업데이트 건너뜀");
                            }
                            else
                            {
                                // UpdateState is stored together with the version and the notice
                                // flag, so the whole request stays available later, not just its
                                // Name.
                                owner.UpdateState = request;
                                owner.LatestVersion = request.Name;
                                owner.updateNoticeEnabled = true;
                            }
                        }
                    }
                    finally
                    {
                        if (state < 0 && httpClient != null)
                        {
                            httpClient.Dispose();
                        }
                    }
                    httpClient = null;
                }
                catch (Exception ex)
                {
                    // The URL is recomputed through GetManifestUrl for the log message. An
                    // exception thrown here would escape to the outer catch and fault the task.
                    LogBoot("appver mac 실패 url=" + GetManifestUrl() + ": " + ex.Message);
                }
            }
            catch (Exception fatal)
            {
                State = -2;
                builder.SetException(fatal);
                return;
            }
            State = -2;
            builder.SetResult();
        }

        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
	}
}
