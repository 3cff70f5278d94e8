/*
 * Moves one actor over a grid of 32-unit tiles, tracking both a logical tile (TileX, TileY) and a
 * continuous WorldPosition. Advance is the per-frame entry point and picks one of two modes. One
 * mode takes single-tile steps driven by input or by a greedy heading toward target. The other
 * follows a list of tiles that MoveToTile builds through an A* search plus corner smoothing. The
 * modes share target, path, pathIndex, nextX/nextY and the stepping and followingPath flags, which
 * Place, CancelMove, StopMovement and FinishPath reset, and both judge passability through
 * IBounds.Covers filtered by IgnoreBlocking, InvertPassability and UseCustomBlock.
 */
namespace MapData;

/// <summary>
/// 타일 격자(한 칸 32) 위에서 한 칸씩, 또는 A* 경로를 따라 이동하는 이동기입니다.
/// </summary>
public sealed class PathMover
{
    /// <summary>
    /// Units moved per unit of deltaTime. Both modes spend MoveSpeed * deltaTime as a distance
    /// budget each frame.
    /// </summary>
    public float MoveSpeed = 88.888885f;
    public Phase Facing;
    public bool IgnoreBlocking, InvertPassability, UseCustomBlock;
    public Func<int, int, bool>? CustomBlockPredicate;
    public int TileX { get; private set; }
    public int TileY { get; private set; }
    /// <summary>
    /// While a step or path is active, this reports nextX, the tile being entered, instead of the
    /// tile last confirmed.
    /// </summary>
    public int DisplayTileX => !stepping && !followingPath ? TileX : nextX;
    public int DisplayTileY => !stepping && !followingPath ? TileY : nextY;
    /// <summary>
    /// During path following this is the tile the mover is heading to; otherwise it equals
    /// DisplayTileX.
    /// </summary>
    public int NextTileX => !followingPath || pathIndex >= path.Count ? DisplayTileX : path[pathIndex].Item1;
    public int NextTileY => !followingPath || pathIndex >= path.Count ? DisplayTileY : path[pathIndex].Item2;
    public int OffsetX { get; private set; }
    public int OffsetY { get; private set; }
    public System.Numerics.Vector2 WorldPosition { get; private set; }
    /// <summary>
    /// Null when there is no destination. AdvanceStep and FinishPath clear it on arrival, and
    /// TryBeginStep clears it when no step toward it is possible.
    /// </summary>
    private (int, int)? target;
    /// <summary>
    /// Holds the tiles still to visit, excluding the tile the search started from; pathIndex marks
    /// the next one.
    /// </summary>
    private readonly List<(int, int)> path = new();
    private int pathIndex;
    private bool stepping;
    private bool followingPath;
    private int nextX;
    private int nextY;
    /// <summary>
    /// Fraction from 0 to 1 of the current single-tile step.
    /// </summary>
    private float progress;
    /// <summary>
    /// Offset from the tile center at the moment a step began. It fades out over the step so the
    /// mover does not jump.
    /// </summary>
    private System.Numerics.Vector2 startOffset;
    /// <summary>
    /// Caps A* expansions; exceeding the cap leaves path empty.
    /// </summary>
    private const int MaxSearchNodes = 6000;
    public bool IsMoving => stepping || followingPath;

    public System.Numerics.Vector2? TargetWorldPosition
        => target is (int x, int y) ? TileCenter(x, y) : null;

    public static System.Numerics.Vector2 TileCenter(int x, int y)
        => new((x + 0.5f) * 32f, (y + 0.5f) * 32f);

    /// <summary>
    /// Teleports to a tile and clears step, path, target and progress, so the next Advance starts
    /// from rest at the tile center.
    /// </summary>
    public void Place(int x, int y)
    {
        TileX = x;
        TileY = y;
        nextX = x;
        nextY = y;
        stepping = false;
        followingPath = false;
        target = null;
        progress = 0f;
        path.Clear();
        pathIndex = 0;
        WorldPosition = TileCenter(x, y);
    }

    /// <summary>
    /// Floors world coordinates into tiles, so -5 maps to tile -1 and 63.9 maps to tile 1.
    /// </summary>
    public void MoveToPosition(System.Numerics.Vector2 position, IBounds? map = null) => MoveToTile(
        (int)MathF.Floor(position.X / 32f),
        (int)MathF.Floor(position.Y / 32f),
        map);

    /// <summary>
    /// 목표 칸으로 이동을 요청합니다. <paramref name="map"/>(지도)가 주어지면,
    /// 막힌 칸을 우회하는 A* 경로(탐색 최대 6000칸)를 작성해 그 경로의 순서로 이동합니다.
    /// </summary>
    public void MoveToTile(int x, int y, IBounds? map = null)
    {
        (int, int)? resumeFrom = null;
        // When a path is interrupted between tiles, the new search starts from the next path node
        // if that node lies toward the new target (dot product not negative), and otherwise from
        // the last confirmed tile. This keeps the mover from reversing to its old tile when the
        // next node is already on the way.
        if (followingPath && pathIndex < path.Count && WorldPosition != TileCenter(TileX, TileY))
        {
            var next = path[pathIndex];
            var toNext = TileCenter(next.Item1, next.Item2) - WorldPosition;
            var toTarget = TileCenter(x, y) - WorldPosition;
            resumeFrom = System.Numerics.Vector2.Dot(toNext, toTarget) >= 0f ? next : (TileX, TileY);
        }
        target = (x, y);
        path.Clear();
        pathIndex = 0;
        followingPath = false;
        // Without a map only target is set, and Advance then steps greedily toward it through
        // TryBeginStep.
        if (map is null)
        {
            return;
        }

        (int, int) start;
        if (resumeFrom.HasValue)
        {
            start = resumeFrom.GetValueOrDefault();
        }
        else
        {
            // If the search fails, path stays empty while target remains, so Advance falls back to
            // greedy stepping.
            BuildPath(map, x, y);
            return;
        }

        // BuildPath searches from TileX/TileY, so they are swapped to the resume tile for the
        // search and restored afterwards. The logical tile must not change until FollowPath
        // actually reaches a node.
        var savedX = TileX;
        var savedY = TileY;
        TileX = start.Item1;
        TileY = start.Item2;
        BuildPath(map, x, y);
        TileX = savedX;
        TileY = savedY;
        // The resume tile goes first so the mover finishes moving onto it before following the new
        // route.
        path.Insert(0, (start.Item1, start.Item2));
        if (start.Item1 != x || start.Item2 != y)
        {
            // Only the inserted tile remains, meaning no route was found from it. Target is
            // narrowed to that tile so the mover settles there.
            if (path.Count == 1)
            {
                target = (start.Item1, start.Item2);
            }
        }
    }

    /// <summary>진행 중인 경로와 목표를 취소합니다.</summary>
    public void CancelMove()
    {
        target = null;
        path.Clear();
        pathIndex = 0;
        followingPath = false;
    }

    /// <summary>목표가 없거나 목표가 해당 칸이면 true입니다.</summary>
    public bool IsAtTarget(int x, int y)
        => target is (int targetX, int targetY) ? targetX == x && targetY == y : true;

    /// <summary>이동을 멈춥니다. 한 칸 이동이 절반 이상 진행됐으면 다음 칸으로 확정합니다.</summary>
    public void StopMovement()
    {
        // A step that is halfway or further along commits the destination tile; a shorter one
        // keeps the old tile. WorldPosition is left where it was.
        if (stepping && progress >= 0.5f)
        {
            TileX = nextX;
            TileY = nextY;
        }
        stepping = false;
        followingPath = false;
        target = null;
        progress = 0f;
        path.Clear();
        pathIndex = 0;
    }

    public void Advance(float deltaTime, IBounds? map, int inputX, int inputY)
    {
        // Input overrides and discards any path. A step already in progress still finishes before
        // the new direction applies, because TryBeginStep runs only between steps.
        if (inputX != 0 || inputY != 0)
        {
            path.Clear();
            pathIndex = 0;
            AdvanceStep(deltaTime, map, inputX, inputY);
            return;
        }
        // A path is followed only while a target is also set.
        if (pathIndex < path.Count && target.HasValue)
        {
            FollowPath(deltaTime);
            return;
        }
        AdvanceStep(deltaTime, map, 0, 0);
    }

    private void AdvanceStep(float deltaTime, IBounds? map, int inputX, int inputY)
    {
        var budget = MoveSpeed * deltaTime;
        // One frame can cross several tiles. Example: with progress 0 and a budget of 48, the
        // 32-unit step finishes and 16 units remain, which start the next step and leave it at
        // progress 0.5.
        while (budget > 0f)
        {
            if (!stepping && !TryBeginStep(map, inputX, inputY))
            {
                break;
            }
            var remaining = (1f - progress) * 32f;
            if (budget >= remaining)
            {
                budget -= remaining;
                TileX = nextX;
                TileY = nextY;
                stepping = false;
                progress = 0f;
                WorldPosition = TileCenter(TileX, TileY);
                // Greedy stepping drops target once its tile is reached.
                if (target is (int reachedX, int reachedY) && reachedX == TileX && reachedY == TileY) { target = null; }
            }
            else
            {
                progress += budget / 32f;
                budget = 0f;
                var from = TileCenter(TileX, TileY);
                var to = TileCenter(nextX, nextY);
                // At progress 0 the position is where the step began (the center plus
                // startOffset). At progress 1 the offset has faded and the position is the
                // destination center.
                WorldPosition = from + (to - from) * progress + startOffset * (1f - progress);
            }
        }
    }

    private void FollowPath(float deltaTime)
    {
        followingPath = true;
        stepping = false;
        var budget = MoveSpeed * deltaTime;
        var guard = 0;
        // The 0.0001 threshold stops float leftovers from looping, and guard bounds the loop at
        // 4096 iterations.
        while (budget > 0.0001f && pathIndex < path.Count && guard++ < 4096)
        {
            var node = path[pathIndex];
            var center = TileCenter(node.Item1, node.Item2);
            var dx = center.X - WorldPosition.X;
            var dy = center.Y - WorldPosition.Y;
            // Uses the larger axis distance, so a diagonal move covers both axes at the axis
            // speed. Example: dx 32 and dy 32 give a distance of 32; with a budget of 16 the ratio
            // is 0.5, and the mover advances 16 on each axis.
            var distance = MathF.Max(MathF.Abs(dx), MathF.Abs(dy));
            var stepX = node.Item1 - TileX;
            var stepY = node.Item2 - TileY;
            // A node equal to the logical tile, such as the inserted resume tile, has no tile
            // delta. Facing then uses the pixel direction toward its center instead.
            if (stepX == 0 && stepY == 0)
            {
                stepX = Math.Sign(dx);
                stepY = Math.Sign(dy);
            }
            if (distance <= budget)
            {
                WorldPosition = center;
                budget -= distance;
                TileX = node.Item1;
                TileY = node.Item2;
                SetFacing(stepX, stepY);
                // nextX/nextY follow the reached node so that DisplayTileX reports it while
                // following continues.
                nextX = TileX;
                nextY = TileY;
                pathIndex++;
            }
            else
            {
                var ratio = budget / distance;
                WorldPosition = new System.Numerics.Vector2(WorldPosition.X + dx * ratio, WorldPosition.Y + dy * ratio);
                budget = 0f;
                SetFacing(stepX, stepY);
            }
        }
        if (pathIndex >= path.Count)
        {
            FinishPath();
        }
    }

    private void SetFacing(int dx, int dy)
    {
        if (dx == 0 && dy == 0)
        {
            return;
        }
        OffsetX = dx;
        OffsetY = dy;
        // The horizontal direction wins on diagonals. dx > 0 gives Phase.Failed and dx < 0 gives
        // Phase.Ready; otherwise dy > 0 gives Phase.Initial and dy < 0 gives Phase.Loading.
        // TryStartStep uses the same mapping.
        Facing = dx != 0 ? dx > 0 ? Phase.Failed : Phase.Ready : dy > 0 ? Phase.Initial : Phase.Loading;
    }

    private void FinishPath()
    {
        // Ends on the last node's center, then clears both movement modes and the target.
        if (path.Count > 0)
        {
            var last = path[^1];
            TileX = last.Item1;
            TileY = last.Item2;
            WorldPosition = TileCenter(last.Item1, last.Item2);
        }
        stepping = false;
        followingPath = false;
        target = null;
        path.Clear();
        pathIndex = 0;
    }

    /// <summary>
    /// 입력 방향 또는 목표 방향으로 한 칸 이동을 시작할 수 있으면 시작합니다.
    /// 대각선이 막히면 가로·세로 한 축 방향을 차례로 시도합니다.
    /// </summary>
    private bool TryBeginStep(IBounds? map, int dx, int dy)
    {
        if (dx != 0 || dy != 0)
        {
            target = null;
            path.Clear();
            pathIndex = 0;
            followingPath = false;
            // Tries the full direction, then horizontal only, then vertical only, so the mover
            // slides along a wall when the diagonal is refused. Input also cancels any target.
            return TryStartStep(map, dx, dy) || TryStartStep(map, dx, 0) || TryStartStep(map, 0, dy);
        }
        if (target is not (int targetX, int targetY))
        {
            return false;
        }
        if (targetX == TileX && targetY == TileY)
        {
            target = null;
            path.Clear();
            pathIndex = 0;
            return false;
        }
        var stepX = Math.Sign(targetX - TileX);
        var stepY = Math.Sign(targetY - TileY);
        if (TryStartStep(map, stepX, stepY) || TryStartStep(map, stepX, 0) || TryStartStep(map, 0, stepY))
        {
            return true;
        }
        // No neighbouring tile toward the target can be entered, so the target is given up rather
        // than retried every frame.
        target = null;
        path.Clear();
        pathIndex = 0;
        return false;
    }

    /// <summary>
    /// Uses one of three modes. By default a tile is blocked when Covers returns true, and with
    /// InvertPassability when it returns false. UseCustomBlock takes precedence: a covered tile is
    /// then blocked unless CustomBlockPredicate returns true, and a null predicate leaves every
    /// covered tile blocked.
    /// </summary>
    private bool IsBlocked(IBounds map, int x, int y)
        => !UseCustomBlock
            ? !InvertPassability ? map.Covers(x, y) : !map.Covers(x, y)
            : map.Covers(x, y) && !(CustomBlockPredicate?.Invoke(x, y) ?? false);

    public bool CanStep(
        IBounds map,
        int x,
        int y,
        int dx,
        int dy
    )
        => CanStepCore(map, x, y, dx, dy);

    private bool CanStepCore(
        IBounds map,
        int x,
        int y,
        int dx,
        int dy
    )
    {
        var nx = x + dx;
        var ny = y + dy;
        if (nx < 0 || ny < 0 || nx >= map.Width || ny >= map.Height)
        {
            return false;
        }
        if (IgnoreBlocking)
        {
            return true;
        }
        if (IsBlocked(map, nx, ny))
        {
            return false;
        }
        // A diagonal move is allowed when at least one of the two side tiles is open; only fully
        // closed corners are refused.
        return dx == 0 || dy == 0 || !IsBlocked(map, x + dx, y) || !IsBlocked(map, x, y + dy);
    }

    private void BuildPath(
        IBounds map,
        int goalX,
        int goalY
    )
    {
        path.Clear();
        pathIndex = 0;
        // Returns with an empty path when the mover is already at the goal, when the goal is off
        // the map, or when the goal is blocked and blocking is not ignored.
        if (goalX == TileX && goalY == TileY)
        {
            return;
        }
        if (goalX < 0 || goalY < 0 || goalX >= map.Width || goalY >= map.Height)
        {
            return;
        }
        if (!IgnoreBlocking && IsBlocked(map, goalX, goalY))
        {
            return;
        }
        int height = map.Height;
        // Tiles are packed as x * height + y and recovered with / and %. For a height of 20, tile
        // (3, 5) becomes 65.
        long start = (long)TileX * height + TileY;
        var goal = (long)goalX * height + goalY;
        var cameFrom = new Dictionary<long, long>();
        var cost = new Dictionary<long, int>() { [start] = 0 };
        var open = new MinHeap();
        open.Push(start, Heuristic(TileX, TileY, goalX, goalY));
        var expanded = 0;
        var found = false;
        List<(int, int)> route;
        while (open.Count > 0)
        {
            var current = open.Pop();
            if (current == goal)
            {
                found = true;
                break;
            }
            // Counts pops, including duplicates. Past MaxSearchNodes the search gives up and path
            // stays empty.
            if (++expanded > MaxSearchNodes)
            {
                return;
            }
            var cx = (int)(current / height);
            var cy = (int)(current % height);
            var currentCost = cost[current];
            for (var dy = -1; dy <= 1; dy++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0)
                    {
                        continue;
                    }
                    if (!CanStepCore(map, cx, cy, dx, dy))
                    {
                        continue;
                    }
                    var nx = cx + dx;
                    var ny = cy + dy;
                    var neighbor = (long)nx * height + ny;
                    // Straight moves cost 10 and diagonal moves cost 14, on the same scale as
                    // Heuristic.
                    int newCost = currentCost + (dx != 0 && dy != 0 ? 14 : 10);
                    // A node can be pushed again at a lower cost. The heap has no decrease-key, so
                    // older entries stay in it and are popped later as duplicates.
                    if (!cost.TryGetValue(neighbor, out int oldCost) || newCost < oldCost)
                    {
                        cost[neighbor] = newCost;
                        cameFrom[neighbor] = current;
                        var estimate = newCost + Heuristic(nx, ny, goalX, goalY);
                        // Scaling by 100000 and subtracting the cost breaks ties between equal
                        // estimates in favour of the node with the higher cost so far. Example: an
                        // estimate of 50 with cost 30 gives 4999970, and with cost 20 gives
                        // 4999980, so the cost-30 node pops first.
                        open.Push(neighbor, estimate * 100000 - newCost);
                    }
                }
            }
        }
        if (!found)
        {
            return;
        }
        route = new List<(int, int)>();
        var node = goal;
        // Walks cameFrom back from the goal. The start tile is added separately, and the list is
        // reversed so that route runs from start to goal.
        while (node != start)
        {
            route.Add(((int)(node / height), (int)(node % height)));
            node = cameFrom[node];
        }
        route.Add((TileX, TileY));
        route.Reverse();
        SmoothPath(map, route);
    }

    private void SmoothPath(IBounds map, List<(int, int)> full)
    {
        if (full.Count < 2)
        {
            return;
        }
        // Keeps the two endpoints and each tile where the direction changes. The tiles between two
        // corners lie on one straight or diagonal run.
        var corners = new List<(int, int)> { full[0] };
        for (int i = 1; i < full.Count - 1; i++)
        {
            var inX = Math.Sign(full[i].Item1 - full[i - 1].Item1);
            var inY = Math.Sign(full[i].Item2 - full[i - 1].Item2);
            var outX = Math.Sign(full[i + 1].Item1 - full[i].Item1);
            var outY = Math.Sign(full[i + 1].Item2 - full[i].Item2);
            if (inX != outX || inY != outY)
            {
                corners.Add(full[i]);
            }
        }
        corners.Add(full[^1]);
        int index = 0;
        while (index < corners.Count - 1)
        {
            var reach = index + 1;
            // Scans from the farthest corner backwards and jumps to the first one in sight. If
            // none is in sight, the next corner is used, which the A* route's own run already
            // reaches.
            for (int candidate = corners.Count - 1; candidate > index + 1; candidate--)
            {
                if (HasLineOfSight(map, corners[index], corners[candidate]))
                {
                    reach = candidate;
                    break;
                }
            }
            AppendLine(corners[index], corners[reach]);
            index = reach;
        }
    }

    /// <summary>
    /// Steps diagonally while both axes differ, then straight, adding each tile after from.
    /// Example: from (0, 0) to (3, 1) it adds (1, 1), (2, 1) and (3, 1). The limit only bounds the
    /// loop.
    /// </summary>
    private void AppendLine((int, int) from, (int, int) to)
    {
        int x = from.Item1;
        int y = from.Item2;
        int steps = 0;
        int limit = Math.Abs(to.Item1 - from.Item1) + Math.Abs(to.Item2 - from.Item2) + 4;
        while ((x != to.Item1 || y != to.Item2) && steps++ <= limit)
        {
            x += x < to.Item1 ? 1 : x > to.Item1 ? -1 : 0;
            y += y < to.Item2 ? 1 : y > to.Item2 ? -1 : 0;
            path.Add((x, y));
        }
    }

    /// <summary>
    /// Walks the same tile sequence that AppendLine would add. It fails on any blocked or off-map
    /// tile, or on a diagonal step whose two side tiles are both blocked, matching CanStepCore's
    /// corner rule.
    /// </summary>
    private bool HasLineOfSight(IBounds map, (int, int) from, (int, int) to)
    {
        if (IsBlockedOrOutside(map, to.Item1, to.Item2))
        {
            return false;
        }
        int x = from.Item1;
        int y = from.Item2;
        int steps = 0;
        int limit = Math.Abs(to.Item1 - from.Item1) + Math.Abs(to.Item2 - from.Item2) + 4;
        while ((x != to.Item1 || y != to.Item2) && steps++ <= limit)
        {
            var dx = x < to.Item1 ? 1 : x > to.Item1 ? -1 : 0;
            var dy = y < to.Item2 ? 1 : y > to.Item2 ? -1 : 0;
            if (dx != 0 && dy != 0 && IsBlockedOrOutside(map, x + dx, y) && IsBlockedOrOutside(map, x, y + dy))
            {
                return false;
            }
            x += dx;
            y += dy;
            if (IsBlockedOrOutside(map, x, y))
            {
                return false;
            }
        }
        return x == to.Item1 && y == to.Item2;
    }

    /// <summary>
    /// Unlike IsBlocked, this also treats off-map tiles as blocked; with IgnoreBlocking only the
    /// bounds count.
    /// </summary>
    private bool IsBlockedOrOutside(IBounds map, int x, int y)
        => x < 0 || y < 0 || x >= map.Width || y >= map.Height || (!IgnoreBlocking && IsBlocked(map, x, y));

    /// <summary>
    /// Octile distance in the same 10/14 units. Example: 5 across and 2 down gives 14 * 2 + 10 * 3
    /// = 58.
    /// </summary>
    private static int Heuristic(int x, int y, int goalX, int goalY)
    {
        var distanceX = Math.Abs(x - goalX);
        var distanceY = Math.Abs(y - goalY);
        var diagonal = Math.Min(distanceX, distanceY);
        var longest = Math.Max(distanceX, distanceY);
        return 14 * diagonal + 10 * (longest - diagonal);
    }

    private bool TryStartStep(IBounds map, int dx, int dy)
    {
        if (dx == 0 && dy == 0)
        {
            return false;
        }
        var x = TileX + dx;
        var y = TileY + dy;
        // Without a map, no bounds or blocking checks apply, and any nonzero step starts.
        if (map is not null && (x < 0 || y < 0 || x >= map.Width || y >= map.Height))
        {
            return false;
        }
        if (!IgnoreBlocking && map is not null && (IsBlocked(map, x, y) || (dx != 0 && dy != 0 && IsBlocked(map, TileX + dx, TileY) && IsBlocked(map, TileX, TileY + dy))))
        {
            return false;
        }
        nextX = x;
        nextY = y;
        stepping = true;
        progress = 0f;
        // Records how far the mover is from its tile center so that AdvanceStep can fade that
        // offset out over the step.
        startOffset = WorldPosition - TileCenter(TileX, TileY);
        OffsetX = dx;
        OffsetY = dy;
        Facing = dx != 0 ? dx > 0 ? Phase.Failed : Phase.Ready : dy > 0 ? Phase.Initial : Phase.Loading;
        return true;
    }

    /// <summary>
    /// Binary min-heap of (node key, priority) pairs ordered by priority. Pop assumes at least one
    /// item, which BuildPath checks through Count.
    /// </summary>
    private sealed class MinHeap
    {
        private readonly List<(long, int)> items = new();
        public int Count => items.Count;
        public void Push(long key, int priority)
        {
            items.Add((key, priority));
            int index = items.Count - 1;
            while (index > 0)
            {
                int parent = (index - 1) / 2;
                if (items[parent].Item2 <= items[index].Item2)
                {
                    break;
                }
                (items[parent], items[index]) = (items[index], items[parent]);
                index = parent;
            }
        }

        public long Pop()
        {
            long result = items[0].Item1;
            int last = items.Count - 1;
            // Moves the last item to the root and sifts it down, swapping it with the smaller
            // child until neither child is smaller.
            items[0] = items[last];
            items.RemoveAt(last);
            int index = 0;
            int count = items.Count;
            while (true)
            {
                int left = 2 * index + 1;
                int right = 2 * index + 2;
                int smallest = index;
                if (left < count && items[left].Item2 < items[smallest].Item2)
                {
                    smallest = left;
                }
                if (right < count && items[right].Item2 < items[smallest].Item2)
                {
                    smallest = right;
                }
                if (smallest == index)
                {
                    break;
                }
                (items[index], items[smallest]) = (items[smallest], items[index]);
                index = smallest;
            }
            return result;
        }
    }
}
