/*
 * Builds a seeded, procedural scene of glowing rectangular blocks, branching traces, dust dashes
 * and a background grid, and draws it at any time with a spline-driven camera and a cheap bloom.
 * Build runs once from the constructor and fills the polyline, spark and grid lists, each item
 * carrying its own start time. Render turns those lists into quads for the given time in a shared
 * vertex array, draws them into an offscreen scene target, and builds blurred downsampled copies.
 * It then restores the caller's render targets. DrawPostProcess composites those targets using the
 * time and camera cached by the last Render, so it must follow a successful Render.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace App.Region
{
    public sealed class GalaxyRenderer : IDisposable
    {
        /// <summary>
        /// Equals the time of the last camera key; after this EvaluateCamera holds the final pose.
        /// </summary>
        public const float Duration = 19.5f;
        static readonly Color CoreBlue = new Color(20, 170, 255), HighlightBlue = new Color(150, 235, 255);
        static readonly Color AccentOrange = new Color(255, 120, 20), HighlightOrange = new Color(255, 200, 120);
        readonly GraphicsDevice device;
        readonly BasicEffect effect;
        readonly SpriteBatch spriteBatch;
        readonly Texture2D pixel;
        readonly List<Polyline> polylines = new List<Polyline>();
        readonly List<Spark> sparks = new List<Spark>();
        readonly List<Polyline> gridLines = new List<Polyline>();
        /// <summary>
        /// Bloom chain: full size, then half, quarter, eighth and sixteenth, with a scratch target
        /// of equal size for each blurred level.
        /// </summary>
        RenderTarget2D sceneTarget, halfTarget, quarterTarget, quarterScratch, eighthTarget, eighthScratch, sixteenthTarget, sixteenthScratch;
        /// <summary>
        /// Each draw call covers at most this many quads; the index array is built for one batch
        /// and reused for every batch by shifting the vertex offset.
        /// </summary>
        const int MaxQuadsPerBatch = 16000;
        /// <summary>
        /// Not readonly because EnsureCapacity may replace it with a larger array; Render still
        /// draws it in MaxQuadsPerBatch slices.
        /// </summary>
        VertexPositionColor[] vertices = new VertexPositionColor[MaxQuadsPerBatch * 4];
        int quadCount;
        readonly short[] indices = new short[MaxQuadsPerBatch * 6];
        /// <summary>
        /// Reveal start times are StartDelay + distance / ExpansionRate, so something 26 units out
        /// appears at 0.8 + 4 = 4.8 s. ExpansionRate * 8 also gives the 52 degree field of view,
        /// and StartDelay is the smallest random block half-size.
        /// </summary>
        const float ExpansionRate = 6.5f, StartDelay = .8f;
        Vector3 cameraPosition, cameraTarget;
        /// <summary>
        /// -1 marks "no valid render", which makes DrawPostProcess draw nothing.
        /// </summary>
        float lastRenderTime = -1f;
        /// <summary>
        /// Each key is (time in seconds, look, eye); EvaluateCamera uses look as the camera
        /// position and eye as the point looked at.
        /// </summary>
        static readonly (float r, Vector3 look, Vector3 eye)[] CameraKeys =
        {
            (0, new(-7,11,-9), Vector3.Zero),
            (3.8f, new(1.5f,4.2f,2), new(2.5f,0,11)),
            (8.5f, new(4.5f,4,20), new(7.5f,0,29)),
            (13.5f, new(22,30,46), new(4,0,8)),
            (19.5f, new(30,72,66), Vector3.Zero)
        };
        public int QuadCount => quadCount;
        public GalaxyRenderer(GraphicsDevice graphicsDevice, int seed)
        {
            device = graphicsDevice;
            effect = new BasicEffect(graphicsDevice) { VertexColorEnabled=true, LightingEnabled=false, TextureEnabled=false, FogEnabled=true, FogColor=Vector3.Zero };
            spriteBatch = new SpriteBatch(graphicsDevice);
            // A 1x1 white texture, tinted by SpriteBatch to fill solid rectangles.
            pixel = new Texture2D(graphicsDevice, 1, 1); pixel.SetData(new[] { Color.White });
            for (int i = 0; i < MaxQuadsPerBatch; i++)
            {
                // Quad i uses vertices 4i..4i+3 as triangles (0,1,2) and (0,2,3), matching the
                // corner order written by EmitQuad and EmitGlow.
                int v = i * 4; indices[i * 6] = (short)v; indices[i * 6 + 1] = (short)(v + 1); indices[i * 6 + 2] = (short)(v + 2); indices[i * 6 + 3] = (short)v; indices[i * 6 + 4] = (short)(v + 2); indices[i * 6 + 5] = (short)(v + 3);
            }
            Build(seed);
        }
        void Build(int seed)
        {
            // A single generator drives the whole build, so the same seed and the same call order
            // reproduce the same scene.
            RandomState random; random.Generator = new Random(seed);
            // The only highlight block: an 8x8 square at the origin, revealed at StartDelay.
            List<(Vector2 min, Vector2 max, float start, bool highlight)> blocks = new List<(Vector2, Vector2, float, bool)> { (new Vector2(-4, -4), new Vector2(4, 4), StartDelay, true) };
            List<Color> colors = new List<Color> { CoreBlue };
            // Rejection sampling stops after 3000 tries or 120 blocks, whichever comes first.
            for (int attempt = 0; attempt < 3000 && blocks.Count < 120; attempt++)
            {
                // The square root spreads centres evenly by area over a disc of radius 78, not
                // bunched at the middle.
                float distance = 78 * MathF.Sqrt((float)random.Generator.NextDouble()), angle = RandomRange(0, MathF.PI * 2, ref random);
                // Centres and half-sizes snap to 0.5; half-sizes drawn from 0.8 to 2.8 round to
                // 1.0 through 3.0.
                Vector2 center = new Vector2(RoundToHalf(MathF.Cos(angle) * distance), RoundToHalf(MathF.Sin(angle) * distance)), halfSize = new Vector2(RoundToHalf(RandomRange(StartDelay, StartDelay + 2, ref random)), RoundToHalf(RandomRange(StartDelay, StartDelay + 2, ref random))), min = center - halfSize, max = center + halfSize;
                bool free = true;
                // The gap must be more than 9 from the highlight block and 4 from the others. With
                // the central block spanning -4..4, a candidate is rejected unless min.X >= 13,
                // max.X <= -13, or the same holds on Y.
                foreach (var other in blocks) { float margin = other.highlight ? 9 : 4; if (min.X < other.max.X + margin && max.X > other.min.X - margin && min.Y < other.max.Y + margin && max.Y > other.min.Y - margin) { free = false; break; } }
                // Start time grows with distance plus up to 0.3 s of jitter. Only blocks farther
                // than 22 from the origin can turn orange, with a 14% chance each.
                if (free) { blocks.Add((min, max, (StartDelay) + center.Length() / ExpansionRate + RandomRange(0, .3f, ref random), false)); colors.Add(center.Length() > 22 && random.Generator.NextDouble() < .14 ? AccentOrange : CoreBlue); }
            }
            for (int index = 0; index < blocks.Count; index++)
            {
                var block = blocks[index]; Color color = colors[index], glint = color == AccentOrange ? HighlightOrange : HighlightBlue; Vector2 size = block.max - block.min;
                // Outer frame in the bright glint colour. The inset is 18% (highlight) or 25% of
                // the shorter side; for the 8x8 block that is 1.44.
                AddRectangle(block.min, block.max, block.start, block.highlight ? .12f : .08f, glint); Vector2 inset = new Vector2(Math.Min(size.X, size.Y) * (block.highlight ? .18f : .25f));
                AddRectangle(block.min + inset, block.max - inset, block.start + .1f, .05f, color);
                // The highlight block gets a third, deeper frame and a 7 by 7 lattice of faint
                // lines at eighths of its inner span.
                if (block.highlight) { AddRectangle(block.min + inset * 1.8f, block.max - inset * 1.8f, block.start + .2f, .05f, CoreBlue); for (int step = 1; step < 8; step++) { float offset = MathHelper.Lerp(block.min.X + inset.X * 1.8f, block.max.X - inset.X * 1.8f, step / 8f); AddSegment(new Vector2(offset, block.min.Y + inset.Y * 1.8f), new Vector2(offset, block.max.Y - inset.Y * 1.8f), block.start + .3f, .025f, CoreBlue * .6f); AddSegment(new Vector2(block.min.X + inset.X * 1.8f, offset), new Vector2(block.max.X - inset.X * 1.8f, offset), block.start + .3f, .025f, CoreBlue * .6f); } }
                // Corner spark, lit when the block itself starts.
                sparks.Add(new Spark { Position = block.min + new Vector2(.35f), Radius = .12f, StartTime = block.start, Tint = glint });

                Vector2[] directions = { new(0, -1), new(1, 0), new(0, 1), new(-1, 0) };
                foreach (Vector2 direction in directions)
                {
                    // The tangent is the side's direction rotated 90 degrees. Span is the side
                    // length across which lanes are spread.
                    Vector2 tangent = new Vector2(-direction.Y, direction.X); float span = Math.Abs(Vector2.Dot(size, tangent)); float spacing = block.highlight ? .38f : .42f;
                    // Lanes per side = floor(span / spacing) - 1; a 4-unit side at 0.42 spacing
                    // gives 9 - 1 = 8.
                    int count = (int)(span / spacing) - 1; if (count < 1) continue;
                    // Midpoint of the side the traces leave from.
                    Vector2 edge = (block.min + block.max) / 2 + direction * (Math.Abs(Vector2.Dot(size, direction)) / 2);
                    for (int done = 0; done < count; )
                    {
                        // Lanes are handled in groups that share one shape. A group has 2..8 lanes
                        // (highlight) or 2..5, clipped to the lanes left.
                        int group = Math.Min(count - done, random.Generator.Next(2, block.highlight ? 9 : 6));
                        // On ordinary blocks a quarter of groups are skipped, leaving gaps along
                        // the edge.
                        if (!block.highlight && random.Generator.NextDouble() < .25) { done += group; continue; }
                        // Shape per group: a straight lead, a 45 degree diagonal toward one side,
                        // then a long straight tail. Pulsing is chosen for 80% of groups on the
                        // highlight block and 45% elsewhere.
                        float side = random.Generator.Next(2) == 0 ? -1 : 1; float lead = RandomRange(.3f, 1.4f, ref random), diagonal = RandomRange(.6f, block.highlight ? 7 : 4.5f, ref random), tail = block.highlight ? RandomRange(10, 32, ref random) : RandomRange(1.5f, 11f, ref random); bool pulsing = random.Generator.NextDouble() < (block.highlight ? .8 : .45); float start = block.start + .12f + RandomRange(0, .25f, ref random);
                        for (int lane = 0; lane < group; lane++)
                        {
                            // along centres the lanes on the side midpoint; with count 8 the lanes
                            // run from -3.5 to +3.5 spacings. stagger uses 0.4142 (sqrt 2 - 1),
                            // the mitre shift that keeps parallel lanes equally spaced through the
                            // 45 degree bend.
                            float along = (done + lane + 1 - (count + 1) / 2f) * spacing, stagger = (side > 0 ? group - 1 - lane : lane) * spacing * .4142f;
                            // The tail subtracts the same stagger that the lead adds, so every
                            // lane in a group ends at the same distance along direction.
                            Vector2 p0 = edge + tangent * along, p1 = p0 + direction * (lead + stagger), p2 = p1 + (direction + side * tangent) * diagonal, p3 = p2 + direction * (tail - stagger);
                            // Traces grow at 9 (highlight) or 7 units per second; pulse period is
                            // 0 unless the group pulses.
                            AddPolyline(new[] { p0, p1, p2, p3 }, start, block.highlight ? 9 : 7, block.highlight ? .085f : .065f, color, pulsing ? RandomRange(1.4f, 3.8f, ref random) : 0, RandomRange(0, 1, ref random));
                            // A spark at the trace's end, lit at EndTime, when growth finishes.
                            var last = polylines[polylines.Count - 1]; sparks.Add(new Spark { Position = p3, Radius = .13f, StartTime = last.EndTime, Tint = glint });
                        }
                        done += group;
                    }
                }
            }
            // 700 tries; points inside the central 12x12 square are dropped, so fewer dashes
            // result.
            for (int dust = 0; dust < 700; dust++)
            {
                float distance = 80 * MathF.Sqrt((float)random.Generator.NextDouble()), angle = RandomRange(0, MathF.PI * 2, ref random);
                Vector2 position = new Vector2(MathF.Cos(angle) * distance, MathF.Sin(angle) * distance); if (Math.Abs(position.X) < 6 && Math.Abs(position.Y) < 6) continue;
                // Each dash is 0.64 by 0.32, horizontal or vertical at random, and is revealed by
                // the same outward wave as the blocks.
                Vector2 halfSize = random.Generator.Next(2) == 0 ? new Vector2(.32f, .16f) : new Vector2(.16f, .32f); float start = (StartDelay) + distance / ExpansionRate + RandomRange(0, .4f, ref random);
                AddRectangle(position - halfSize, position + halfSize, start, .035f, CoreBlue * .8f);
            }
            // 85 lines each way, 2 units apart, covering -84..84. Start time 0 and speed 0 make
            // them fully visible from the first frame.
            for (int line = -42; line <= 42; line++)
            {
                float offset = line * 2; gridLines.Add(CreatePolyline(new[] { new Vector2(offset, -84), new Vector2(offset, 84) }, 0, 0, .03f, new Color(0, 40, 70), 0, 0));
                gridLines.Add(CreatePolyline(new[] { new Vector2(-84, offset), new Vector2(84, offset) }, 0, 0, .03f, new Color(0, 40, 70), 0, 0));
            }
        }
        /// <summary>
        /// Entry i is the path length up to point i, starting at 0; a 4x2 rectangle gives 0, 4, 6,
        /// 10, 12. Polyline.Length reads the last entry.
        /// </summary>
        static Polyline CreatePolyline(Vector2[] points, float startTime, float speed, float width, Color color, float pulsePeriod, float pulsePhase)
        {
            float[] lengths = new float[points.Length];
            for (int i = 1; i < points.Length; i++) lengths[i] = lengths[i - 1] + Vector2.Distance(points[i - 1], points[i]);
            return new Polyline { Points = points, CumulativeLengths = lengths, StartTime = startTime, Speed = speed, Width = width, Color = color, PulsePeriod = pulsePeriod, PulsePhase = pulsePhase };
        }
        void AddPolyline(Vector2[] points, float startTime, float speed, float width, Color color, float pulsePeriod, float pulsePhase) { polylines.Add(CreatePolyline(points, startTime, speed, width, color, pulsePeriod, pulsePhase)); }
        void AddSegment(Vector2 from, Vector2 to, float startTime, float width, Color color) { AddPolyline(new[] { from, to }, startTime, 0, width, color, 0, 0); }
        /// <summary>
        /// Closed outline of five points that returns to min.
        /// </summary>
        void AddRectangle(Vector2 min, Vector2 max, float startTime, float width, Color color) { AddPolyline(new[] { min, new Vector2(max.X, min.Y), max, new Vector2(min.X, max.Y), min }, startTime, 0, width, color, 0, 0); }
        /// <summary>
        /// Maps 2D (x, y) onto the 3D ground plane as (x, 0, y). Both ends are pushed out by half
        /// the width, so joined segments overlap at corners. Near-zero-length segments are skipped
        /// because their direction cannot be normalised.
        /// </summary>
        void EmitQuad(Vector2 from, Vector2 to, float width, Color color)
        {
            Vector2 direction = to - from; float length = direction.Length(); if (length < .0001f) return; direction /= length;
            Vector2 normal = new Vector2(-direction.Y, direction.X) * (width * .5f); from -= direction * (width * .5f); to += direction * (width * .5f); EnsureCapacity();
            int vertex = quadCount * 4;
            vertices[vertex] = new VertexPositionColor(new Vector3(from.X - normal.X, 0, from.Y - normal.Y), color);
            vertices[vertex + 1] = new VertexPositionColor(new Vector3(to.X - normal.X, 0, to.Y - normal.Y), color);
            vertices[vertex + 2] = new VertexPositionColor(new Vector3(to.X + normal.X, 0, to.Y + normal.Y), color);
            vertices[vertex + 3] = new VertexPositionColor(new Vector3(from.X + normal.X, 0, from.Y + normal.Y), color);
            quadCount++;
        }
        /// <summary>
        /// Adds one quad per side that fades from the colour at the line's edge to transparent,
        /// glow units farther out. With additive blending the transparent edge adds nothing.
        /// </summary>
        void EmitGlow(Vector2 from, Vector2 to, float width, float glow, Color color)
        {
            Vector2 direction = to - from; float length = direction.Length(); if (length < .0001f) return; direction /= length;
            Vector2 normal = new Vector2(-direction.Y, direction.X); from -= direction * (width * .5f); to += direction * (width * .5f);
            for (int side = -1; side <= 1; side += 2)
            {
                Vector2 inner = normal * (side * width * .5f), outer = normal * (side * (width * .5f + glow)); EnsureCapacity(); int vertex = quadCount * 4;
                vertices[vertex] = new VertexPositionColor(new Vector3(from.X + inner.X, 0, from.Y + inner.Y), color);
                vertices[vertex + 1] = new VertexPositionColor(new Vector3(to.X + inner.X, 0, to.Y + inner.Y), color);
                vertices[vertex + 2] = new VertexPositionColor(new Vector3(to.X + outer.X, 0, to.Y + outer.Y), Color.Transparent);
                vertices[vertex + 3] = new VertexPositionColor(new Vector3(from.X + outer.X, 0, from.Y + outer.Y), Color.Transparent);
                quadCount++;
            }
        }
        /// <summary>
        /// The glow uses the line colour at 45% strength.
        /// </summary>
        void EmitLine(Vector2 from, Vector2 to, float width, Color color, float glow) { EmitQuad(from, to, width, color); if (glow > 0) EmitGlow(from, to, width, glow, color * .45f); }
        /// <summary>
        /// EmitQuad adds half the width to each end, so the result spans 4 x radius along X and 2 x
        /// radius across.
        /// </summary>
        void EmitDot(Vector2 center, float radius, Color color) { EmitQuad(center - new Vector2(radius, 0), center + new Vector2(radius, 0), radius * 2, color); }

        /// <summary>
        /// Doubles storage when the next quad would not fit. The index array does not grow, because
        /// Render draws in fixed-size slices.
        /// </summary>
        void EnsureCapacity() { if ((quadCount + 1) * 4 <= vertices.Length) return; Array.Resize(ref vertices, vertices.Length * 2); }
        /// <summary>
        /// Flash decays as exp(-2.2 * age), with no flash before age 0. At age 0 the colour is 80%
        /// of the way to white and scaled by min(1, 1.52 * brightness); long after, the scale
        /// settles at 0.62 * brightness.
        /// </summary>
        static Color FlashColor(Color color, float age, float brightness) { float flash = age < 0 ? 0 : MathF.Exp(-age * 2.2f); return Color.Lerp(color, Color.White, flash * .8f) * Math.Min(1, (.62f + flash * .9f) * brightness); }
        void PointAt(Polyline polyline, float distance, out Vector2 point)
        {
            // Finds the first segment whose cumulative length reaches distance and interpolates
            // inside it; the Max guard avoids dividing by zero on zero-length segments.
            for (int i = 1; i < polyline.Points.Length; i++) if (distance <= polyline.CumulativeLengths[i]) { float t = (distance - polyline.CumulativeLengths[i - 1]) / Math.Max(.0001f, polyline.CumulativeLengths[i] - polyline.CumulativeLengths[i - 1]); point = Vector2.Lerp(polyline.Points[i - 1], polyline.Points[i], t); return; }
            // Distances past the end clamp to the last point.
            point = polyline.Points[polyline.Points.Length - 1];
        }
        void DrawPolyline(Polyline polyline, float time, float brightness, float widthScale = 1)
        {
            // Nothing is shown before StartTime.
            if (time < polyline.StartTime) return;
            // Zero speed shows the full length at once; otherwise the visible length grows with
            // elapsed time up to the full length.
            float drawn = polyline.Speed <= 0 ? polyline.Length : Math.Min(polyline.Length, (time - polyline.StartTime) * polyline.Speed);
            // The flash is timed from StartTime for static lines and from EndTime for growing
            // ones, so traces flare when they complete.
            Color color = FlashColor(polyline.Color, time - (polyline.Speed <= 0 ? polyline.StartTime : polyline.EndTime), brightness);
            // While still growing, a trace uses a half blend toward HighlightBlue instead of the
            // flash colour.
            if (polyline.Speed > 0 && drawn < polyline.Length) color = Color.Lerp(polyline.Color, HighlightBlue, .5f) * Math.Min(1, .9f * brightness);
            for (int i = 1; i < polyline.Points.Length; i++)
            {
                // Segments wholly beyond the drawn length end the loop; the partial segment is cut
                // with t below.
                if (polyline.CumulativeLengths[i - 1] >= drawn) break;
                float t = (Math.Min(drawn, polyline.CumulativeLengths[i]) - polyline.CumulativeLengths[i - 1]) / Math.Max(.0001f, polyline.CumulativeLengths[i] - polyline.CumulativeLengths[i - 1]);
                EmitLine(polyline.Points[i - 1], Vector2.Lerp(polyline.Points[i - 1], polyline.Points[i], t), polyline.Width * widthScale, color, polyline.Width * 3.5f * widthScale);
            }
            // A growing trace shows a white head with a glow; otherwise a pulsing trace shows a
            // travelling highlight.
            if (polyline.Speed > 0 && drawn < polyline.Length) { PointAt(polyline, drawn, out Vector2 head); EmitDot(head, polyline.Width * 1.6f, Color.White); EmitGlow(head - new Vector2(polyline.Width * 1.6f, 0), head + new Vector2(polyline.Width * 1.6f, 0), polyline.Width * 3.2f, polyline.Width * 6, HighlightBlue); }
            else if (polyline.PulsePeriod > 0)
            {
                // The cycle fraction maps to -1.1 .. Length + 1.1, so a 1.1-long white dash slides
                // in before the start and out past the end. With Length 10 and fraction 0.5, pulse
                // = 0.5 * 12.2 - 1.1 = 5.0, lighting 5.0 to 6.1.
                float pulse = (((time - polyline.EndTime) / polyline.PulsePeriod + polyline.PulsePhase) % 1) * (polyline.Length + 2.2f) - 1.1f;
                for (int i = 1; i < polyline.Points.Length; i++)
                {
                    // Clips the dash to this segment and skips segments it does not touch.
                    float from = Math.Max(pulse, polyline.CumulativeLengths[i - 1]), to = Math.Min(pulse + 1.1f, polyline.CumulativeLengths[i]); if (to <= from) continue;
                    PointAt(polyline, from, out Vector2 start); PointAt(polyline, to, out Vector2 end); EmitLine(start, end, polyline.Width * 1.5f, Color.White * Math.Min(1, brightness), polyline.Width * 6);
                }
            }
        }
        static void EvaluateCamera(float time, out Vector3 position, out Vector3 target)
        {
            // Clamps time to the key range and finds the segment [key, key+1]; the loop bound
            // keeps key+1 a valid index.
            time = Math.Clamp(time, 0, CameraKeys[CameraKeys.Length - 1].r); int key = 0; for (; key < CameraKeys.Length - 2 && time > CameraKeys[key + 1].r; key++) { }
            // At time 6, key is 1 (3.8..8.5) and t = 2.2 / 4.7, about 0.47.
            float t = (time - CameraKeys[key].r) / (CameraKeys[key + 1].r - CameraKeys[key].r);
            // Missing neighbours at either end repeat the end key, so Catmull-Rom still passes
            // through every key.
            var k0 = CameraKeys[Math.Max(0, key - 1)]; var k1 = CameraKeys[key]; var k2 = CameraKeys[key + 1]; var k3 = CameraKeys[Math.Min(CameraKeys.Length - 1, key + 2)];
            position = Vector3.CatmullRom(k0.look, k1.look, k2.look, k3.look, t); target = Vector3.CatmullRom(k0.eye, k1.eye, k2.eye, k3.eye, t);
        }
        /// <summary>
        /// 0 below from, 1 above to, linear in between.
        /// </summary>
        static float LinearStep(float value, float from, float to) => value <= from ? 0 : value >= to ? 1 : (value - from) / (to - from);
        static float RandomRange(float min, float max, ref RandomState random) => min + (float)random.Generator.NextDouble() * (max - min);
        internal static float RoundToHalf(float value) => MathF.Round(value * 2) / 2;
        /// <summary>
        /// Wraps the Random so helpers can share the single generator via ref.
        /// </summary>
        struct RandomState { public Random Generator; }

        public void Render(float time, int width, int height)
        {
            // Reset first so that skipping a too-small frame also disables DrawPostProcess.
            lastRenderTime = -1; if (width < 8 || height < 8) return;
            // The caller's targets and viewport are saved here and restored at the end, because
            // the passes below switch targets.
            var previousTargets = device.GetRenderTargets(); var previousViewport = device.Viewport; EnsureTargets(width, height); quadCount = 0;
            // Brightness rises from 1 to 1.8 between 15.2 and 16.2 s.
            float brightness = 1 + LinearStep(time, 15.2f, 16.2f) * .8f;
            // The grid uses brightness 1, so it is excluded from the late boost.
            foreach (Polyline gridLine in gridLines) DrawPolyline(gridLine, time, 1, 1);
            foreach (Polyline polyline in polylines) DrawPolyline(polyline, time, brightness);
            // Each spark is a 35% halo at 1.7 x radius under a full-strength core.
            foreach (Spark spark in sparks) { if (time < spark.StartTime) continue; Color color = FlashColor(spark.Tint, time - spark.StartTime, brightness); EmitDot(spark.Position, spark.Radius * 1.7f, color * .35f); EmitDot(spark.Position, spark.Radius, color); }
            // From 15.4 s, a ring expands at 46 units per second and fades out over 3.2 s while
            // widening. At 1 s it has radius 46, fade 0.69 and width 0.75.
            float wave = time - 15.4f; if (wave > 0) { float radius = wave * 46, fade = Math.Max(0, 1 - wave / 3.2f); const int segments = 160; for (int i = 0; i < segments; i++) { float a0 = i * MathF.PI * 2 / segments, a1 = (i + 1) * MathF.PI * 2 / segments; Vector2 p0 = new Vector2(MathF.Cos(a0), MathF.Sin(a0)), p1 = new Vector2(MathF.Cos(a1), MathF.Sin(a1)); EmitLine(p0 * radius, p1 * radius, 0.45f + wave * .3f, Color.White * fade, 2.5f + wave * 2); } }
            // Cached so DrawPostProcess can project the horizon with this frame's camera.
            EvaluateCamera(time, out Vector3 position, out Vector3 target); cameraPosition = position; cameraTarget = target;
            effect.View = Matrix.CreateLookAt(position, target, Vector3.Up);
            effect.Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(ExpansionRate * 8), (float)width / height, .1f, 600);
            // Fog range grows with camera height, so the scene stays visible as the camera rises.
            // At height 4, fog runs from 13.6 to 63.8.
            effect.World = Matrix.Identity; effect.FogStart = 10 + position.Y * .9f; effect.FogEnd = effect.FogStart + 45 + position.Y * 1.3f;
            // Additive blending with no depth test makes draw order irrelevant; culling is off
            // because quad winding varies with segment direction.
            device.SetRenderTarget(sceneTarget); device.Clear(Color.Black); device.BlendState = BlendState.Additive; device.DepthStencilState = DepthStencilState.None; device.RasterizerState = RasterizerState.CullNone;
            // Each slice passes vertex offset start*4, so the shared indices 0..count*4-1 address
            // that slice.
            foreach (EffectPass pass in effect.CurrentTechnique.Passes) { pass.Apply(); for (int start = 0; start < quadCount; start += MaxQuadsPerBatch) { int count = Math.Min(MaxQuadsPerBatch, quadCount - start); device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, vertices, start * 4, count * 4, indices, 0, count * 2); } }
            // Two and three additive copies brighten each downsample step; blurring the smallest
            // level twice gives the widest halo.
            Downsample(sceneTarget, halfTarget, 2); Downsample(halfTarget, quarterTarget, 2); Blur(quarterTarget, quarterScratch); Downsample(quarterTarget, eighthTarget, 3); Blur(eighthTarget, eighthScratch); Downsample(eighthTarget, sixteenthTarget, 3); Blur(sixteenthTarget, sixteenthScratch); Blur(sixteenthTarget, sixteenthScratch);
            if (previousTargets.Length > 0) device.SetRenderTargets(previousTargets); else device.SetRenderTarget(null);
            device.Viewport = previousViewport; lastRenderTime = time;
        }
        /// <summary>
        /// Draws onto whatever target is current, using the time and camera saved by the last
        /// Render.
        /// </summary>
        public void DrawPostProcess(int width, int height, float opacity)
        {
            if (lastRenderTime < 0 || opacity <= 0 || sceneTarget == null) return; float time = lastRenderTime; var position = cameraPosition; var target = cameraTarget;
            // Zero before 15.4 s. It starts at about 0.67 of full, peaks at 15.5 s and fades to 0
            // by 17.2 s.
            float flash = time < 15.4f ? 0 : (1 - LinearStep(time, 15.4f, 17.2f)) * LinearStep(time, 15.2f, 15.5f);
            var bounds = new Rectangle(0, 0, width, height); spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
            // A black backdrop that fades in over the first 0.9 s.
            spriteBatch.Draw(pixel, bounds, Color.Black * (opacity * LinearStep(time, 0, .9f))); spriteBatch.End();
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Additive, SamplerState.LinearClamp);

            Vector3 forward = target - position; forward.Y = 0;
            // Projects a ground point 80% of the fog distance ahead to find the horizon. If it
            // lies in front of the camera (depth between 0 and 1), dark blue stripes are drawn 38%
            // of the height above it and 8% below, fading quadratically away from it; the ratio
            // rescales viewport rows to the given height.
            if (forward.LengthSquared() > 1e-4f) { forward.Normalize(); Vector3 horizon = device.Viewport.Project(new Vector3(position.X, 0, position.Z) + forward * (effect.FogEnd * .8f), effect.Projection, effect.View, Matrix.Identity); if (horizon.Z > 0f && horizon.Z < 1f) { float center = horizon.Y * ((float)height / device.Viewport.Height), above = height * .38f, below = height * .08f, line = Math.Max(2, height / 240f), strength = opacity * LinearStep(time, .2f, 1.6f); for (float y = center - above; y < center + below; y += line) { float t = y < center ? (center - y) / above : (y - center) / below, falloff = (1 - t) * (1 - t) * .75f; spriteBatch.Draw(pixel, new Rectangle(0, (int)y, width, (int)line + 1), new Color(4, 24, 52) * (falloff * strength)); } } }
            // The sharp scene plus the eighth and sixteenth bloom layers at 35% and 50%, all
            // fading in between 0.2 and 1.6 s.
            float alpha = LinearStep(time, .2f, 1.6f) * opacity; spriteBatch.Draw(sceneTarget, bounds, Color.White * alpha); spriteBatch.Draw(eighthTarget, bounds, Color.White * (.35f * alpha)); spriteBatch.Draw(sixteenthTarget, bounds, Color.White * (.5f * alpha));
            if (flash > 0) spriteBatch.Draw(pixel, bounds, new Color(120, 200, 255) * (.35f * flash * opacity));
            spriteBatch.End();
        }
        /// <summary>
        /// Stretches source over the whole destination; each extra additive copy adds the same
        /// brightness again.
        /// </summary>
        void Downsample(RenderTarget2D source, RenderTarget2D destination, int copies = 1)
        {
            device.SetRenderTarget(destination); device.Clear(Color.Black); spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Additive, SamplerState.LinearClamp);
            for (int i = 0; i < copies; i++) spriteBatch.Draw(source, new Rectangle(0, 0, destination.Width, destination.Height), Color.White);
            spriteBatch.End();
        }

        /// <summary>
        /// An axis-aligned pass into scratch, then a diagonal pass back into target. Each pass adds
        /// four taps at 30%, a 1.2 gain.
        /// </summary>
        void Blur(RenderTarget2D target, RenderTarget2D scratch) { BlurPass(target, scratch, new Vector2(1.5f, 0), new Vector2(0, 1.5f)); BlurPass(scratch, target, new Vector2(1.5f, 1.5f), new Vector2(1.5f, -1.5f)); }
        void EnsureTargets(int width, int height)
        {
            // Targets are recreated only when the output size changes.
            if (sceneTarget != null && sceneTarget.Width == width && sceneTarget.Height == height) return; DisposeTargets();
            // Integer division can reach 0 for small sizes; CreateTarget raises every dimension to
            // at least 1.
            sceneTarget = CreateTarget(width, height); halfTarget = CreateTarget(width / 2, height / 2); quarterTarget = CreateTarget(width / 4, height / 4); quarterScratch = CreateTarget(width / 4, height / 4);
            eighthTarget = CreateTarget(width / 8, height / 8); eighthScratch = CreateTarget(width / 8, height / 8); sixteenthTarget = CreateTarget(width / 16, height / 16); sixteenthScratch = CreateTarget(width / 16, height / 16);
        }
        void BlurPass(RenderTarget2D source, RenderTarget2D destination, Vector2 offsetA, Vector2 offsetB)
        {
            device.SetRenderTarget(destination); device.Clear(Color.Black); spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Additive, SamplerState.LinearClamp);
            Color tint = Color.White * .3f; spriteBatch.Draw(source, offsetA, tint); spriteBatch.Draw(source, -offsetA, tint); spriteBatch.Draw(source, offsetB, tint); spriteBatch.Draw(source, -offsetB, tint); spriteBatch.End();
        }
        RenderTarget2D CreateTarget(int width, int height) => new RenderTarget2D(device, Math.Max(1, width), Math.Max(1, height), false, SurfaceFormat.Color, DepthFormat.None);
        /// <summary>
        /// Fields are nulled after disposal so EnsureTargets will rebuild them.
        /// </summary>
        void DisposeTargets() { foreach (var target in new[] { sceneTarget, halfTarget, quarterTarget, quarterScratch, eighthTarget, eighthScratch, sixteenthTarget, sixteenthScratch }) target?.Dispose(); sceneTarget = halfTarget = quarterTarget = quarterScratch = eighthTarget = eighthScratch = sixteenthTarget = sixteenthScratch = null; }
        public void Dispose() { DisposeTargets(); effect.Dispose(); spriteBatch.Dispose(); pixel.Dispose(); }
        /// <summary>
        /// Length needs at least one point. EndTime is when a growing line finishes; for static
        /// lines it equals StartTime.
        /// </summary>
        sealed class Polyline { public Vector2[] Points = Array.Empty<Vector2>(); public float[] CumulativeLengths = Array.Empty<float>(); public float StartTime, Speed, Width; public Color Color; public float PulsePeriod, PulsePhase; public float Length => CumulativeLengths[CumulativeLengths.Length - 1]; public float EndTime => Speed <= 0 ? StartTime : StartTime + Length / Speed; }
        struct Spark { public Vector2 Position; public float Radius, StartTime; public Color Tint; }
    }
}
