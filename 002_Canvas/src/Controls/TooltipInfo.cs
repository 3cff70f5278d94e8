namespace Controls;

/// <summary>
/// 맵 항목 메뉴 표시 상태를 나타냅니다.
/// </summary>
/// <param name="Id">항목 ID입니다.</param>
/// <param name="Name">항목 이름입니다.</param>
/// <param name="Cycle">순환 표시 여부입니다.</param>
/// <param name="Toggle">토글 사용 여부입니다.</param>
/// <param name="Anchor">토글 기준 위치입니다.</param>
internal sealed record TooltipInfo(
    long Id,
    string Name,
    bool Cycle,
    bool Toggle,
    System.Drawing.Point Anchor,
    string? ToggleLabel = null);
