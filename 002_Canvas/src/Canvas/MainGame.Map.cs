/*
 * Builds and draws the in-game map overlay, routes overlay modes to their panels, and runs a queue
 * banner and a spreadsheet-style window cover. DrawModeContent picks a panel for the active
 * InputState. For UpperG, DrawMapView sizes and centres the map panel, then draws the stitched map
 * picture, markers, search list and stall list through one map-to-screen function. That function
 * is built from viewOffset and zoomedSize, which ZoomAt and pending focus requests change.
 * DrawMarkers caches its label list between rebuilds. The ToggleExcel path changes the window
 * title and the desktop window state together, and HandleKeyboard and HandleExcelClick can undo
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using App.Region;
using Controls;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Canvas{public partial class MainGame:Game
{
/// <summary>
/// Divides X by 6.35 and Y, less 10, by 3.175, then rounds; (12.7, 16.35) gives cell (2, 2).
/// </summary>
static(int,int)ToGridCell(Vector2 p)=>((int)MathF.Round(p.X/6.35f),(int)MathF.Round((p.Y-10)/3.175f));
/// <summary>
/// Scans the map entries linearly and returns the second item of the first entry whose key matches;
/// an unmatched code comes back unchanged.
/// </summary>
string Translate(string c){for(int i=0;i<GetMapCount();i++){var u=GetMapEntry(i);if(u.Item1==c)return u.Item2;}return c;}
/// <summary>
/// The number is zero-padded to five digits, so 4 becomes "Eft/eft00004".
/// </summary>
void PlayEffect(int v){PlaySoundEffect($"Eft/eft{v:D5}",0);}
/// <summary>
/// Does nothing when sound effects are off or VoiceSink is null; otherwise the name resolves to a
/// .wav under the data root and map root folder.
/// </summary>
void PlaySoundEffect(string n,int c){if(sfxEnabled)VoiceSink?.WriteLevel(Path.Combine(GetDataRoot(),MapData.MapPaths.RootFolder,n+".wav"),c);}
void PlayMusic(string t)=>VoiceSink?.Write(t);
/// <summary>
/// Only the second character matters: '0' plays effect 4, '2' or '3' plays effect 3, and anything
/// else, or a code shorter than two characters, plays nothing.
/// </summary>
void PlayEffectForCode(string t){if(t.Length<2)return;if(t[1]=='0'){PlayEffect(4);return;}if(t[1]=='2'||t[1]=='3')PlayEffect(3);}
/// <summary>
/// Reads the 24-byte PNG signature plus IHDR header and takes big-endian width and height from
/// bytes 16-23; a short read, a tag mismatch or any exception yields 250x250.
/// </summary>
static(int,int)ReadPngSize(string path){try{using var f=File.OpenRead(path);Span<byte> h=stackalloc byte[24];
if(f.Read(h)==24&&h[12]==0x49&&h[13]==0x48&&h[14]==0x44&&h[15]==0x52)return((h[16]<<24)|(h[17]<<16)|(h[18]<<8)|h[19],(h[20]<<24)|(h[21]<<16)|(h[22]<<8)|h[23]);}catch{}return(250,250);}
/// <summary>
/// Clamps the new scale to 0.5-2 and keeps the map point under f fixed: at scale 1 and size 1 with
/// f 100 px right of the view origin and offset 0, x=2 gives size 2 and offset 50, so 100 px still
/// shows point 100. Clearing pendingFocus stops a queued centring from overriding the zoom.
/// </summary>
void ZoomAt(Vector2 f,float x){float s=Math.Clamp(zoomScale*x,.5f,2f);if(zoomedSize<=0||zoomScale<=0||MathF.Abs(s-zoomScale)<.0001f){zoomScale=s;return;}float tw=zoomedSize/zoomScale;var tp=new Vector2(viewBounds.X,viewBounds.Y);var ti=(f-tp)/zoomedSize+viewOffset;float pw=tw*s;viewOffset=ti-(f-tp)/pw;zoomScale=s;zoomedSize=pw;pendingFocus=null;}
(int,int)ComputePanelSize(Viewport v){int b=Math.Min(v.Width,v.Height);var p=CurrentMapState().second.X>0&&CurrentMapState().second.Y>0?CurrentMapState().second:new Vector2(b*0.92f,b*0.75f);p=ClampToViewport(p,v);return((int)p.X,(int)p.Y);}
/// <summary>
/// The lower bound is the smaller of the scaled minimum and 95% of the viewport, so Math.Clamp
/// never gets a minimum above its maximum on tiny screens.
/// </summary>
Vector2 ClampToViewport(Vector2 p,Viewport v)=>new(Math.Clamp(p.X,Math.Min(ui.Sc(360),v.Width*0.95f),v.Width*0.95f),Math.Clamp(p.Y,Math.Min(ui.Sc(240),v.Height*0.95f),v.Height*0.95f));
/// <summary>
/// Centres the rectangle, then shifts it by the offset stored in the current map state.
/// </summary>
Rectangle CenterRect(Viewport v,int w,int h){var o=new Vector2((v.Width-w)/2f,(v.Height-h)/2f)+CurrentMapState().first;return new((int)o.X,(int)o.Y,w,h);}
Rectangle GetCornerHandle(Rectangle w){int s=ui.Sc(26);return new Rectangle(w.Right-s,w.Bottom-s,s,s);}
/// <summary>
/// The corner handle is tested first, so it resizes both axes even on mobile; elsewhere the 44-unit
/// title band is excluded and only the right or bottom 8-unit edge resizes one axis.
/// </summary>
Vector2 GetResizeDirection(Rectangle w,Vector2 p){if(UiToolkit.Contains(GetCornerHandle(w),p))return Vector2.One;if(IsMobilePlatform()||!UiToolkit.Contains(w,p))return Vector2.Zero;int b=ui.Sc(8);if(p.Y<w.Y+ui.Sc(44))return Vector2.Zero;if(p.X>=w.Right-b)return Vector2.UnitX;if(p.Y>=w.Bottom-b)return Vector2.UnitY;return Vector2.Zero;}
/// <summary>
/// Returns ui.Button's result unchanged; when d is set, a cyan bar is drawn 5 units above the
/// bottom, inset 8 units on each side.
/// </summary>
bool DrawButton(Rectangle r,string t,bool d){bool over=ui.Button(r,t,13);if(d)ui.RoundRect(new Rectangle(r.X+ui.Sc(8),r.Bottom-ui.Sc(5),r.Width-ui.Sc(16),ui.Sc(2)),UiToolkit.Cyan(200),ui.Sc(1));return over;}
/// <summary>
/// pendingFocus is shifted by 25 on each axis, the same shift DrawMapView adds to focusPoint when
/// drawing its highlight dot.
/// </summary>
void FocusAt(int f,int x){pendingFocus=new Vector2(f+25,x+25);focusPoint=new Vector2(f,x);focusTimer=3;dragThreshold=5;}
/// <summary>
/// The label list is rebuilt at most once per 300 units of now. Between rebuilds the cached labels
/// are only redrawn.
/// </summary>
void DrawMarkers(Rectangle area,long now,Func<Vector2,Vector2> toScreen,Vector2 playerPosition){if(now>=nextRefreshTick){nextRefreshTick=now+300;floatingLabels.Clear();
// Ordinal sets make friend and favourite matching case-sensitive.
var friends=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
var favorites=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
foreach(var friend in renderer.Friends){friends.Add(friend.Name);if(friend.Favorite)favorites.Add(friend.Name);}
var seen=new HashSet<string>(StringComparer.Ordinal);
// Flashes without a name or carrying the player's own nickname are skipped, and only the first
// flash per name is kept.
foreach(var flash in flashes){string name=flash.Item1;int tileX=flash.Item2,tileY=flash.Item3;bool favorite=flash.Item4;if(name.Length==0||name==nickname)continue;
if(!seen.Add(name))continue;
// A favourite flash gets kind 2, any other flash kind 1.
floatingLabels.Add((TileCoordToScreen(tileX,tileY),favorite?2:1,name));}
// A non-generation-5 avatar is labelled only if its SourceIndex is positive and its name is a
// friend's.
foreach(var avatar in avatarById.Values){if(avatar.Name.Length==0)continue;var position=TileToWorld(avatar.Motion.WorldPosition.X,avatar.Motion.WorldPosition.Y);
// seen is shared with the flashes, so an avatar already labelled from a flash isn't added twice.
// Generation 5 avatars bypass this dedupe.
if(avatar.Generation==5)floatingLabels.Add((position,3,avatar.Name));else if(avatar.SourceIndex>0&&friends.Contains(avatar.Name)&&seen.Add(avatar.Name))floatingLabels.Add((position,favorites.Contains(avatar.Name)?2:1,avatar.Name));}}
// Kind 1 shows under filter 0 or 2, kind 2 under 0, 2 or 3, and kind 3 under 0 or 4. Points more
// than 60 px outside area are culled.
foreach(var marker in floatingLabels){var point=marker.Item1;int kind=marker.Item2;string label=marker.Item3;bool show;switch(kind){case 1:show=filterMode==0||filterMode==2;break;case 2:show=filterMode==0||(filterMode>=2&&filterMode<=3);break;case 3:show=filterMode==0||filterMode==4;break;default:show=false;break;}if(!show)continue;var screenPoint=toScreen(point);if(screenPoint.X<area.X-60||screenPoint.Y<area.Y-60||screenPoint.X>area.Right+60||screenPoint.Y>area.Bottom+60)continue;
// Kind 3 is orange, kind 2 yellow, kind 1 blue.
var color=kind==3?new Color(255,140,58):kind==2?new Color(255,210,74):new Color(62,200,255);this.DrawDot(screenPoint,ui.Sc(9),color);
// Font size never drops below 9; the label is centred horizontally just below the dot.
var font=fontSystem.GetFont(Math.Max(9,(int)(10*ui.ScaleFactor())));var textSize=font.MeasureString(label);var textPosition=new Vector2(screenPoint.X-textSize.X/2,screenPoint.Y+ui.Sc(7));
// The dark copy is offset by one pixel and drawn first, so it shows as a shadow behind the
// coloured text.
spriteBatch.DrawString(font,label,textPosition+Vector2.One,new Color(0,0,0,220));spriteBatch.DrawString(font,label,textPosition,kind==3?new Color(255,230,207):kind==2?new Color(255,243,214):new Color(234,247,255));}
// The player dot skips the filter and the cull, and it is drawn after all labels so it stays on
// top.
var playerPoint=toScreen(playerPosition);this.DrawDot(playerPoint,ui.Sc(11),new Color(235,40,40));}
/// <summary>
/// Draws a white disc 4 units wider, then the coloured disc; a corner radius of half the size makes
/// each square round.
/// </summary>
void DrawDot(Vector2 c,int d,Color g){var o=d+ui.Sc(4);ui.RoundRect(new Rectangle((int)c.X-o/2,(int)c.Y-o/2,o,o),Color.White,o/2);ui.RoundRect(new Rectangle((int)c.X-d/2,(int)c.Y-d/2,d,d),g,d/2);}
void DrawSearchPanel(Rectangle area){ui.DrawPanel(area);int m=ui.Sc(10);
var f=new Rectangle(area.X+m,area.Y+m,area.Width-m*2,ui.Sc(34));
// The field border turns cyan while the region input is being edited.
var p=UiToolkit.Contains(f,pointerPosition);ui.RoundRect(f,isRegionEdit?UiToolkit.Cyan(110):UiToolkit.Steel(70),ui.Sc(7));ui.RoundRect(new Rectangle(f.X+ui.Sc(1),f.Y+ui.Sc(1),f.Width-ui.Sc(2),f.Height-ui.Sc(2)),new Color(12,16,26,235),ui.Sc(6));
float qi=f.X+ui.Sc(10),qx=f.Y+ui.Sc(8);
DrawTextField(regionInput,isRegionEdit,qi,qx,14,Localize("건물 이름 검색"),new Color(140,150,164),f);
// A click inside the field opens the stall browser if editing hasn't started, then moves the caret
// to the click position.
if(ui.Clicked()&&!ui.ClickConsumed()&&p&&UiToolkit.Contains(f,clickPosition)){if(!isRegionEdit)OpenStallBrowser();SetCaretFromPoint(regionInput,qi,clickPosition.X,14);}
var g=new Rectangle(area.X+m,f.Bottom+ui.Sc(8),area.Width-m*2,area.Bottom-m-(f.Bottom+ui.Sc(8)));
int rowH=ui.Sc(34);
var vis=new System.Collections.Generic.List<(string,int,int)>();
// An empty query lists every building; otherwise a case-insensitive substring match filters by
// name.
foreach(var s in buildingEntries)if(regionInput.IsEmpty||s.Item1.Contains(regionInput.Text,StringComparison.OrdinalIgnoreCase))vis.Add(s);
// Returns before the scroll area is set up, showing different text for no buildings versus no
// matches.
if(vis.Count==0){ui.DrawTextCentered(buildingEntries.Count==0?Localize("등록된 건물이 없습니다"):Localize("검색 결과 없음"),g,13,new Color(150,160,172));return;}
ui.ScrollArea(77000,g,vis.Count*rowH,ref listScroll);
// Row layout starts above the list top by the scroll amount.
var sc=ui.BeginClip(g);int fst=g.Y-(int)listScroll;
foreach(var s in vis){var o=new Rectangle(g.X,fst,g.Width,rowH-ui.Sc(3));fst+=rowH;
// Off-screen rows are skipped but still advance the row position, so scrolling keeps each row in
// its place.
if(o.Bottom<g.Y||o.Y>g.Bottom)continue;
bool over=UiToolkit.Contains(o,pointerPosition)&&UiToolkit.Contains(g,pointerPosition);ui.RoundRect(o,over?UiToolkit.Cyan(70):UiToolkit.Steel(140),ui.Sc(6));
ui.DrawText(s.Item1,new Vector2(o.X+ui.Sc(10),o.Y+ui.Sc(8)),13,Color.White);
// The click must land inside both the list area and the row, so clipped-off row parts don't
// respond.
if(ui.Clicked()&&!ui.ClickConsumed()&&over&&UiToolkit.Contains(g,clickPosition)&&UiToolkit.Contains(o,clickPosition))FocusAt(s.Item2,s.Item3);}
ui.EndClip(sc);}
/// <summary>
/// The map picture: BuildMapTiles' grid of PNGs under the Street folder, stitched once per map into mapPicture and drawn at map point
/// (0,0). A missing tile stays a blank cell of ReadPngSize's 250x250.
/// </summary>
void DrawMapPicture(Func<Vector2,Vector2> g){if(mapPicturePath!=scriptPath){mapPicture?.Dispose();mapPicture=null;mapPicturePath=scriptPath;var t=BuildMapTiles(scriptPath);if(t==null)return;
string TilePath(string name)=>Path.Combine(MapData.MapPaths.RootFolder,name+".png");var s=t.Select(r=>r.Select(n=>n==null?(0,0):ReadPngSize(TilePath(n))).ToArray()).ToArray();
// Width is the widest row's summed tile width and height is the sum of each row's tallest tile:
// rows of 250+100 and 300 wide, 250 and 150 tall, give 350x400. The zeroed Color array clears it
// to transparent.
var x=new Texture2D(GraphicsDevice,s.Max(r=>r.Sum(q=>q.Item1)),s.Sum(r=>r.Max(q=>q.Item2)));x.SetData(new Color[x.Width*x.Height]);mapPicture=x;
// y steps by each row's tallest tile and l by each tile's header width; a tile that fails to load
// leaves its cell blank.
for(int i=0,y=0;i<t.Length;y+=s[i].Max(q=>q.Item2),i++)for(int j=0,l=0;j<t[i].Length;l+=s[i][j].Item1,j++)if(t[i][j]!=null)try{using var f=File.OpenRead(TilePath(t[i][j]));var im=StbImageSharp.ImageResult.FromStream(f,StbImageSharp.ColorComponents.RedGreenBlueAlpha);x.SetData(0,new Rectangle(l,y,im.Width,im.Height),im.Data,0,im.Data.Length);}catch{}}
// Scaled by zoomedSize, so map units map to screen pixels the same way as the markers.
if(mapPicture is Texture2D p)spriteBatch.Draw(p,g(Vector2.Zero),null,Color.White,0,Vector2.Zero,zoomedSize,SpriteEffects.None,0);}
void DrawMapView(Viewport v){var(w,h)=ComputePanelSize(v);var p=CenterRect(v,w,h);boundsRect=p;ui.DrawPanel(p);int m=ui.Sc(10),sw=ui.Sc(200);
ui.DrawTextCentered(Translate(scriptPath),new Rectangle(p.X,p.Y+ui.Sc(10),w,ui.Sc(26)),17,UiToolkit.TextColor);
// Closing leaves the map, returns to UpperA and skips the rest of the frame's drawing.
if(ui.Button(new Rectangle(p.Right-ui.Sc(40),p.Y+ui.Sc(8),ui.Sc(30),ui.Sc(28)),"X",14)){LeaveMap();currentMode=InputState.UpperA;return;}
// The map area is the panel minus the 200-unit sidebar, three margins and the title band; scale
// and size start at 1 when unset.
var a=new Rectangle(p.X+m,p.Y+ui.Sc(44),w-sw-m*3,h-ui.Sc(44)-m);viewBounds=a;if(zoomedSize<=0)zoomedSize=zoomScale=1;ui.RoundRect(a,new Color(20,26,36,235),ui.Sc(6));
// Centres the focus point: a 400x300 area at zoom 2 puts the offset 100 left and 75 above it.
if(pendingFocus is Vector2 f){viewOffset=f-new Vector2(a.Width,a.Height)/(2*zoomedSize);pendingFocus=null;}
// Each 120 units of borderWidth multiply the zoom by 1.1 around the pointer.
if(borderWidth!=0&&UiToolkit.Contains(a,pointerPosition))ZoomAt(pointerPosition,MathF.Pow(1.1f,borderWidth/120f));
Func<Vector2,Vector2> g=q=>new Vector2(a.X,a.Y)+(q-viewOffset)*zoomedSize;var c=ui.BeginClip(a);DrawMapPicture(g);
if(focusTimer>0)DrawDot(g(focusPoint+new Vector2(25)),ui.Sc(14),UiToolkit.Cyan(230));
DrawMarkers(a,gameClock.ElapsedMilliseconds,g,TileCoordToScreen(walker.TileX,walker.TileY));ui.EndClip(c);
// The sidebar is split into equal halves; the stall list receives the visible map size in map
// units.
int sh=(a.Height-m)/2;DrawSearchPanel(new Rectangle(a.Right+m,a.Y,sw,sh));DrawStallList(new Rectangle(a.Right+m,a.Y+sh+m,sw,sh),a.Width/zoomedSize,a.Height/zoomedSize);}
/// <summary>
/// Fixed 300x170 dialog whose message depends on mapUnavailable; its button returns to UpperA.
/// </summary>
void DrawMapDialog(Viewport v){int w=ui.Sc(300),h=ui.Sc(170);var p=new Rectangle((v.Width-w)/2,(v.Height-h)/2,w,h);boundsRect=p;ui.DrawPanel(p);
ui.DrawTextCentered(Localize("지도"),new Rectangle(p.X,p.Y+ui.Sc(18),w,ui.Sc(28)),19,UiToolkit.TextColor);
ui.DrawTextCentered(mapUnavailable?Localize("이 지역에서는 지도를 볼 수 없어요"):Localize("지도 정보 불러오는 중…"),new Rectangle(p.X,p.Y+ui.Sc(58),w,ui.Sc(24)),14,new Color(185,198,214));
int bh=ui.Sc(42);if(ui.Button(new Rectangle(p.X+ui.Sc(20),p.Bottom-bh-ui.Sc(16),w-ui.Sc(40),bh),Localize("닫기"),15))currentMode=InputState.UpperA;}
public bool IsQueued2()=>queuePosition>0;
/// <summary>
/// queueBottom is reset first so it reads 0 whenever the banner is hidden.
/// </summary>
void DrawQueueBanner(Viewport v){queueBottom=0;if(queuePosition<=0)return;
bool portrait=v.Height>v.Width;int left=Math.Max(ui.Sc(12),(int)GetSafeTop(portrait)+ui.Sc(4))-ui.Sc(6);
// The banner stacks below the name tag if drawn, else below the bars, else below the safe-area
// margin.
int top=(nameTagBottom>0?nameTagBottom:barsBottom>0?barsBottom:Math.Max(ui.Sc(12),(int)GetSafeBottom(portrait)+ui.Sc(4)))+ui.Sc(8);
string label=LocalizeFormat("입장 대기 {0}번째",queuePosition);int pad=ui.Sc(10),ch=ui.Sc(26);
int textW=(int)ui.MeasureTextWidth(label,12.5f)+pad*2;
int btnW=ui.Sc(46);
var r=new Rectangle(left,top,textW+btnW+ui.Sc(6),ch);
ui.RoundRect(r,new Color(28,52,96,190),ui.Sc(9));
ui.DrawTextCentered(label,new Rectangle(r.X,r.Y,textW,ch),12.5f,new Color(206,226,255));
var btn=new Rectangle(r.Right-btnW-ui.Sc(4),r.Y+ui.Sc(3),btnW,ch-ui.Sc(6));
// Cancelling also clears the local position and label, so the banner disappears on the same frame.
if(ui.Button(btn,Localize("취소"),11.5f)){gameSession?.CancelQueue();queuePosition=0;queueLabel="";}
// Other layout code can read queueBottom to place elements below the banner.
queueBottom=r.Bottom;}
/// <summary>
/// Relies on enum order: LowerA plus every value from LowerB through LowerG count as overlays.
/// </summary>
static bool IsOverlayMode(InputState x)=>(x==InputState.LowerA||(x>=InputState.LowerB&&x<=InputState.LowerG));
static bool CanInteract(InputState x)=>x!=InputState.LowerB&&(x<InputState.LowerF||x>InputState.LowerG);
/// <summary>
/// Non-overlay modes are ignored; selecting an overlay restarts its fade.
/// </summary>
void SetMode(InputState x){if(!IsOverlayMode(x))return;activeSelector=x;modeTimer=0;}
/// <summary>
/// The fade timer is capped at 0.14 s, and negative time steps add nothing.
/// </summary>
void AdvanceModeTimer(float s){if(modeTimer<.14f)modeTimer=Math.Min(.14f,modeTimer+MathF.Max(0,s));}
/// <summary>
/// Only the active selector fades; at 0.07 s it returns 0.5, and every other mode returns 1.
/// </summary>
float GetModeAlpha(InputState x)=>x!=activeSelector?1:Math.Clamp(modeTimer/.14f,0,1);
void DrawMode(Viewport v,InputState x){if(!IsOverlayMode(x)){if(!classicUi)this.DrawMenuButtons(v);return;}
// Dimming reaches its 150 maximum when alpha is about 0.77; at 0.5 it is 97 after truncation.
if(CanInteract(x)){float t=this.GetModeAlpha(x);ui.DimScreen(v,(byte)Math.Clamp(150*Math.Min(1,t*1.3f),0,150));}
this.RunMode(v,x);}
void RunMode(Viewport v,InputState x){var w=this;
// UpperE skips the availability check; a failed check drops back to UpperA and draws nothing.
if(x!=InputState.UpperE){bool h=false;this.CheckPanelAvailable(x,ref h);if(h){currentMode=InputState.UpperA;return;}}
this.OpenPanel(v,x,()=>w.DrawModeContent(v,x));}
/// <summary>
/// UpperG shows the full map view only when mapViewOn is set, else the loading or unavailable
/// dialog.
/// </summary>
void DrawModeContent(Viewport v,InputState x){switch(x){case InputState.LowerA:DrawBusMap(v);break;case InputState.LowerB:DrawInventory(v);break;case InputState.UpperC:DrawSettings(v);break;case InputState.LowerC:DrawFriendsPanel(v);break;case InputState.UpperD:this.RunInScaledViewport(v,244,430,isInputFocused,this.DrawTradeScreen);break;case InputState.LowerD:this.RunInScaledViewport(v,360,forceOpen?240:180,bodyFocused||isCameraLocked,this.DrawSocialPanel);break;case InputState.UpperE:DrawJobPanel(v);break;case InputState.LowerE:this.DrawSkillMenu(v);break;case InputState.UpperF:DrawCharacterInfo(v);break;case InputState.LowerF:DrawShop(v);break;case InputState.UpperG:if(mapViewOn)DrawMapView(v);else DrawMapDialog(v);break;case InputState.LowerG:DrawShopAdmin(v);break;}}
bool IsExcelOpen()=>isExcelOpen;
/// <summary>
/// Acts only on desktop once the classic window host is initialised; EndSession below mirrors it.
/// </summary>
void BeginSession(){if(!IsDesktopPlatform()||!ClassicWindowHost.IsInitialized())return;ClassicWindowHost.CollapseAll();}
void EndSession(){if(!IsDesktopPlatform()||!ClassicWindowHost.IsInitialized())return;ClassicWindowHost.RestoreHidden();}
void ToggleExcel(string n){
if(IsMobilePlatform())return;if(isExcelOpen){isExcelOpen=false;base.Window.Title=Localize("조이톡");EndSession();}else{
// A blank name gets a default file name, and a name without a dot gets ".xlsx"; the title becomes
// that name plus " - Excel".
excelFileName=string.IsNullOrWhiteSpace(n)?"분기실적_정리_v3.xlsx":n!.Contains('.')?n!.Trim():n!.Trim()+".xlsx";isExcelOpen=true;base.Window.Title=excelFileName+" - Excel";if(currentMode==InputState.UpperB)currentMode=InputState.UpperA;
BeginSession();if(!isPaused&&!HasBlockingState())OpenInput();}}
/// <summary>
/// Escape counts only on the frame it goes down, compared with the stored keyboardState; otherwise
/// input stays open while in UpperA, and the method returns false.
/// </summary>
bool HandleKeyboard(KeyboardState s){if(!isExcelOpen)return false;if(s.IsKeyDown(Keys.Escape)&&!keyboardState.IsKeyDown(Keys.Escape)){ToggleExcel(null);return true;}if(!isPaused&&currentMode==InputState.UpperA&&!HasBlockingState())OpenInput();return false;}
void HandleExcelClick(Vector2 p){if(isExcelOpen&&UiToolkit.Contains(closeButtonBounds,p))ToggleExcel(null);}
}}
