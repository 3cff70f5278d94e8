/*
 * Shows pictures that players send as bubbles above their avatars, and opens a full-screen viewer
 * when a bubble is tapped. It also draws item name labels, runs a notification-consent dialog and
 * handles a two-step confirmation for selling to the dealer. ShowImageBubble stores a SpriteEntry
 * in rooms, keyed by player id, and UpdateToasts counts each entry's scale down as its remaining
 * lifetime. DrawToasts decodes a texture or sprite sheet lazily and records the drawn box in
 * sourceRect, and HandleToastTap hit-tests against that box. The viewer keeps its own decoded
 * copies in avatarTexture and lobby, with viewingId at -1 while closed, and CloseViewer releases
 * them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using App.Region;
namespace Canvas {
    public partial class MainGame:Microsoft.Xna.Framework.Game {
/// <summary>
/// Draws one wrapped label per item card, skipping cards whose character is missing or currently
/// actionable.
/// </summary>
void DrawItemLabels(Matrix transform,float zoom)
{
if(itemCards.Count==0)return;
foreach(var card in itemCards)
{
var item=FindCharacter(card.Key);
if(item==null||activeScene.IsActionable(item))continue;
Rectangle? frame=activeScene.GetFrameBounds(item,cellSize);
Rectangle bounds=activeScene.GetDisplayBounds(item,cellSize);
// Grid positions are converted to pixels with a fixed 32-unit tile, so all offsets below are
// relative to the item's tile origin.
float tileX=item.GridX*32f,tileY=item.GridY*32f;
float shiftX=0f,shiftY=0f;
// A selectable item may be partway through an animated move, so the label follows the animated
// position's offset from the tile.
if(item.IsSelectable){var(animX,animY)=item.GetAnimatedPosition();shiftX=animX-tileX;shiftY=animY-tileY;}
float top=(frame.HasValue?frame.GetValueOrDefault().Y:bounds.Y)-tileY;
// limit only ever decreases, so the label stays anchored at the highest top seen so far: tops of
// -40 and then -20 keep -40, which stops the label from bobbing with the frame.
if(top<card.Value.limit)card.Value.limit=top;
float centerX=bounds.X+bounds.Width/2f+shiftX;
float baseY=tileY+card.Value.limit+shiftY;
var anchor=new System.Numerics.Vector2(centerX+16f,baseY-4f+51f+16f-GetNameTagOffset());
DrawWrappedText(card.Value.label,card.Value.minimum,card.Value.maximum,false,anchor,0f,transform,zoom,false,NeutralFillColor);
}
}
public bool IsViewerOpen(){return viewingId>=0;}
void ShowImageBubble(int playerId,string image,bool shareable,string sheetImage="",string sheetSpec="")
{
if(string.IsNullOrEmpty(image))return;
// Removing the player's earlier bubble first disposes its textures, so replacing a bubble does not
// leak GPU memory.
RemoveToast(playerId);
// scale is used as the remaining lifetime in seconds, so a new bubble lasts 30 seconds, and
// frameTicks marks the start of any sheet animation.
rooms[playerId]=new SpriteEntry{name=image,isLoaded=shareable,scale=30f,category=sheetImage??"",description=sheetSpec??"",frameTicks=Environment.TickCount64};
// For the local player only fontScale is reset. Other players have the Brightness and Rotation of
// their avatar reset, if they have one.
if(playerId==gameSession.GetLocalPlayerId()){fontScale=0f;return;}
if(avatarById.TryGetValue(playerId,out var avatar)){avatar.Brightness=0f;avatar.Rotation=0f;}
}
void RemoveToast(int playerId)
{
// Both the plain texture and any sprite sheet texture belong to the entry, so both are disposed
// before the entry is removed.
if(rooms.TryGetValue(playerId,out var bubble)){bubble.texture?.Dispose();bubble.sheet?.sheetTexture.Dispose();rooms.Remove(playerId);}
}
void ClearToasts()
{
foreach(var entry in rooms){entry.Value.texture?.Dispose();entry.Value.sheet?.sheetTexture.Dispose();}
rooms.Clear();
// The viewer holds its own textures, so it is closed separately after the bubbles are cleared.
if(viewingId>=0)CloseViewer();
}
void UpdateToasts(float deltaSeconds)
{
if(rooms.Count==0)return;
// Hover tracking uses the mouse only off mobile. On mobile, isFlipped changes only through
// HandleToastTap.
bool usesMouse=!IsMobilePlatform();
Point mouse=default;
if(usesMouse){var state=Mouse.GetState();mouse=new Point(state.X,state.Y);}
List<int>expired=null;
foreach(var entry in rooms)
{
entry.Value.scale-=deltaSeconds;
// sourceRect holds the screen box from the last draw, so hover is tested against where the bubble
// last appeared.
if(usesMouse)entry.Value.isFlipped=entry.Value.sourceRect.Contains(mouse);
// Expired ids are collected here and removed after the loop, because the dictionary cannot be
// modified while it is being enumerated.
if(entry.Value.scale<=0f)(expired??=new List<int>()).Add(entry.Key);
}
if(expired!=null)foreach(int id in expired)RemoveToast(id);
}
/// <summary>
/// Decodes base64 image data to RGBA, premultiplies the colour by alpha, and uploads it as a new
/// Texture2D.
/// </summary>
Texture2D DecodeTexture(string base64)
{
Texture2D texture=null;
try
{
using var stream=new System.IO.MemoryStream(System.Convert.FromBase64String(base64));
var image=StbImageSharp.ImageResult.FromStream(stream,StbImageSharp.ColorComponents.RedGreenBlueAlpha);
var pixels=image.Data;
// MonoGame Color는 프리멀티플라이드이므로 미리 곱해진 값으로 올림
for(int i=0;i<pixels.Length;i+=4)
{
byte alpha=pixels[i+3];
// For example, alpha 128 with red 200 gives 200*128/255 = 100. The byte product is computed as
// int, so it cannot overflow before the division.
if(alpha!=255){pixels[i]=(byte)(pixels[i]*alpha/255);pixels[i+1]=(byte)(pixels[i+1]*alpha/255);pixels[i+2]=(byte)(pixels[i+2]*alpha/255);}
}
texture=new Texture2D(GraphicsDevice,image.Width,image.Height);
texture.SetData(pixels);
return texture;
}
catch{texture?.Dispose();return null;}
}
/// <summary>
/// spec is a comma-separated list of frame width, frame height, columns and then one duration per
/// frame. Frames are laid out row by row on the decoded image.
/// </summary>
SpriteSheet BuildViewerSheet(string image,string spec)
{
if(string.IsNullOrEmpty(image)||string.IsNullOrEmpty(spec))return null;
string[] parts=spec.Split(',');
// Fewer than five fields means fewer than two frame durations, which is rejected.
if(parts.Length<5)return null;
int[] values=new int[parts.Length];
for(int i=0;i<parts.Length;i++)if(!int.TryParse(parts[i],out values[i]))return null;
int frameWidth=values[0],frameHeight=values[1],columns=values[2];
int frameCount=values.Length-3;
if(frameWidth<=0||frameHeight<=0||columns<=0)return null;
Texture2D texture=DecodeTexture(image);
if(texture==null)return null;
// Rows are computed by rounding up: 5 frames in 2 columns need 3 rows.
int rows=(frameCount+columns-1)/columns;
// The decoded image must cover the whole frame grid. Otherwise the texture is disposed here, since
// nothing else owns it.
if(texture.Width<frameWidth*columns||texture.Height<frameHeight*rows){texture.Dispose();return null;}
int[] durations=new int[frameCount];
int total=0;
// Each duration is floored at 20 ms, and period receives the summed duration rather than the
// number of frames. For example, spec 64,64,2,10,50,100 gives durations 20,50,100 and a total of
// 170.
for(int i=0;i<frameCount;i++){durations[i]=Math.Max(20,values[i+3]);total+=durations[i];}
return new SpriteSheet{sheetTexture=texture,frameWidth=frameWidth,frameHeight=frameHeight,columns=columns,frameDurations=durations,period=total};
}
SpriteSheet EnsureSheet(SpriteEntry bubble)
{
// isAnimated records that a build was already attempted, so a spec that fails is not decoded again
// on every frame.
if(bubble.sheet!=null||bubble.isAnimated||bubble.category.Length==0)return bubble.sheet;
bubble.isAnimated=true;
bubble.sheet=BuildViewerSheet(bubble.category,bubble.description);
return bubble.sheet;
}
Texture2D LoadToastImage(SpriteEntry bubble)
{
// The cached texture is reused only while path still matches the current name. A failed decode
// leaves texture null, so the next call tries again.
if(bubble.texture!=null&&bubble.path==bubble.name)return bubble.texture;
bubble.texture?.Dispose();
bubble.texture=DecodeTexture(bubble.name);
bubble.path=bubble.texture!=null?bubble.name:null;
return bubble.texture;
}
void DrawToasts(Matrix transform,float zoom)
{
if(rooms.Count==0)return;
foreach(var entry in rooms)
{
int playerId=entry.Key;SpriteEntry bubble=entry.Value;
System.Numerics.Vector2 position;float height;
// The local player's bubble follows walker and playerScale. A remote bubble whose avatar is not
// present is skipped, but it stays in rooms until it expires.
if(playerId==gameSession.GetLocalPlayerId()){position=walker.WorldPosition;height=playerScale;}else if(!avatarById.TryGetValue(playerId,out var avatar))continue;else{position=avatar.Motion.WorldPosition;height=avatar.ScaleX;}
var sheet=EnsureSheet(bubble);
// A sheet takes priority over the still image, and the frame is chosen from the milliseconds
// elapsed since the bubble was created.
if(sheet!=null)DrawToast(bubble,sheet.sheetTexture,sheet.GetFrameRect(Environment.TickCount64-bubble.frameTicks),position,height,transform,zoom);else{var texture=LoadToastImage(bubble);if(texture!=null)DrawToast(bubble,texture,texture.Bounds,position,height,transform,zoom);}
}
}
void DrawToast(SpriteEntry bubble,Texture2D texture,Rectangle source,System.Numerics.Vector2 anchor,float height,Matrix transform,float zoom)
{
float left=anchor.X-16f;float top=anchor.Y-16f;
// The world anchor is lifted 121 units plus half the avatar height and then transformed into
// screen space, so the layout below works in screen pixels.
Vector2 screen=Vector2.Transform(new Vector2(left,top-121f-height/2f),transform);
// Fades out only during the last second of life: a remaining scale of 0.4 draws at 40% opacity.
float fade=bubble.scale<1f?MathF.Max(0f,bubble.scale):1f;
if(photoFrameMode)
{
// In photo frame mode the image is fitted into a 34-unit square: a 68x34 source gives fit 0.5, or
// 34x17 before zoom.
float fit=Math.Min(34f/source.Width,34f/source.Height);
float imageW=source.Width*fit*zoom;float imageH=source.Height*fit*zoom;
float border=2.5f*zoom;                 // 흰 테두리
float boxW=imageW+border*2;float boxH=imageH+border*2;
float boxX=screen.X-boxW/2f;float boxY=screen.Y-boxH+70f*zoom;
// A translucent shadow panel is drawn one zoom unit down and to the right, behind the white frame.
DrawRoundedPanel(boxX+zoom,boxY+zoom,boxW,boxH,3*zoom,new Color(0,0,0,(int)(90*fade)));
spriteBatch.Draw(pixelTexture,new Rectangle((int)boxX,(int)boxY,(int)boxW,(int)boxH),new Color(248,248,248)*fade);
spriteBatch.Draw(texture,new Rectangle((int)(boxX+border),(int)(boxY+border),(int)imageW,(int)imageH),source,Color.White*fade);
// The screen box is stored so that hover, taps and HandleToastTap test against the drawn area.
bubble.sourceRect=new Rectangle((int)boxX,(int)boxY,(int)boxW,(int)boxH);
}
else
{
float fit=Math.Min(128f/source.Width,128f/source.Height);
float imageW=source.Width*fit*zoom;float imageH=source.Height*fit*zoom;
float pad=4f*zoom;
float boxW=imageW+pad*2f,boxH=imageH+pad*2f;
float boxX=screen.X-boxW/2f;float boxY=screen.Y-boxH+70f*zoom;
// A flipped (hovered or tapped) bubble draws a darker panel and a brighter image: at full opacity
// the shade is 180 instead of 110.
float emphasis=bubble.isFlipped?0.9f:0.55f;byte shade=(byte)(200f*emphasis*fade);float tint=emphasis*fade;
DrawRoundedPanel(boxX,boxY,boxW,boxH,8f*zoom,new Color((byte)0,(byte)0,(byte)0,shade));
spriteBatch.Draw(texture,new Rectangle((int)(boxX+pad),(int)(boxY+pad),(int)imageW,(int)imageH),source,Color.White*tint);
bubble.sourceRect=new Rectangle((int)boxX,(int)boxY,(int)boxW,(int)boxH);
}
}
/// <summary>
/// Returns true when a bubble consumes the tap. The first entry whose box contains the point wins.
/// </summary>
bool HandleToastTap(Vector2 point)
{
if(rooms.Count==0)return false;
int hitId=-1;SpriteEntry hit=null;
foreach(var entry in rooms)if(entry.Value.sourceRect.Contains((int)point.X,(int)point.Y)){hitId=entry.Key;hit=entry.Value;break;}
if(hit==null)return false;
if(photoFrameMode){OpenViewer(hitId,hit);return true;}
// Outside photo frame mode, the first tap only marks the bubble flipped and a second tap opens the
// viewer. On desktop, hover has already set the flag, so one click opens it.
if(!hit.isFlipped){hit.isFlipped=true;return true;}
OpenViewer(hitId,hit);return true;
}
void OpenViewer(int playerId,SpriteEntry bubble)
{
avatarTexture?.Dispose();
viewingId=playerId;viewerZoom=1f;cameraOffset=Vector2.Zero;
// The viewer decodes its own copy, so the bubble expiring or being disposed does not affect what
// is shown.
avatarTexture=DecodeTexture(bubble.name);
// viewerImageLoaded is cleared so that SetViewerImage may replace the image once for this viewing.
ownerName3=bubble.name;viewerFlagged=bubble.isLoaded;viewerImageLoaded=false;
lobby?.sheetTexture.Dispose();lobby=BuildViewerSheet(bubble.category,bubble.description);viewerTime=bubble.frameTicks;
// A view is reported only for shareable bubbles (isLoaded) and only when logged in.
if(bubble.isLoaded&&IsLoggedIn())gameSession.ReportImageViewed(playerId);
}
void SetViewerImage(int playerId,string image)
{
// Accepts an image only for the player currently being viewed and only once per opening. A failed
// decode keeps the existing texture.
if(viewingId!=playerId||viewerImageLoaded||string.IsNullOrEmpty(image))return;
var texture=DecodeTexture(image);
if(texture==null)return;
avatarTexture?.Dispose();
avatarTexture=texture;ownerName3=image;viewerImageLoaded=true;
}
void CloseViewer()
{
avatarTexture?.Dispose();avatarTexture=null;
lobby?.sheetTexture.Dispose();lobby=null;
viewingId=-1;ownerName3=null;viewerImageLoaded=false;
}
/// <summary>
/// Fits a frame inside the viewport less a 32-pixel margin, scales it by viewerZoom and centres it
/// plus the pan offset. An 800x600 viewport and a 200x100 source give fit 3.68, or 736x368.
/// </summary>
Rectangle GetViewerBounds(Viewport viewport,Texture2D texture)
{
int sourceW=lobby?.frameWidth??texture.Width;
int sourceH=lobby?.frameHeight??texture.Height;
float margin=32f;
float areaW=viewport.Width-margin*2f,areaH=viewport.Height-margin*2f;
float fit=Math.Min(areaW/sourceW,areaH/sourceH)*viewerZoom;
int width=(int)(sourceW*fit),height=(int)(sourceH*fit);
int centerX=viewport.Width/2+(int)cameraOffset.X,centerY=viewport.Height/2+(int)cameraOffset.Y;
return new(centerX-width/2,centerY-height/2,width,height);
}
void GetShareButtonLayout(Viewport viewport,out Rectangle saveRect,out Rectangle shareRect,out Rectangle closeRect,out bool canShare)
{
// Save needs only a sharer, while share also needs it to be connected, so the row holds one to
// three buttons.
canShare=sharer?.IsConnected()??false;
bool canSave=sharer!=null;
int count=1+(canSave?1:0)+(canShare?1:0);
int gap=ScaleValue(26f);
// Buttons shrink below the scaled 60 only when that many buttons and gaps would not fit across the
// viewport.
int size=Math.Min(ScaleValue(60f),(viewport.Width-gap*(count+1))/count);
int total=size*count+gap*(count-1);
int left=(viewport.Width-total)/2;
// The row sits above the bottom edge, adjusted by WindowBounds.Top.
int top=viewport.Height-size-ScaleValue(22f)-(int)WindowBounds.Top;
saveRect=shareRect=Rectangle.Empty;
// Buttons are placed left to right in the order save, share, close, and the row is centred as a
// whole.
if(canSave){saveRect=new Rectangle(left,top,size,size);left+=size+gap;}
if(canShare){shareRect=new Rectangle(left,top,size,size);left+=size+gap;}
closeRect=new Rectangle(left,top,size,size);
}
void DrawViewer()
{
// Draws in its own Begin/End batch over a 210-alpha black overlay, so it can be called after the
// world has been drawn.
if(viewingId<0||spriteBatch==null)return;
var viewport=GraphicsDevice.Viewport;
spriteBatch.Begin(sortMode:SpriteSortMode.Deferred,blendState:BlendState.AlphaBlend,samplerState:SamplerState.LinearClamp);
spriteBatch.Draw(pixelTexture,new Rectangle(0,0,viewport.Width,viewport.Height),new Color(0,0,0,210));
var texture=avatarTexture;var sheet=lobby;
if(sheet!=null)spriteBatch.Draw(sheet.sheetTexture,GetViewerBounds(viewport,sheet.sheetTexture),sheet.GetFrameRect(Environment.TickCount64-viewerTime),Color.White);
else if(texture!=null)spriteBatch.Draw(texture,GetViewerBounds(viewport,texture),Color.White);
GetShareButtonLayout(viewport,out var saveRect,out var shareRect,out var closeRect,out var canShare);
// Without a sharer no buttons are shown, and a tap-to-close hint is drawn instead.
if(sharer!=null)
{
if(!saveRect.IsEmpty)DrawButton(saveRect,'s');
if(canShare)DrawButton(shareRect,'u');
DrawButton(closeRect,'x');
}
else if(fontSystem!=null)
{
var font=fontSystem.GetFont(20f);
var text=Localize("화면을 탭하면 닫혀요");
var m=font.MeasureString(text);
font.DrawText(spriteBatch,text,new Vector2((viewport.Width-m.X)/2f,viewport.Height-44f),new Color(255,255,255,210));
}
spriteBatch.End();
}
void DrawButton(Rectangle bounds,char kind)
{
ClipState2 clip=default;
clip.Bounds=bounds;
bool hovered=UiRenderer.Contains(clip.Bounds,pointerPosition);
// The close button is filled only while hovered. Share uses TierPurple and save uses accentColor.
Color? fill=kind=='x'?(hovered?new Color(186,198,214):(Color?)null):new Color?(kind=='u'?TierPurple:accentColor);
DrawBubbleAt(clip.Bounds.X,clip.Bounds.Y,clip.Bounds.Width,fill);
var ink=new Color(238,242,250);
// clip.Scale holds the button width and is passed by ref into every GetOrbitX and GetOrbitY call
// below.
clip.Scale=clip.Bounds.Width;
// Line thickness scales with button width and has a floor of 1.6: a width of 60 gives 3.2.
float thickness=Math.Max(1.6f,clip.Scale/60f*3.2f);   // 얇은 선
switch(kind)
{
case's':   // 저장: 아래로 향하는 화살표
DrawLine(new Vector2(GetOrbitX(30f,ref clip),GetOrbitY(17f,ref clip)),new Vector2(GetOrbitX(30f,ref clip),GetOrbitY(36f,ref clip)),thickness,ink);
DrawLine(new Vector2(GetOrbitX(22f,ref clip),GetOrbitY(29f,ref clip)),new Vector2(GetOrbitX(30f,ref clip),GetOrbitY(37f,ref clip)),thickness,ink);
DrawLine(new Vector2(GetOrbitX(38f,ref clip),GetOrbitY(29f,ref clip)),new Vector2(GetOrbitX(30f,ref clip),GetOrbitY(37f,ref clip)),thickness,ink);
DrawLine(new Vector2(GetOrbitX(19f,ref clip),GetOrbitY(43f,ref clip)),new Vector2(GetOrbitX(41f,ref clip),GetOrbitY(43f,ref clip)),thickness,ink);
break;
case'u':   // 공유: 위로 향하는 화살표
DrawLine(new Vector2(GetOrbitX(30f,ref clip),GetOrbitY(38f,ref clip)),new Vector2(GetOrbitX(30f,ref clip),GetOrbitY(18f,ref clip)),thickness,ink);
DrawLine(new Vector2(GetOrbitX(22f,ref clip),GetOrbitY(26f,ref clip)),new Vector2(GetOrbitX(30f,ref clip),GetOrbitY(18f,ref clip)),thickness,ink);
DrawLine(new Vector2(GetOrbitX(38f,ref clip),GetOrbitY(26f,ref clip)),new Vector2(GetOrbitX(30f,ref clip),GetOrbitY(18f,ref clip)),thickness,ink);
DrawLine(new Vector2(GetOrbitX(19f,ref clip),GetOrbitY(34f,ref clip)),new Vector2(GetOrbitX(19f,ref clip),GetOrbitY(43f,ref clip)),thickness,ink);
DrawLine(new Vector2(GetOrbitX(19f,ref clip),GetOrbitY(43f,ref clip)),new Vector2(GetOrbitX(41f,ref clip),GetOrbitY(43f,ref clip)),thickness,ink);
DrawLine(new Vector2(GetOrbitX(41f,ref clip),GetOrbitY(43f,ref clip)),new Vector2(GetOrbitX(41f,ref clip),GetOrbitY(34f,ref clip)),thickness,ink);
break;
default:    // 닫기: ×
DrawLine(new Vector2(GetOrbitX(22f,ref clip),GetOrbitY(22f,ref clip)),new Vector2(GetOrbitX(38f,ref clip),GetOrbitY(38f,ref clip)),thickness,ink);
DrawLine(new Vector2(GetOrbitX(38f,ref clip),GetOrbitY(22f,ref clip)),new Vector2(GetOrbitX(22f,ref clip),GetOrbitY(38f,ref clip)),thickness,ink);
break;
}
}
/// <summary>
/// Zoom stays within 1 to 5. Returning to 1 also recentres the image, since panning is disabled at
/// that level.
/// </summary>
void ZoomViewer(float factor){float zoom=MathHelper.Clamp(viewerZoom*factor,1f,5f);viewerZoom=zoom;if(zoom<=1.001f)cameraOffset=Vector2.Zero;}
/// <summary>
/// The offset is clamped so that a zoomed image can move 40 pixels past each viewport edge: bounds
/// 1000 wide in an 800-wide viewport allow ±140 horizontally.
/// </summary>
void PanViewer(Vector2 delta){if(viewerZoom<=1.001f)return;var viewport=GraphicsDevice.Viewport;var texture=avatarTexture;if(texture==null)return;cameraOffset+=delta;var bounds=GetViewerBounds(viewport,texture);float limitX=Math.Max(0f,(bounds.Width-viewport.Width)/2f+40f),limitY=Math.Max(0f,(bounds.Height-viewport.Height)/2f+40f);cameraOffset.X=MathHelper.Clamp(cameraOffset.X,-limitX,limitX);cameraOffset.Y=MathHelper.Clamp(cameraOffset.Y,-limitY,limitY);}
/// <summary>
/// While the viewer is open, every tap is consumed. The save and share buttons both call
/// ShareViewerImage, and a tap anywhere else closes the viewer.
/// </summary>
bool HandleViewerTap(Vector2 point)
{
if(viewingId<0)return false;
var viewport=GraphicsDevice.Viewport;
if(sharer!=null)
{
GetShareButtonLayout(viewport,out var saveRect,out var shareRect,out _,out bool canShare);
if(!saveRect.IsEmpty&&UiRenderer.Contains(saveRect,point)){ShareViewerImage();return true;}
if(canShare&&UiRenderer.Contains(shareRect,point)){ShareViewerImage();return true;}
CloseViewer();return true;
}
CloseViewer();return true;
}
byte[]GetViewerBytes()
{
// ownerName3 holds the base64 data of the image being shown, so the bytes passed to the sharer are
// its decoded form.
if(!string.IsNullOrEmpty(ownerName3))return System.Convert.FromBase64String(ownerName3);
return null;
}
/// <summary>
/// Sharing requires a connected sharer. If Store throws, a notification is shown instead of the
/// exception spreading.
/// </summary>
void ShareViewerImage(){if(sharer?.IsConnected()!=true)return;var bytes=GetViewerBytes();if(bytes==null)return;try{sharer.Store(bytes);}catch{ShowNotification(Localize("공유하지 못했어요"),null);}}
/// <summary>
/// The current opt-in values are always stored. The prompt is queued only on mobile and when
/// requested, with both toggles starting off.
/// </summary>
public bool IsDialogOpen(){return isDialogOpenFlag;}void SetDialogFlags(bool showPrompt,bool adsOn,bool nightOn){adNotifyEnabled=adsOn;nightNotifyEnabled=nightOn;if(!showPrompt)return;if(!IsMobilePlatform())return;isDialogPending=true;adsEnabled=nightAdsEnabled=false;dialogHint="";}
/// <summary>
/// Opens a queued dialog only once nothing else is busy, loading, in a cutscene or showing dialog
/// text, so it never covers other UI.
/// </summary>
void TryShowDialog(){if(!isDialogPending||isDialogOpenFlag)return;if(!isReady||isBusy||isBusy3||isInCutscene)return;if(isFetching||activeDialogText!=null)return;
isDialogPending=false;isDialogOpenFlag=true;}
void SetAdsOptIn(bool adsOn,bool nightOn){adNotifyEnabled=adsOn;nightNotifyEnabled=nightOn;}
/// <summary>
/// Turning ads off always sends night as off too, and turning ads on keeps the current night
/// choice.
/// </summary>
void ToggleAdsOptIn(){bool adsOn=!adNotifyEnabled;SaveSettings(adsOn,adsOn?nightNotifyEnabled:false,"settings");}
/// <summary>
/// Night delivery cannot be toggled while ads are off. A message is shown instead, and nothing is
/// sent.
/// </summary>
void RequestNightOptIn(){if(!adNotifyEnabled){activeDialogText=Localize("광고·이벤트 알림을 먼저 켜주세요.");return;}SaveSettings(true,!nightNotifyEnabled,"settings");}
void SaveSettings(bool adsOn,bool nightOn,string source){gameSession?.SendAdConsent(adsOn,nightOn,source);}
void DrawConsentDialog(Viewport viewport)
{
ui.DimScreen(viewport,150);
int width=Math.Min(ui.Sc(360f),viewport.Width-ui.Sc(24f)),height=ui.Sc(324f);
var panel=new Rectangle((viewport.Width-width)/2,(viewport.Height-height)/2,width,height);
ui.DrawPanel(panel);
ui.DrawTextCentered(Localize("알림 수신 동의"),new Rectangle(panel.X,panel.Y+ui.Sc(16f),width,ui.Sc(26f)),18f,UiRenderer.TitleColor);
int left=panel.X+ui.Sc(18f);
int innerWidth=width-ui.Sc(36f);
int y=panel.Y+ui.Sc(52f);
ui.DrawTextCentered(Localize("이벤트·혜택 소식을 알림으로 보내드려요.\n쪽지 도착 같은 서비스 알림은 이 동의와 상관없이 그대로 받아요."),new Rectangle(left,y,innerWidth,ui.Sc(64f)),13.5f,new(196,208,222));
y+=ui.Sc(68f);
int rowHeight=ui.Sc(46f);
// Toggle returns true when clicked during this draw, so state changes are applied inline in
// immediate-mode style.
if(ui.Toggle(new(left,y,innerWidth,rowHeight),Localize("광고·이벤트 알림 받기 (선택)"),adsEnabled,16f))
{
// Turning ads off also clears night, which keeps night from being on without ads.
adsEnabled=!adsEnabled;if(!adsEnabled)nightAdsEnabled=false;dialogHint="";
}
y+=rowHeight+ui.Sc(6f);
if(ui.Toggle(new(left,y,innerWidth,rowHeight),Localize("야간(21시~익일 8시)에도 받기 (선택)"),nightAdsEnabled,16f))
{
// The warning replaces the default hint for three units of elapsedTime.
if(!adsEnabled){dialogHint=Localize("광고·이벤트 알림을 먼저 켜주세요.");hintUntil=elapsedTime+3;}
else nightAdsEnabled=!nightAdsEnabled;
}
y+=rowHeight+ui.Sc(4f);
string hint=dialogHint.Length>0&&elapsedTime<hintUntil?dialogHint:Localize("설정에서 언제든 바꿀 수 있어요.");
ui.DrawTextCentered(hint,new Rectangle(left,y,innerWidth,ui.Sc(34f)),12.5f,dialogHint.Length>0&&elapsedTime<hintUntil?new(255,208,140):new(170,184,200));
int buttonHeight=ui.Sc(42f);
int buttonWidth=(width-ui.Sc(52f))/2;
int buttonY=panel.Bottom-buttonHeight-ui.Sc(14f);
// Choosing later closes the dialog and sends both options as off, with source "modal".
if(ui.Button(new((int)panel.X+ui.Sc(16f),buttonY,buttonWidth,buttonHeight),Localize("나중에"),15f)){isDialogOpenFlag=false;SaveSettings(false,false,"modal");}
if(ui.Button(new((int)panel.X+width-ui.Sc(16f)-buttonWidth,buttonY,buttonWidth,buttonHeight),Localize("확인"),15f)){isDialogOpenFlag=false;SaveSettings(adsEnabled,nightAdsEnabled,"modal");}
}
/// <summary>
/// Opens the selling screen with an empty selection and clears any earlier confirmation state.
/// </summary>
void BeginSelling(){isResellOpen=true;resellItems.Clear();pendingSaleId=-1;resellBlocked=false;}
void CommitSale(){pendingSaleId=-1;resellBlocked=false;if(resellItems.Count>0)gameSession?.SellToDealer(resellItems);}
List<string>GetSelectedNames()
{
var names=new List<string>();
foreach(long itemId in resellItems)
{
var item=FindItemById(itemId);if(item==null)continue;
// Only items whose Options array is non-empty are listed, because those are the ones that need a
// warning before sale.
string[]functions=item.Options;if(functions is{Length:>0})names.Add(item.Name);
}
return names;
}
/// <summary>
/// A two-step guard: the first call with optioned items warns, sets resellBlocked and returns
/// false, and the next call returns true without warning.
/// </summary>
bool ConfirmSale()
{
if(resellBlocked)return true;
var names=GetSelectedNames();
if(names.Count==0)return true;
resellBlocked=true;
ShowNotification(LocalizeFormat("기능복({0})이 들어 있어요! 팔면 기능도 함께 사라져요. 정말 팔려면 [팔기]를 한 번 더 눌러 주세요.",string.Join(", ",names)),null);
return false;
}
void ShowSaleResult(long amount)
{
// Clears the selection and the confirmation state after a sale, so the next sale starts fresh.
resellItems.Clear();pendingSaleId=-1;resellBlocked=false;
ShowNotification(LocalizeFormat("고물상에게 팔아 {0:N0} BN을 받았어요!",amount),null);
}
}
}
