using Controls;

namespace Views;

// Windows MainGame opens that no file held; each keeps the last state MainGame pushed to it.
internal sealed class TradeWindow : PanelBase
{
    InventorySnapshot listing;
    TradeState state;
    public void ApplySnapshot(InventorySnapshot s) => listing = s;
    public void ApplySnapshot(TradeState s) => state = s;
}

internal sealed class StallWindow : PanelBase
{
    StallSnapshot state;
    public void ApplySnapshot(StallSnapshot s) => state = s;
}

internal sealed class RefineWindow : PanelBase
{
    InventorySnapshot bag;
    SessionSnapshot state;
    public void ApplySnapshot(InventorySnapshot s) => bag = s;
    public void ApplySnapshot(SessionSnapshot s) => state = s;
}

internal sealed class StorageWindow : PanelBase
{
    int mode;
    WarehouseSnapshot state;
    public void ApplyMode(int m) => mode = m;
    public void ApplySnapshot(WarehouseSnapshot s) => state = s;
}

internal sealed class ProfileWindow : PanelBase
{
    ProfileState state;
    public void ApplySnapshot(ProfileState s) => state = s;
}

internal sealed class ReportWindow : PanelBase
{
    ReportState state;
    public void ApplySnapshot(ReportState s) => state = s;
}

internal sealed class PlaceConfirmEvent : PanelBase
{
    int typeCode;
    public void ApplySnapshot(int code) => typeCode = code;
}

internal sealed class MiniGameView : PanelBase
{
    MinigameSnapshot state;
    public void ApplySnapshot(MinigameSnapshot s) => state = s;
}

internal sealed class VillaTradeEvent : PanelBase
{
    TradeOffer offer;
    public void ApplySnapshot(TradeOffer s) => offer = s;
}
