/*
 * Keeps a set of desktop host windows (trade, shop, stall, craft, refine, recolor, job NPC,
 * storage, resell, cash shop, awards, profile, request, report, memo, block, hide-words, family)
 * in step with game state, and manages the list of craft materials the player picks. Most
 * Update*Window methods follow one pattern: when the driving state is off they close the window
 * and clear its signature. When it is on they open it once through ClassicWindowHost.ShowWindow
 * and wait until IsFlagSet reports the window ready. They then fold the relevant state into a
 * string signature and push a new snapshot only when that signature differs from the cached one.
 * Snapshots reach the window through small sealed applier classes whose Apply method is handed to
 * WithWindow. AddMaterial, RemoveMaterial and CancelCraft edit pendingIds, which BuildCraftPreview
 * turns into the craft window's content and change key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Apartments.Models;
using App.Panels;
using App.Region;
using Controls;
using Microsoft.Xna.Framework;
using Views;

namespace Canvas {
public partial class MainGame:Game {
private bool keepScreenOn, vibrationEnabled;
private string gradeName = "";
private int gradeStep, gradeLevel;
private long refineTargetId;
private float busScroll;
private Vector2 cursorPosition;
private Rectangle shopButtonBounds;
private MapData.PaletteState previewSprite;
/// <summary>
/// Returns to UpperA only from UpperE, and only when no crafting, refine, recolor (isRunning) or
/// stall-management window still needs that mode; any other current mode is left alone.
/// </summary>
private void ResetActiveWindow(){
if(currentMode==InputState.UpperE && !craftingOpen && !refineMode && !isRunning && !isManagingStall){currentMode=InputState.UpperA;}
}
/// <summary>
/// Builds the craft preview and, through sessionKey, a string that changes whenever anything shown
/// would change. UpdateCraftWindow compares that string with its cache to decide whether to push
/// the snapshot. Example: label L, not cooking, rank 3, inventory revision 7 and pendingIds [5,5]
/// start the key as "L|0|3|7,5,5".
/// </summary>
private CraftSnapshot BuildCraftPreview(out string sessionKey){
JobEntry currentJob=null;
// Takes the first job whose strength equals currentJobId; currentJob stays null when none matches,
// and the label then falls back to the generic crafting text.
foreach(JobEntry job in jobs) if(job.strength==currentJobId){currentJob=job;break;}
string label=cookingMode?Localize("마법요리"):currentJob!=null?Localize(currentJob.description):Localize("제작");
// The member rank doubles as the material cap that AddMaterial enforces, so both the "n/required"
// text and the cap come from the same value.
int requiredCount=GetMemberRank();
Dictionary<string,ImageSource> icons=new Dictionary<string,ImageSource>();
List<InventoryItem> items=new List<InventoryItem>(pendingIds.Count);
StringBuilder key=new StringBuilder().Append(label).Append('|').Append(cookingMode?1:0).Append('|').Append(requiredCount).Append('|').Append(inventory.Revision);
// Every selected id goes into the key even when FindResident no longer finds the item, so a
// vanished item still changes the key while being left out of the item list.
foreach(long itemId in pendingIds){
key.Append(',').Append(itemId);
Item item=FindResident(itemId);
if(item!=null) items.Add(BuildItemView(item,craftMaterialZones,icons));
}
// Picks the suffix: empty when nothing is selected or progress is negative. With no chanceLabel it
// shows a generic percentage, with positive progress it shows chanceLabel plus the percentage, and
// otherwise only chanceLabel. The 0.# format keeps one optional decimal, so 12.5 shows as "12.5"
// and 50 as "50".
string assessment=pendingIds.Count==0||progress<0d?"":chanceLabel.Length==0?Format(" — 성공 확률 {0:0.#}%",new object[]{progress}):progress>0d?Format(" — {0} 확률 {1:0.#}%",new object[]{chanceLabel,progress}):" — "+chanceLabel;
// With two materials picked and a rank of 3 this reads "2/3" followed by the suffix.
string currentCountText=Format("재료 {0}/{1}{2}",new object[]{pendingIds.Count,requiredCount,assessment});
HashSet<long> glowIds=new HashSet<long>();
// Items for which CanShowResident is true are marked to glow; these are the same items AddMaterial
// refuses to select.
foreach(Item item in inventory.Items) if(CanShowResident(item)) glowIds.Add(item.Id);
// The count text is added to the key so a change in progress or chanceLabel alone still forces a
// repaint.
key.Append('|').Append(currentCountText).Append('|');
foreach(long itemId in glowIds) key.Append(itemId).Append(',');
sessionKey=key.ToString();
// The bool flag tells the panel whether any assessment suffix is present.
return new CraftSnapshot(label,cookingMode,requiredCount,items,currentCountText,assessment.Length>0,glowIds,icons);
}

/// <summary>
/// Adds one unit of an item to the pending craft list. An id may appear several times, once per
/// unit the player owns, and the whole list never grows past GetMemberRank().
/// </summary>
internal void AddMaterial(long itemId){
if(!craftingOpen) return;
Item item=FindResident(itemId);
// Unknown items and items CanShowResident flags (the glowing ones in the preview) cannot be
// selected.
if(item==null || CanShowResident(item)) return;
int sameCount=0;
foreach(long selectedId in pendingIds) if(selectedId==itemId) sameCount++;
// Counts units already taken. Example: an item with Quantity 2 already listed twice leaves 0, so a
// third click is ignored.
int remainingAmount=item.Quantity-sameCount;
if(pendingIds.Count<GetMemberRank() && remainingAmount>0){pendingIds.Add(itemId);FlushPendingIds();}
}
/// <summary>
/// slot is an index into pendingIds, not an item id; out-of-range indexes and calls while the craft
/// window is closed do nothing.
/// </summary>
internal void RemoveMaterial(int slot){
if(!craftingOpen || slot<0 || slot>=pendingIds.Count) return;
pendingIds.RemoveAt(slot);
FlushPendingIds();
}
internal void SendCraftRequest(){
// Sends the current selection as-is; pendingIds is not cleared here, and nothing is sent when
// gameSession is null.
if(craftingOpen && pendingIds.Count>0) gameSession?.SendCraft(pendingIds,cookingMode);
}
/// <summary>
/// Closes crafting and drops the selection. craftingOpen must be false before ResetActiveWindow
/// runs, since that method only leaves UpperE when crafting is no longer open.
/// </summary>
internal void CancelCraft(){
if(!craftingOpen) return;
craftingOpen=false;
pendingIds.Clear();
// Cooking mode is left explicitly: the mode goes straight to UpperA and the session is told to
// cancel cooking.
if(cookingMode){cookingMode=false;currentMode=InputState.UpperA;gameSession?.CancelCooking();}
ResetActiveWindow();
}
/// <summary>
/// True only for the "mapitemmenu" id, and only on macOS.
/// </summary>
internal static bool IsMapItemMenuAvailable(string id){return id=="mapitemmenu" && OperatingSystem.IsMacOS();}
/// <summary>
/// Converts screen coordinates to window-relative ones and reports whether the point lies inside
/// the window. On macOS the host performs the mapping. Elsewhere the client bounds origin is
/// subtracted: with bounds at (100,50) sized 800x600, the point (150,70) becomes (50,20) and
/// returns true, while (90,70) becomes (-10,20) and returns false. The outputs are written even
/// when the result is false.
/// </summary>
private bool ToWindowPoint(int x,int y,out int windowX,out int windowY){
if(OperatingSystem.IsMacOS()){System.Drawing.Point pt;bool ok=ClassicWindowHost.TryMapPoint(new System.Drawing.Point(x,y),out pt);windowX=pt.X;windowY=pt.Y;return ok;}
Rectangle bounds=Window.ClientBounds;windowX=x-bounds.X;windowY=y-bounds.Y;return windowX>=0 && windowY>=0 && windowX<bounds.Width && windowY<bounds.Height;
}
internal static bool IsDesktopPlatform(){return OperatingSystem.IsWindows()||OperatingSystem.IsMacOS();}
/// <summary>
/// Maps an input state to the window id CreateWindow accepts; states without a window give null.
/// </summary>
private static string GetWindowKey(InputState state){switch(state){case InputState.LowerC:return"friend";case InputState.LowerD:return"note";case InputState.LowerB:return"item";case InputState.UpperF:return"myinfo";case InputState.LowerA:return"bus";case InputState.UpperC:return"settings";case InputState.LowerE:return"ability";case InputState.UpperE:return"job";case InputState.UpperG:return"map";default:return null;}}
/// <summary>
/// Creates the panel for a window id; any id not listed throws ArgumentOutOfRangeException, so
/// callers should pass ids from GetWindowKey.
/// </summary>
private PanelWindow CreateWindow(string id){switch(id){case"friend":return new ContactListView();case"note":return new NoteMessage();case"item":return new ItemDropView();case"myinfo":return new Views.AwardsPanel();case"bus":return new BusSelectionForm();case"settings":return new SettingsWindow();case"ability":return new SkillPanel();case"job":return new LevelSelectPanel();case"map":return new MapWindow();default:throw new ArgumentOutOfRangeException("id",id,"창 없음");}}
/// <summary>
/// Mirrors the active trade (Session) into the "trade" window: the player's inventory listing
/// first, then both sides' offers and locks.
/// </summary>
private void UpdateTradeWindow(){
var snapshot=new NConfigApplier();
MatchState trade=Session;
// With no trade, the window closes and the pending-close flag, signature and inventory revision
// are all reset, so the next trade starts from a clean window.
if(trade==null){if(tradeWindowOpen){ClassicWindowHost.CloseWindow("trade");tradeWindowOpen=false;}tradeWindowClosePending=false;tradeWindowContentSignature="";tradeInventoryRevision=-1;return;}
// A window is not reopened while tradeWindowClosePending is set, even though a trade still exists.
if(!tradeWindowOpen && !tradeWindowClosePending){tradeWindowOpen=true;tradeWindowContentSignature="";tradeInventoryRevision=-1;ClassicWindowHost.ShowWindow("trade",()=>new TradeWindow());}
if(!tradeWindowOpen || !ClassicWindowHost.IsFlagSet("trade")) return;
// The inventory listing is resent only when the inventory revision moves; the -1 set on open
// forces the first send.
if(inventory.Revision!=tradeInventoryRevision){
var sync=new TradeListingMessage();
tradeInventoryRevision=inventory.Revision;
List<InventoryItem> offerSlots=new List<InventoryItem>(inventory.Count);
Dictionary<string,ImageSource> icons=new Dictionary<string,ImageSource>();
// Only items located in the inventory, or with an empty location, can be offered.
foreach(Item item in inventory.Items)
if(item.Location=="inventory" || item.Location.Length==0) offerSlots.Add(BuildItemView(item,tradeInventoryZones,icons));
// The slot count is clamped to 1..60, so a cap of 0 shows 1 slot and a cap of 80 shows 60.
sync.State=new InventorySnapshot(Math.Clamp(inventory.Cap,1,60),offerSlots,icons,0L);
ClassicWindowHost.WithWindow<TradeWindow>("trade",sync.Apply);
}
// The offer signature covers charging state, trade version, offered amount, balance and the
// offered ids; if none of these change, the offer views are not rebuilt.
StringBuilder sb=new StringBuilder().Append(IsCharging()).Append('|').Append(trade.GetVersion()).Append('|').Append(OfferAmount).Append('|').Append(Balance).Append('|');
foreach(long offerId in OfferedIds) sb.Append(offerId).Append(',');
string signature=sb.ToString();if(signature==tradeWindowContentSignature) return;tradeWindowContentSignature=signature;
Dictionary<string,ImageSource> contentIcons=new Dictionary<string,ImageSource>();
// At most 5 items per side are shown. Each view is cloned before Slot and Worn are overwritten,
// and Slot becomes the position in the offer list.
List<InventoryItem> myOffers=new List<InventoryItem>(trade.MyItems.Count);for(int i=0;i<trade.MyItems.Count && i<5;i++){List<InventoryItem> offers=myOffers;InventoryItem o=BuildItemView(trade.MyItems[i],tradeInventoryZones,contentIcons).Clone();o.Slot = i;o.Worn = false;offers.Add(o);}
List<InventoryItem> partnerOffers=new List<InventoryItem>(trade.PartnerItems.Count);for(int i=0;i<trade.PartnerItems.Count && i<5;i++){List<InventoryItem> offers=partnerOffers;InventoryItem o=BuildItemView(trade.PartnerItems[i],tradeInventoryZones,contentIcons).Clone();o.Slot = i;o.Worn = false;offers.Add(o);}
snapshot.State=new TradeState(trade.PartnerName,trade.PartnerBn,trade.MyLock,trade.PartnerLock,OfferAmount,Balance,myOffers,partnerOffers,new HashSet<long>(OfferedIds),contentIcons,IsCharging());ClassicWindowHost.WithWindow<TradeWindow>("trade",snapshot.Apply);
}
/// <summary>
/// Drives the "shop" window from the lobby header, the paging state and the character-customization
/// model.
/// </summary>
private void UpdateShopWindow(){
// A gap of more than 1.5 seconds between calls counts as stale (a negative lastShopUpdateTime
// means never called). Example: last call at 10.0 and now 11.7 is stale. Listings are reset only
// when the window is also closed.
bool stale=lastShopUpdateTime>=0f && elapsedTime-lastShopUpdateTime>1.5f;
lastShopUpdateTime=elapsedTime;
if(stale && !shopWindowOpen) ResetListings();
bool hasShop=lobbyHeader.Length>0;
// On a non-zero page, the avatar entry for that page must exist and be pinned; otherwise the
// preorder view and listings are reset and the shop is treated as absent, which closes the window
// below.
if(hasShop && shopWindowOpen && pageIndex!=0){
if(!avatarById.TryGetValue(pageIndex,out AtlasEntryInfo entry) || !entry.IsPinned){ResetPreorderView();ResetListings();hasShop=false;}
}
if(!hasShop){if(shopWindowOpen){ClassicWindowHost.CloseWindow("shop");shopWindowOpen=false;}shopWindowContentSignature="";return;}
if(!shopWindowOpen){shopWindowOpen=true;shopWindowContentSignature="";shopWindowDetailSignature="";ClassicWindowHost.ShowWindow("shop",()=>new PickerPanel());}
if(!ClassicWindowHost.IsFlagSet("shop")) return;
// Long signature: covers lobby text, page, purchase state, both balances, selection, equipped
// character, palette revision, catalog cooldowns, the loaded model's state key, color mode, queued
// orders, any custom color and each equipped slot's part, color and offsets.
StringBuilder sb=new StringBuilder().Append(lobbyFooter).Append('|').Append(lobbyHeader).Append('|').Append(pageIndex).Append('|').Append(IsPurchasing()).Append('|').Append(Balance).Append('|').Append(diamondBalance).Append('|').Append(selectedCatalogId).Append('|').Append(equippedCharacterId).Append('|').Append(paletteState.GetRevision()).Append('|');
foreach(ItemDetail detail in catalogEntries) sb.Append(detail.itemId).Append(',').Append(detail.cooldownTicks).Append(';');
sb.Append('|').Append(loadedId).Append('|').Append(shopModel?.StateKey()??-1).Append('|').Append(colorMode?1:0).Append('|').Append(queuedOrders).Append('|');
(byte,byte,byte)? color=customColor;
// Custom color and its offsets are added only when a color is set.
if(color.HasValue){(byte red,byte green,byte blue)=color.GetValueOrDefault();sb.Append(red).Append(',').Append(green).Append(',').Append(blue).Append(',').Append(colorOffset.Item1).Append(',').Append(colorOffset.Item2);}
if(shopModel is not null){
foreach(int slot in equippedSlots){
sb.Append('|').Append(slot).Append(':').Append(shopModel.GetSlot(slot));
color=shopModel.GetColor(slot);
if(color.HasValue){(byte red,byte green,byte blue)=color.GetValueOrDefault();sb.Append(',').Append(red).Append(',').Append(green).Append(',').Append(blue).Append(',').Append(shopModel.GetOffsets(slot).Item1).Append(',').Append(shopModel.GetOffsets(slot).Item2);}
}
}
string signature=sb.ToString();
if(signature!=shopWindowContentSignature){var applier=new LConfigApplier();shopWindowContentSignature=signature;applier.State=BuildShopSnapshot();ClassicWindowHost.WithWindow<PickerPanel>("shop",applier.Apply);}
// The preview refreshes on every ready call, not only when the signature changes.
RefreshShopView();
}
/// <summary>
/// Shows the stall-management window while isManagingStall is set. RebuildSlotIndex runs before the
/// slots array is read for the signature.
/// </summary>
private void UpdateStallWindow(){
var snapshot=new MConfigApplier();
if(!isManagingStall){if(stallManageWindowOpen){ClassicWindowHost.CloseWindow("stallmanage");stallManageWindowOpen=false;}stallManageWindowContentSignature="";return;}
if(!stallManageWindowOpen){stallManageWindowOpen=true;stallManageWindowContentSignature="";ClassicWindowHost.ShowWindow("stallmanage",()=>new StallWindow());}
if(!ClassicWindowHost.IsFlagSet("stallmanage")) return;
RebuildSlotIndex();
StringBuilder sb=new StringBuilder().Append(stallSlots).Append('|').Append(maxStallSlots).Append('|').Append(stallMaterials).Append('|').Append(inventory.Revision).Append('|');
foreach((long itemId,long price,int count) in stallOffers) sb.Append(itemId).Append(',').Append(price).Append(',').Append(count).Append(';');
sb.Append('|');
// Only occupied slots whose item is tracked as a material enter the signature.
for(int i=0;i<slots.Length;i++){Item item=slots[i];if(item!=null && IsMaterialTracked(item.Id)) sb.Append(item.Id).Append(',');}
string signature=sb.ToString();
if(signature==stallManageWindowContentSignature) return;
stallManageWindowContentSignature=signature;
snapshot.State=BuildStallSnapshot();
ClassicWindowHost.WithWindow<StallWindow>("stallmanage",snapshot.Apply);
}
/// <summary>
/// Keeps the "craft" window in step with crafting. Closing does not reset the signature, but
/// reopening does, together with the inventory revision.
/// </summary>
private void UpdateCraftWindow(){
var snapshot=new CraftMessage();
if(!craftingOpen){if(craftWindowOpen){craftWindowOpen=false;ClassicWindowHost.CloseWindow("craft");}return;}
if(!craftWindowOpen){craftWindowOpen=true;craftWindowContentSignature="";craftInventoryRevision=-1;ClassicWindowHost.ShowWindow("craft",()=>new CraftPanel());}
if(!ClassicWindowHost.IsFlagSet("craft")) return;
// The material bag is pushed before the preview and only on an inventory revision change, so the
// panel always holds the item list that the preview refers to.
if(inventory.Revision!=craftInventoryRevision){
var recipe=new CraftRecipeMessage();
craftInventoryRevision=inventory.Revision;
recipe.State=BuildItemBag(craftMaterialZones);
ClassicWindowHost.WithWindow<CraftPanel>("craft",recipe.Apply);
}
string signature;
// The preview is rebuilt on every ready call to compute its key, but is pushed only when that key
// changes.
snapshot.State=BuildCraftPreview(out signature);
if(signature!=craftWindowContentSignature){craftWindowContentSignature=signature;ClassicWindowHost.WithWindow<CraftPanel>("craft",snapshot.Apply);}
}
/// <summary>
/// Same two-step flow as the craft window, for refining: the material bag is pushed on an inventory
/// change, then BuildStateSnapshot supplies the state and its signature.
/// </summary>
private void UpdateRefineWindow(){
var snapshot=new IConfigApplier();
if(!refineMode){if(refineWindowOpen){refineWindowOpen=false;ClassicWindowHost.CloseWindow("refine");}return;}
if(!refineWindowOpen){refineWindowOpen=true;refineWindowContentSignature="";refineInventoryRevision=-1;ClassicWindowHost.ShowWindow("refine",()=>new RefineWindow());}
if(!ClassicWindowHost.IsFlagSet("refine")) return;
if(inventory.Revision!=refineInventoryRevision){
var recipe=new RefineRecipeMessage();
refineInventoryRevision=inventory.Revision;
recipe.State=BuildItemBag(refineMaterialZones);
ClassicWindowHost.WithWindow<RefineWindow>("refine",recipe.Apply);
}
string signature;
snapshot.State=BuildStateSnapshot(out signature);
if(signature!=refineWindowContentSignature){refineWindowContentSignature=signature;ClassicWindowHost.WithWindow<RefineWindow>("refine",snapshot.Apply);}
}
/// <summary>
/// Shows the "recolor" window while isRunning is set and refreshes its preview on every ready call.
/// </summary>
private void UpdateRecolorWindow(){
if(!isRunning){if(recolorWindowOpen){recolorWindowOpen=false;ClassicWindowHost.CloseWindow("recolor");}return;}
if(!recolorWindowOpen){recolorWindowOpen=true;recolorWindowContentSignature="";recolorWindowDetailSignature="";ClassicWindowHost.ShowWindow("recolor",()=>new RecolorPopup());}
if(!ClassicWindowHost.IsFlagSet("recolor")) return;
// lastSyncTick holds the selected item's id here. If it no longer resolves to a costume item, the
// selection drops to 0 and ResetState3 runs before the signature is built.
if(lastSyncTick!=0L){
Item item=FindResident(lastSyncTick);
if(item==null || !IsCostumeItem(item)){lastSyncTick=0L;ResetState3();}
}
string signature=new StringBuilder().Append(lastSyncTick).Append('|').Append(inventory.Revision).Append('|').Append(hasStall?1:0).Append('|').Append(stallOffers.Count).Append('|').Append(IsCooldownActive2()?1:0).Append('|').Append(lastTick).Append('|').Append(recolorModel?.StateKey()??-1).Append('|').Append(moveCount).ToString();
if(signature!=recolorWindowContentSignature){var snapshot=new HConfigApplier();recolorWindowContentSignature=signature;snapshot.State=BuildRecolorList();ClassicWindowHost.WithWindow<RecolorPopup>("recolor",snapshot.Apply);}
UpdateRecolorPreview();
}
private void UpdateJobNpcWindow(){
var snapshot=new JobNpcMessage();
if(!isJobDialogOpen){if(jobNpcWindowOpen){jobNpcWindowOpen=false;ClassicWindowHost.CloseWindow("jobnpc");}return;}
if(!jobNpcWindowOpen){jobNpcWindowOpen=true;jobNpcWindowContentSignature="";ClassicWindowHost.ShowWindow("jobnpc",()=>new JobNpcWindow());}
if(!ClassicWindowHost.IsFlagSet("jobnpc")) return;
// Language is included because the job entries are shown localized; each job contributes its
// strength and stamina pair.
StringBuilder sb=new StringBuilder().Append(jobStage).Append('|').Append(hasJobList?1:0).Append('|').Append(currentLanguage);
foreach(JobEntry job in jobs) sb.Append(',').Append(job.strength).Append(':').Append(job.stamina);
string signature=sb.ToString();
if(signature==jobNpcWindowContentSignature) return;
jobNpcWindowContentSignature=signature;
snapshot.State=BuildInventoryView();
ClassicWindowHost.WithWindow<JobNpcWindow>("jobnpc",snapshot.Apply);
}
private void UpdateStorageWindow(){
var snapshot=new StorageMessage();
// Whenever TryRun returns true, the cached signature and mode are cleared, so the next ready call
// pushes both mode and state.
if(storageWindowToggle.TryRun(isFilterActive,()=>new StorageWindow())){storageWindowContentSignature="";storageWindowMode=-1;}
if(!isFilterActive || !ClassicWindowHost.IsFlagSet("storage")) return;
// The mode is 1 when the "rcStorage" feature is on, and is pushed separately only when it changes.
snapshot.Mode=IsFeatureEnabled("rcStorage")?1:0;
if(snapshot.Mode!=storageWindowMode){storageWindowMode=snapshot.Mode;ClassicWindowHost.WithWindow<StorageWindow>("storage",snapshot.ApplyMode);}
StringBuilder sb=new StringBuilder().Append(activeFilter).Append('|').Append(playerRegion).Append('|').Append(slotCount).Append('|').Append(inventory.Revision);
foreach(KeyValuePair<int,Item> plot in plotsById) sb.Append('|').Append(plot.Key).Append(':').Append(plot.Value.Id).Append(':').Append(plot.Value.Quantity);
// Items that are stored or tracked as materials are marked with "|L" so their marking state shows
// in the signature.
foreach(Item item in inventory.Items) if(ContainsItem(item.Id) || IsMaterialTracked(item.Id)) sb.Append("|L").Append(item.Id);
string signature=sb.ToString();
if(signature==storageWindowContentSignature) return;
storageWindowContentSignature=signature;
snapshot.State=BuildWarehouseSnapshot();
ClassicWindowHost.WithWindow<StorageWindow>("storage",snapshot.ApplyState);
}
/// <summary>
/// Lists the inventory for resale. Locked items appear both in the signature and as glowing ids, so
/// locking or unlocking an item repaints the window.
/// </summary>
private void UpdateResellWindow(){
var snapshot=new ResellMessage();
if(resellWindowToggle.TryRun(isResellOpen,()=>new InventoryPanel())) resellWindowContentSignature="";
if(!isResellOpen || !ClassicWindowHost.IsFlagSet("resell")) return;
StringBuilder sb=new StringBuilder().Append(inventory.Revision).Append('|').Append(pendingSaleId);
foreach(long itemId in resellItems) sb.Append('|').Append(itemId);
foreach(Item item in inventory.Items) if(IsItemLocked(item)) sb.Append("|L").Append(item.Id);
string signature=sb.ToString();
if(signature==resellWindowContentSignature) return;
resellWindowContentSignature=signature;
HashSet<long> glowIds=new HashSet<long>();
foreach(Item item in inventory.Items) if(IsItemLocked(item)) glowIds.Add(item.Id);
// The resale list is copied so later edits to resellItems do not alter the pushed snapshot.
snapshot.State=new ResellSnapshot(BuildItemBag(resellMaterialZones),glowIds,new List<long>(resellItems),pendingSaleId);
ClassicWindowHost.WithWindow<InventoryPanel>("resell",snapshot.Apply);
}
private void UpdateCashShopWindow(){
var snapshot=new CashShopMessage();
// The purchase overlay dismisses itself once a positive purchaseTimeout has passed, and only when
// "cashshop" is a reserved menu key; its message and timer are cleared at the same time.
if(hasOverlay && ReservedMenuKeys.Contains("cashshop") && purchaseTimeout>0f && elapsedTime>=purchaseTimeout){hasOverlay=false;purchaseMessage="";purchaseTimeout=0f;}
if(secondaryBuffer.TryRun(hasOverlay,()=>new ConfirmPanel())) cashShopWindowContentSignature="";
if(!hasOverlay || !ClassicWindowHost.IsFlagSet("cashshop")) return;
bool isNativeStoreActive=PurchaseStore?.IsEnabled()??false;
// Status text precedence: a purchase message first, then the native-store notice, then the mobile
// in-app notice, and finally the PC notice.
string statusText=purchaseMessage.Length>0?purchaseMessage:isNativeStoreActive?Localize("스토어 결제창이 열립니다."):IsMobilePlatform()?Localize("인앱결제 준비 중이에요. 잠시만 기다려주세요."):Localize("PC 에서는 홈페이지에서 충전할 수 있어요.");
List<CashPackageRow> options=new List<CashPackageRow>(DiamondPackages.Length);
StringBuilder sb=new StringBuilder().Append(diamondBalance).Append('|').Append(isNativeStoreActive?1:0).Append('|').Append(statusText);
// Each package shows its localized price when localizedNames has one and otherwise the fallback
// price; the chosen price text also goes into the signature.
foreach((string id,int diamonds,string fallbackPrice) in DiamondPackages){string displayPrice;string priceText=localizedNames.TryGetValue(id,out displayPrice)?displayPrice:fallbackPrice;options.Add(new CashPackageRow(id,diamonds,priceText));sb.Append('|').Append(id).Append('=').Append(priceText);}
// The balance is formatted with thousands separators, so 12345 shows as "12,345".
string signature=sb.ToString();if(signature==cashShopWindowContentSignature) return;cashShopWindowContentSignature=signature;snapshot.State=new CashShopSnapshot(Format("보유 {0:#,##0} 다이아",new object[]{diamondBalance}),options,isNativeStoreActive,statusText);ClassicWindowHost.WithWindow<ConfirmPanel>("cashshop",snapshot.Apply);
}
private void UpdateAwardWindow(){
var snapshot=new AwardMessage();
// When the buffer's TryRun returns true, the signature and the pending icon names are both
// cleared.
if(primaryBuffer.TryRun(HasOwnerAwards(),()=>new App.Panels.AwardsPanel())){awardWindowContentSignature="";pendingNames.Clear();}
if(!HasOwnerAwards() || !ClassicWindowHost.IsFlagSet("awardof")) return;
// The texture queue is processed first so icons that have just loaded can resolve below.
textureCache2?.ProcessQueue();
List<AwardItem> slots=new List<AwardItem>(awardEntries.Count);Dictionary<string,ImageSource> icons=new Dictionary<string,ImageSource>();StringBuilder sb=new StringBuilder().Append(ownerName).Append('|').Append(IsOnline()?1:0);
// The resolved sprite key goes into the signature, so a late-arriving icon changes it and triggers
// a repaint.
foreach(AwardEntry entry in awardEntries){string spriteKey=ResolveIconKey(entry.label,entry.tooltip,pendingNames,icons);slots.Add(new AwardItem(entry.label,entry.tooltip,entry.iconPath,entry.group,entry.width,entry.height,entry.isVisible,entry.isEnabled));sb.Append('|').Append(entry.tooltip).Append(entry.isVisible?'+':'-').Append(entry.width).Append('/').Append(entry.height).Append(':').Append(spriteKey);}
string signature=sb.ToString();if(signature==awardWindowContentSignature) return;awardWindowContentSignature=signature;
// The empty-list text depends on whether the player is online.
string emptyText=!IsOnline()?Localize("연결 중…"):Localize("아직 달성한 어워드가 없어요");
snapshot.State=new AwardOfSnapshot(ownerName,slots,emptyText,icons);ClassicWindowHost.WithWindow<App.Panels.AwardsPanel>("awardof",snapshot.Apply);
}
private void UpdateProfileWindow(){
// Shows the profile of selectedId while detailOpen is set and closes it otherwise.
if(detailOpen){var signals=new GConfigApplier();
if(!profileWindowOpen){profileWindowOpen=true;profileWindowContentSignature="";ClassicWindowHost.ShowWindow("profile",()=>new ProfileWindow());}
if(!ClassicWindowHost.IsFlagSet("profile")) return;bool canRequestMerchant=avatarById.TryGetValue(selectedId,out AtlasEntryInfo targetEntry) && targetEntry.IsPinned;
// With a job title the level text shows the localized title and a stage of at least 1 (stage 0
// shows as 1); without one it reads "Lv." plus the player level.
string levelText=jobTitle.Length>0?Format("{0} {1}단계",new object[]{Localize(jobTitle),Math.Max(1,jobStage)}):$"Lv.{playerLevel}";
string signature=$"{selectedId}|{playerName2}|{levelText}|{detailNote}|{detailSubtitle}|{string.Join("\u0001",detailLines)}|{(detailHidden?1:0)}|{(canRequestMerchant?1:0)}";
if(signature==profileWindowContentSignature) return;profileWindowContentSignature=signature;signals.State=new ProfileState(selectedId,playerName2,levelText,detailNote,detailSubtitle,new List<string>(detailLines),detailHidden,canRequestMerchant);ClassicWindowHost.WithWindow<ProfileWindow>("profile",signals.Apply);return;
}
if(profileWindowOpen){profileWindowOpen=false;profileWindowContentSignature="";ClassicWindowHost.CloseWindow("profile");}
}
private void UpdateRequestWindow(){
StatRecord request=activePanel;
if(request!=null){
var signals=new JConfigApplier();
// The window is tied to a request id: a new id calls ShowWindow again and clears the signature
// even while a request window is already shown. An id of 0 means no request.
if(requestWindowId!=request.Id){requestWindowId=request.Id;requestWindowContentSignature="";ClassicWindowHost.ShowWindow("request",()=>new SearchButtonPanel());}
if(!ClassicWindowHost.IsFlagSet("request")) return;
// The countdown rounds Weight up and never goes below 0, so 2.1 shows as 3 and -0.5 as 0.
int countdown=Math.Max(0,(int)Math.Ceiling(request.Weight));
string signature=$"{request.Id}|{request.Summary}|{request.Caption}|{countdown}";
if(signature==requestWindowContentSignature) return;requestWindowContentSignature=signature;signals.State=new RequestSnapshot(request.Id,request.Summary,request.Caption,countdown);ClassicWindowHost.WithWindow<SearchButtonPanel>("request",signals.Apply);return;
}
if(requestWindowId!=0L){requestWindowId=0L;requestWindowContentSignature="";ClassicWindowHost.CloseWindow("request");}
}
private void UpdateReportWindow(){
if(ReportOpen){
var signals=new IRowApplier();
if(!reportWindowOpen){reportWindowOpen=true;reportWindowContentSignature="";ClassicWindowHost.ShowWindow("report",()=>new ReportWindow());}
if(!ClassicWindowHost.IsFlagSet("report")) return;
// Only the reported id and the target name drive updates; the reasons list is sent as a copy.
string signature=$"{reportedId}|{TargetName}";
if(signature==reportWindowContentSignature) return;reportWindowContentSignature=signature;signals.State=new ReportState(reportedId,TargetName,new List<string>(ReportReasons),120);ClassicWindowHost.WithWindow<ReportWindow>("report",signals.Apply);return;
}
if(reportWindowOpen){reportWindowOpen=false;reportWindowContentSignature="";ClassicWindowHost.CloseWindow("report");}
}
private void UpdateMemoWindow(){
if(isMemoPanelOpen){
var signals=new BConfigApplier();
if(!memoWindowOpen){memoWindowOpen=true;memoWindowContentSignature="";ClassicWindowHost.ShowWindow("memo",()=>new MinigameMenu());}
if(!ClassicWindowHost.IsFlagSet("memo")) return;
// The input text is part of the signature even before loading, but is sent only once isMemoLoaded
// is true.
string signature=$"{memoTargetId}|{memoTargetName}|{(isMemoLoaded?1:0)}|{memoInput.Text}";
if(signature==memoWindowContentSignature) return;memoWindowContentSignature=signature;signals.State=new MemoSnapshot(memoTargetId,memoTargetName,isMemoLoaded,isMemoLoaded?memoInput.Text:"",300);ClassicWindowHost.WithWindow<MinigameMenu>("memo",signals.Apply);return;
}
if(memoWindowOpen){memoWindowOpen=false;memoWindowContentSignature="";ClassicWindowHost.CloseWindow("memo");}
}
private void UpdateBlockWindow(){
// This window follows chatOpen. Language is in the signature because category labels are
// localized, and each category adds its key and a +/- state.
if(chatOpen){
var snapshot=new BlockMessage();
if(!blockWindowOpen){blockWindowOpen=true;blockWindowContentSignature="";ClassicWindowHost.ShowWindow("block",()=>new BlockWindow());}
if(!ClassicWindowHost.IsFlagSet("block")) return;
StringBuilder sb=new StringBuilder().Append(bannedWords.Count).Append('|').Append(currentLanguage);
List<BlockOptRow> categories=new List<BlockOptRow>(BlockOptionNames.Length);
foreach((string key,string label) in BlockOptionNames){
bool isActive=blockedTypes.Contains(key);
categories.Add(new BlockOptRow(key,Localize(label),isActive));
sb.Append('|').Append(key).Append(isActive?'+':'-');
}
string signature=sb.ToString();
if(signature==blockWindowContentSignature) return;
blockWindowContentSignature=signature;
snapshot.State=new BlockSnapshot(categories,bannedWords.Count);ClassicWindowHost.WithWindow<BlockWindow>("block",snapshot.Apply);return;
}
if(blockWindowOpen){blockWindowOpen=false;blockWindowContentSignature="";ClassicWindowHost.CloseWindow("block");}
}
private void UpdateHideWordsWindow(){
if(friendsOpen){
var snapshot=new HideWordsMessage();
if(!hideWordsWindowOpen){hideWordsWindowOpen=true;hideWordsWindowContentSignature="";ClassicWindowHost.ShowWindow("hidewords",()=>new HideWordsWindow());}
if(!ClassicWindowHost.IsFlagSet("hidewords")) return;
// The banned words joined with newlines form the whole signature, so any edit, removal or
// reordering repaints the list.
string signature=string.Join("\n",bannedWords);
if(signature==hideWordsWindowContentSignature) return;
hideWordsWindowContentSignature=signature;
snapshot.State=new Models.HideWordsSnapshot(new List<string>(bannedWords),20,16);ClassicWindowHost.WithWindow<HideWordsWindow>("hidewords",snapshot.Apply);return;
}
if(hideWordsWindowOpen){hideWordsWindowOpen=false;hideWordsWindowContentSignature="";ClassicWindowHost.CloseWindow("hidewords");}
}
private void UpdateFamilyWindow(){
var snapshot=new EConfigApplier();
// Opens or closes only when isFamilyOpen differs from the tracked window state, and clears the
// signature on open.
if(isFamilyOpen!=familyWindowOpen){
familyWindowOpen=isFamilyOpen;
if(isFamilyOpen){familyWindowContentSignature="";ClassicWindowHost.ShowWindow("family",()=>new ContactRowView());}
else ClassicWindowHost.CloseWindow("family");
}
if(!isFamilyOpen || !ClassicWindowHost.IsFlagSet("family")) return;
string signature;
// BuildMarriageKey supplies both the snapshot and the signature it is compared against.
snapshot.State=BuildMarriageKey(out signature);
if(signature!=familyWindowContentSignature){familyWindowContentSignature=signature;ClassicWindowHost.WithWindow<ContactRowView>("family",snapshot.Apply);}
}
// The closure classes the Update*Window methods hand to ClassicWindowHost.WithWindow.
private sealed class NConfigApplier{public TradeState State;public void Apply(TradeWindow w)=>w.ApplySnapshot(State);}
private sealed class TradeListingMessage{public InventorySnapshot State;public void Apply(TradeWindow w)=>w.ApplySnapshot(State);}
private sealed class LConfigApplier{public ShopSnapshot State;public void Apply(PickerPanel w)=>w.ApplySnapshot(State);}
private sealed class MConfigApplier{public StallSnapshot State;public void Apply(StallWindow w)=>w.ApplySnapshot(State);}
private sealed class CraftMessage{public CraftSnapshot State;public void Apply(CraftPanel w)=>w.ApplySnapshot(State);}
private sealed class CraftRecipeMessage{public InventorySnapshot State;public void Apply(CraftPanel w)=>w.ApplySnapshot(State);}
private sealed class IConfigApplier{public SessionSnapshot State;public void Apply(RefineWindow w)=>w.ApplySnapshot(State);}
private sealed class RefineRecipeMessage{public InventorySnapshot State;public void Apply(RefineWindow w)=>w.ApplySnapshot(State);}
private sealed class HConfigApplier{public RecolorSnapshot State;public void Apply(RecolorPopup w)=>w.SetSnapshot(State);}
private sealed class JobNpcMessage{public JobAgencySnapshot State;public void Apply(JobNpcWindow w)=>w.ApplySnapshot(State);}
/// <summary>
/// Storage carries two payloads: ApplyMode and ApplyState are sent separately, so a mode change
/// does not require rebuilding the warehouse snapshot.
/// </summary>
private sealed class StorageMessage{public int Mode;public WarehouseSnapshot State;public void ApplyMode(StorageWindow w)=>w.ApplyMode(Mode);public void ApplyState(StorageWindow w)=>w.ApplySnapshot(State);}
private sealed class ResellMessage{public ResellSnapshot State;public void Apply(InventoryPanel w)=>w.ShowSnapshot(State);}
private sealed class CashShopMessage{public CashShopSnapshot State;public void Apply(ConfirmPanel w)=>w.ApplySnapshot(State);}
private sealed class AwardMessage{public AwardOfSnapshot State;public void Apply(App.Panels.AwardsPanel w)=>w.ApplySnapshot(State);}
private sealed class GConfigApplier{public ProfileState State;public void Apply(ProfileWindow w)=>w.ApplySnapshot(State);}
private sealed class JConfigApplier{public RequestSnapshot State;public void Apply(SearchButtonPanel w)=>w.ApplySnapshot(State);}
private sealed class IRowApplier{public ReportState State;public void Apply(ReportWindow w)=>w.ApplySnapshot(State);}
private sealed class BConfigApplier{public MemoSnapshot State;public void Apply(MinigameMenu w)=>w.ApplySnapshot(State);}
private sealed class BlockMessage{public BlockSnapshot State;public void Apply(BlockWindow w)=>w.ApplySnapshot(State);}
private sealed class HideWordsMessage{public Models.HideWordsSnapshot State;public void Apply(HideWordsWindow w)=>w.ApplySnapshot(State);}
private sealed class EConfigApplier{public FamilySnapshot State;public void Apply(ContactRowView w)=>w.SetSnapshot(State);}
}
}
