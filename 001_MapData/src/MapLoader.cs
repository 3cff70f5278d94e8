/*
 * Finds the map cells whose resolved file id has a known screen quad, and models those cells and
 * quads as value types. LoadMapCells builds a map path from the folder and key. It reads the
 * sibling ".jmm" file with its script packs when that file exists and is valid, and otherwise
 * reads the ".rmm" file through the legacy loader. CollectCells then walks the map's object
 * records and resolves each record's id, through the packs when there are any. It keeps a cell
 * only if the resolved file is "M" and the id is a ScreenTable key, which is what lets
 * MapCell.Screen index ScreenTable. TryParseMapName reads back the text that MapCell.Key produces.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MapData
{
    public static class MapLoader
    {
        public const int WidthLow = 15;
        public const int WidthHigh = 70;
        public const int HeightMax = 200;
        public const int HeightAlt = 210;
        public const int DepthMax = 264;
        public const int DepthAlt = 146;
        public const int ExtentMax = 132;
        public const int ExtentAlt = 73;
        public const int Threshold = 300;

        /// <summary>
        /// Returns an empty list when the map loads as null or when any exception is thrown,
        /// including exceptions from CollectCells, because the catch swallows everything.
        /// </summary>
        public static List<MapCell> LoadMapCells(string folder, string commandKey)
        {
            List<MapCell> boards = new List<MapCell>();
            try
            {
                // For example, folder "data" and key "00001" give data/Map00001.rmm here and
                // data/Map00001.jmm on the next line.
                string mapPath = System.IO.Path.Combine(folder, "Map" + commandKey + ".rmm");
                string jmmPath = System.IO.Path.ChangeExtension(mapPath, ".jmm");
                
                Level? map;
                List<MapSegment>? scriptPacks = null;
                
                // The .jmm file wins only if it both exists and passes IsValidFile. On the legacy
                // path scriptPacks stays null, so CollectCells uses the map's own kind for every
                // record.
                if (System.IO.File.Exists(jmmPath) && MapDataFile.IsValidFile(jmmPath))
                {
                    map = MapDataFile.Read(jmmPath, out scriptPacks, out _);
                }
                else
                {
                    map = TileCache.LoadLegacyMap(mapPath);
                }
                
                if (map == null) return boards;
                
                return CollectCells(map, commandKey, scriptPacks);
            }
            catch { }
            return boards;
        }

        /// <summary>
        /// Takes the map's (u, v) coordinates for each record as the cell's tile position; packs
        /// may be null or empty, and both are handled the same way.
        /// </summary>
        public static List<MapCell> CollectCells(Level map, string commandKey, List<MapSegment>? packs)
        {
            List<MapCell> boards = new List<MapCell>();
            // The kind for the whole map, used as the file for every record when there are no
            // packs and compared against "M" below.
            string fileName = MapPaths.GetMapKind(commandKey);

            foreach (var (u, v, rec) in map.Objects.GetIndicesAndRecords())
            {
                int tx = u;
                int ty = v;
                SegmentRecord cell = rec;
                // Only records whose LastId is zero can become cells; all other records are
                // skipped.
                if (cell.LastId != 0u) continue;

                string actualFile;
                uint actualId;
                if (packs != null && packs.Count > 0)
                {
                    // Item1 of the returned tuple is the file and Item2 is the id within it.
                    var ret = MapDataFile.ResolveOffset(packs, cell.FirstId, true);
                    actualFile = ret.Item1;
                    actualId = ret.Item2;
                }
                else
                {
                    actualFile = fileName;
                    actualId = cell.FirstId;
                }

                // An empty resolved file falls back to the map's own kind. Example: with no packs,
                // kind "M" and FirstId 303, a cell is added with id 303; with FirstId 400 the
                // record is dropped by the ScreenTable check.
                if (actualFile == "M" || (actualFile == "" && fileName == "M"))
                {
                    // Adding only ids that are present here means MapCell.Screen never throws for
                    // cells this method returns.
                    if (ScreenTable.ContainsKey(actualId))
                    {
                        boards.Add(new MapCell(commandKey, tx, ty, actualId));
                    }
                }
            }

            return boards;
        }

        /// <summary>
        /// Accepts "KKKKK:x:y" as built by MapCell.Key, with a key of exactly five characters; on
        /// failure mapName is empty and x and y are zero.
        /// </summary>
        public static bool TryParseMapName(string s, out string mapName, out int x, out int y)
        {
            mapName = "";
            x = y = 0;
            // s must be non-null, since Split is called on it directly. A key containing ':'
            // yields more than three parts and fails. Example: "ABCDE:3:-7" gives ABCDE, 3 and -7,
            // because int.TryParse accepts a sign.
            string[] parts = s.Split(':');
            if (parts.Length != 3 || parts[0].Length != 5 || !int.TryParse(parts[1], out x) || !int.TryParse(parts[2], out y)) return false;
            mapName = parts[0];
            return true;
        }

        /// <summary>
        /// Maps a resolved file id to its quad, with the corners passed in the order top-left,
        /// top-right, bottom-right, bottom-left. Its keys are the only ids CollectCells accepts.
        /// </summary>
        public static readonly Dictionary<uint, ScreenQuad> ScreenTable = new Dictionary<uint, ScreenQuad>
        {
            { 301u, new ScreenQuad(64, 114, 197, 114, 197, 190, 64, 190) },
            { 302u, new ScreenQuad(30, 100, 142, 126, 139, 196, 34, 170) },
            { 303u, new ScreenQuad(70, 131, 184, 105, 180, 172, 72, 200) },
            { 304u, new ScreenQuad(45, 124, 177, 124, 177, 197, 45, 197) },
            { 305u, new ScreenQuad(31, 110, 144, 137, 141, 206, 35, 180) },
            { 306u, new ScreenQuad(66, 130, 180, 101, 179, 177, 67, 206) },
        };

        /// <summary>
        /// Immutable set of four corners with field-by-field value equality written out by hand.
        /// </summary>
        public readonly struct ScreenQuad : IEquatable<ScreenQuad>
        {
            public int TopLeftX { get; init; }
            public int TopLeftY { get; init; }
            public int TopRightX { get; init; }
            public int TopRightY { get; init; }
            public int BottomRightX { get; init; }
            public int BottomRightY { get; init; }
            public int BottomLeftX { get; init; }
            public int BottomLeftY { get; init; }

            public ScreenQuad(int tlX,int tlY,int trX,int trY,int brX,int brY,int blX,int blY)
            {
                TopLeftX=tlX; TopLeftY=tlY; TopRightX=trX; TopRightY=trY; BottomRightX=brX; BottomRightY=brY; BottomLeftX=blX; BottomLeftY=blY;
            }
            /// <summary>
            /// These four methods give the axis-aligned bounding box of the corners. For id 302
            /// they give MinX 30, MaxX 142, MinY 100 and MaxY 196.
            /// </summary>
            public int MinX()=>Math.Min(Math.Min(TopLeftX,TopRightX),Math.Min(BottomRightX,BottomLeftX));
            public int MaxX()=>Math.Max(Math.Max(TopLeftX,TopRightX),Math.Max(BottomRightX,BottomLeftX));
            public int MinY()=>Math.Min(Math.Min(TopLeftY,TopRightY),Math.Min(BottomRightY,BottomLeftY));
            public int MaxY()=>Math.Max(Math.Max(TopLeftY,TopRightY),Math.Max(BottomRightY,BottomLeftY));
            /// <summary>
            /// A point is inside when it lies on the same side of all four edges, taken in
            /// TL→TR→BR→BL order. Accepting either sign makes the winding irrelevant, and points on
            /// an edge count as inside. Example with 301 and point (100,150): d1=4788, d2=7372,
            /// d3=5320, d4=2736, all non-negative, so the result is true.
            /// </summary>
            public bool ContainsPoint(float x,float y)
            {
                float d1=Cross(TopLeftX,TopLeftY,TopRightX,TopRightY,x,y),d2=Cross(TopRightX,TopRightY,BottomRightX,BottomRightY,x,y);
                float d3=Cross(BottomRightX,BottomRightY,BottomLeftX,BottomLeftY,x,y),d4=Cross(BottomLeftX,BottomLeftY,TopLeftX,TopLeftY,x,y);
                return(d1>=0&&d2>=0&&d3>=0&&d4>=0)||(d1<=0&&d2<=0&&d3<=0&&d4<=0);
            }
            /// <summary>
            /// The cross product of B−A and P−A; its sign tells which side of line AB point P is
            /// on, and it is zero on the line.
            /// </summary>
            internal static float Cross(float ax,float ay,float bx,float by,float px,float py)
                =>(bx-ax)*(py-ay)-(by-ay)*(px-ax);

            /// <summary>
            /// Produces "Screen { TLx = …, …, MaxY = … }", which includes the derived bounds.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Screen");
                sb.Append(" { ");
                PrintMembers(sb);
                sb.Append(' ');
                sb.Append('}');
                return sb.ToString();
            }

            private bool PrintMembers(StringBuilder sb)
            {
                sb.Append("TLx = ");
                sb.Append(this.TopLeftX.ToString());
                sb.Append(", TLy = ");
                sb.Append(this.TopLeftY.ToString());
                sb.Append(", TRx = ");
                sb.Append(this.TopRightX.ToString());
                sb.Append(", TRy = ");
                sb.Append(this.TopRightY.ToString());
                sb.Append(", BRx = ");
                sb.Append(this.BottomRightX.ToString());
                sb.Append(", BRy = ");
                sb.Append(this.BottomRightY.ToString());
                sb.Append(", BLx = ");
                sb.Append(this.BottomLeftX.ToString());
                sb.Append(", BLy = ");
                sb.Append(this.BottomLeftY.ToString());
                sb.Append(", MinX = ");
                sb.Append(this.MinX().ToString());
                sb.Append(", MaxX = ");
                sb.Append(this.MaxX().ToString());
                sb.Append(", MinY = ");
                sb.Append(this.MinY().ToString());
                sb.Append(", MaxY = ");
                sb.Append(this.MaxY().ToString());
                return true;
            }

            public static bool operator !=(ScreenQuad left, ScreenQuad right)
            {
                return !(left == right);
            }

            public static bool operator ==(ScreenQuad left, ScreenQuad right)
            {
                return left.Equals(right);
            }

            /// <summary>
            /// Folds all eight corners in order, matching the fields that Equals compares.
            /// </summary>
            public override int GetHashCode()
            {
                return ((((((EqualityComparer<int>.Default.GetHashCode(this.TopLeftX) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.TopLeftY)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.TopRightX)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.TopRightY)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.BottomRightX)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.BottomRightY)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.BottomLeftX)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.BottomLeftY);
            }

            public override bool Equals(object? obj)
            {
                return obj is ScreenQuad && this.Equals((ScreenQuad)obj);
            }

            public bool Equals(ScreenQuad other)
            {
                return EqualityComparer<int>.Default.Equals(this.TopLeftX, other.TopLeftX) && EqualityComparer<int>.Default.Equals(this.TopLeftY, other.TopLeftY) && EqualityComparer<int>.Default.Equals(this.TopRightX, other.TopRightX) && EqualityComparer<int>.Default.Equals(this.TopRightY, other.TopRightY) && EqualityComparer<int>.Default.Equals(this.BottomRightX, other.BottomRightX) && EqualityComparer<int>.Default.Equals(this.BottomRightY, other.BottomRightY) && EqualityComparer<int>.Default.Equals(this.BottomLeftX, other.BottomLeftX) && EqualityComparer<int>.Default.Equals(this.BottomLeftY, other.BottomLeftY);
            }

            public void GetCorners(out int tlX, out int tlY, out int trX, out int trY, out int brX, out int brY, out int blX, out int blY)
            {
                tlX = this.TopLeftX;
                tlY = this.TopLeftY;
                trX = this.TopRightX;
                trY = this.TopRightY;
                brX = this.BottomRightX;
                brY = this.BottomRightY;
                blX = this.BottomLeftX;
                blY = this.BottomLeftY;
            }
        }
        /// <summary>
        /// A tile position on a named map plus the resolved file id. Equality covers all four
        /// fields, while Key leaves out FileId, so two unequal cells can share a Key.
        /// </summary>
        public readonly struct MapCell : IEquatable<MapCell>
        {
            public string MapName { get; init; }
            public int TileX { get; init; }
            public int TileY { get; init; }
            public uint FileId { get; init; }

            public MapCell(
                string mapName,
                int tileX,
                int tileY,
                uint fileId)
            {
                MapName = mapName;
                TileX = tileX;
                TileY = tileY;
                FileId = fileId;
            }
            /// <summary>
            /// Example: "00001:4:9". It parses back through TryParseMapName only when MapName is
            /// exactly five characters.
            /// </summary>
            public string Key=>$"{MapName}:{TileX}:{TileY}";
            /// <summary>
            /// Throws KeyNotFoundException when FileId is not a ScreenTable key, for example on
            /// default(MapCell) with FileId 0.
            /// </summary>
            public ScreenQuad Screen=>ScreenTable[FileId];
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Board");
                sb.Append(" { ");
                PrintMembers(sb);
                sb.Append(' ');
                sb.Append('}');
                return sb.ToString();
            }

            private bool PrintMembers(StringBuilder sb)
            {
                sb.Append("Map = ");
                sb.Append((object)this.MapName);
                sb.Append(", Tx = ");
                sb.Append(this.TileX.ToString());
                sb.Append(", Ty = ");
                sb.Append(this.TileY.ToString());
                sb.Append(", File = ");
                sb.Append(this.FileId.ToString());
                sb.Append(", Id = ");
                sb.Append((object)this.Key);
                sb.Append(", Screen = ");
                // Goes through Screen, so ToString also throws for a FileId that is not in
                // ScreenTable.
                sb.Append(this.Screen.ToString());
                return true;
            }

            public static bool operator !=(MapCell left, MapCell right)
            {
                return !(left == right);
            }

            public static bool operator ==(MapCell left, MapCell right)
            {
                return left.Equals(right);
            }

            public override int GetHashCode()
            {
                return (((EqualityComparer<string>.Default.GetHashCode(this.MapName) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.TileX)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.TileY)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(this.FileId));
            }

            public override bool Equals(object? obj)
            {
                return obj is MapCell && this.Equals((MapCell)obj);
            }

            public bool Equals(MapCell other)
            {
                return EqualityComparer<string>.Default.Equals(this.MapName, other.MapName) && EqualityComparer<int>.Default.Equals(this.TileX, other.TileX) && EqualityComparer<int>.Default.Equals(this.TileY, other.TileY) && EqualityComparer<uint>.Default.Equals(this.FileId, other.FileId);
            }

            public void GetParts(out string mapName, out int tileX, out int tileY, out uint fileId)
            {
                mapName = this.MapName;
                tileX = this.TileX;
                tileY = this.TileY;
                fileId = this.FileId;
            }
        }
    }
}
