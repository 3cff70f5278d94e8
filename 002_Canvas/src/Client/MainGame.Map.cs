/*
 * Draws and drives the map-related parts of the game screen and loads the data they show from JSON
 * messages. LoadStalls fills SpawnPoints for DrawStallList, LoadMapData fills PairQueue and
 * TripleQueue (TripleQueue feeds DrawSearchBox), and LoadFavorites fills Favorites, which
 * DrawMarkers merges with friends and visible actors into a cached Markers list. The draw methods
 * lay out rectangles, make their button calls inline, and act on a click in the same pass, so
 * pressing a button mutates shared fields such as queuedObject, screen, Pan and FocusTarget during
 * drawing. ResetMapState and ClearMapState return these shared fields to their starting values,
 * and the static helpers convert between the cell, grid and world coordinate systems used by the
 * map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using b;

namespace Client;

public partial class MainGame : Game
{
	/// <summary>
	/// Builds the action panel for queuedObject. It has a title, a fixed first button, an optional
	/// rotate button, an optional toggle button and a close button. Taking the sizes as 26, 38 and
	/// 8, four buttons give a height of 26+38*4+8*5 = 218. The panel is clamped so that it keeps an
	/// 8-unit margin inside the viewport.
	/// </summary>
	private void DrawTradePanel(Viewport viewport){
	ChatSession session=default;
	session.Owner=this;
	session.Model=queuedObject;
	bool secondary=IsSecondaryEvent(session.Model);
	bool primary=IsPrimaryEvent(session.Model);
	// The record is only looked up for non-primary objects; for primary objects it stays default
	// and is never read.
	AssetHost.EventRecord record=primary?default(AssetHost.EventRecord):assetHost.d(FindMatchingWorldObject(ref session));
	bool canRotate=!primary&&record.A()>=0;
	// Primary and secondary objects get 0 here, so they show the toggle button whenever the panel
	// is drawn; other objects show it only when the record yields a non-negative state.
	int toggleState=(primary||secondary)?0:record.a();
	int width=ui.A(140f);
	int buttonHeight=ui.A(38f);
	int gap=ui.A(8f);
	int titleHeight=ui.A(26f);
	int buttonCount=2+(canRotate?1:0)+(toggleState>=0?1:0);
	int height=titleHeight+buttonHeight*buttonCount+gap*(buttonCount+1);
	int left=(int)MathHelper.Clamp(TargetPosition.X,ui.A(8f),viewport.Width-width-ui.A(8f));
	int top=(int)MathHelper.Clamp(TargetPosition.Y,ui.A(8f),viewport.Height-height-ui.A(8f));
	Rectangle panel=new Rectangle(left,top,width,height);
	// Closes the panel without drawing it once a pending click has outlived queueExpireTime and
	// the pointer is outside the panel.
	if(clickPending&&elapsedSeconds>queueExpireTime&&!UiRenderer.A(panel,pointerPosition)){
		queuedObject=null;
		clickPending=false;
		return;
	}
	ui.f(panel);
	ui.A(session.Model.eze,new Rectangle(left,top+gap,width,titleHeight),13f,UiRenderer.TextLight);
	int buttonX=left+gap;
	int buttonY=top+gap+titleHeight;
	int buttonWidth=width-gap*2;
	if(ui.b(new Rectangle(buttonX,buttonY,buttonWidth,buttonHeight),dop("줍기"),15f)){
		RemoveObject(FindMatchingWorldObject(ref session));
		queuedObject=null;
	}
	buttonY+=buttonHeight+gap;
	if(canRotate){
		if(ui.b(new Rectangle(buttonX,buttonY,buttonWidth,buttonHeight),dop("돌리기"),15f)){
			AssetHost.WorldObject target=FindMatchingWorldObject(ref session);
			queuedObject=target;
			// The record is read again at click time, and the state is applied and sent only when
			// the next value is valid and differs from the current c. This keeps repeated clicks
			// at the last state from sending duplicate updates.
			AssetHost.EventRecord current=assetHost.d(target);
			int next=current.A();
			if(next>=0&&next!=target.c){
				assetHost.a(target,next);
				SendObjectState(target);
			}
		}
		buttonY+=buttonHeight+gap;
	}
	if(toggleState>=0){
		bool isOn;
		// The label comes from one of three sources: for secondary objects from lastKeyCode, for
		// primary objects from whether c is zero, and for the rest from the record.
		if(secondary){
			isOn=lastKeyCode!=28;
		}else if(primary){
			isOn=FindMatchingWorldObject(ref session).c==0;
		}else{
			isOn=record.B();
		}
		if(ui.b(new Rectangle(buttonX,buttonY,buttonWidth,buttonHeight),dop(isOn?"켜기":"끄기"),15f)){
			AssetHost.WorldObject target=FindMatchingWorldObject(ref session);
			queuedObject=target;
			if(secondary){
				HandleBlockedEvent(target);
			}else if(primary){
				ApplyEventFilter(target);
			}else{
				AssetHost.EventRecord current=assetHost.d(target);
				int next=current.a();
				if(next>=0&&next!=target.c){
					assetHost.a(target,next);
					SendObjectState(target);
				}
			}
		}
		buttonY+=buttonHeight+gap;
	}
	if(ui.b(new Rectangle(buttonX,buttonY,buttonWidth,buttonHeight),dop("닫기"),15f))queuedObject=null;
}

/// <summary>
/// True when the code is known to either map table; BuildMapTiles uses the same two sources.
/// </summary>
private static bool MapExists(string code){
	return mapInfoByCode.ContainsKey(code)||ET().ContainsKey(code);
}

/// <summary>
/// Entries from ET() take precedence. Otherwise the tile grid is generated from the range
/// Item2..Item3, laid out Item4 per row, with the last row padded by nulls. For example,
/// ("X",1,5,3) gives count 5 and rows (5+2)/3 = 2: X/Map_1..X/Map_3, then X/Map_4, X/Map_5, null.
/// An unknown code returns null.
/// </summary>
private static string[][] BuildMapTiles(string code){
	if(ET().TryGetValue(code,out string[][] tiles))return tiles;
	if(!mapInfoByCode.TryGetValue(code,out var info))return null;
	int count=info.Item3-info.Item2+1;
	int rows=(count+info.Item4-1)/info.Item4;
	string[][] result=new string[rows][];
	for(int row=0;row<rows;row++){
		result[row]=new string[info.Item4];
		for(int column=0;column<info.Item4;column++){
			int index=row*info.Item4+column;
			result[row][column]=index<count?$"{info.Item1}/Map_{info.Item2+index}":null;
		}
	}
	return result;
}

private MapLayout Layout=>GetOrCreatePanelLayout("map");

/// <summary>
/// Draws the stall list with a search button pinned to the bottom. Clicking a row pans the map to
/// the centre of the stall's cell, stops free panning, and passes the seller to Listener.
/// </summary>
private void DrawStallList(Rectangle bounds,float viewWidth,float viewHeight){
	ui.f(bounds);
	int padding=ui.A(8f);
	int rowHeight=ui.A(46f);
	Rectangle header=new Rectangle(bounds.X,bounds.Y+ui.A(6f),bounds.Width,ui.A(22f));
	ui.A(A("이 맵 좌판 {0}",SpawnPoints.Count),header,14f,UiRenderer.TextLight);
	int buttonHeight=ui.A(32f);
	Rectangle searchButton=new Rectangle(bounds.X+padding,bounds.Bottom-buttonHeight-ui.A(8f),bounds.Width-padding*2,buttonHeight);
	// The search button returns straight after the interaction reset, so the list is not drawn in
	// that frame.
	if(ui.b(searchButton,dop("물품 검색"),13f)){
		if(!isSearchOpen)ToggleSearch();
		if(IsMobilePlatform())screen=ScreenState.GroupAPrimary;
		ResetInteractionState();
		return;
	}
	Rectangle listArea=new Rectangle(bounds.X+padding,header.Bottom+ui.A(4f),bounds.Width-padding*2,searchButton.Y-header.Bottom-ui.A(10f));
	if(SpawnPoints.Count==0){
		ui.A(bS()?dop("펼쳐진 좌판이 없어요"):dop("연결 중…"),new Rectangle(listArea.X,listArea.Y+ui.A(10f),listArea.Width,ui.A(20f)),12f,new Color(180,190,204));
		return;
	}
	ui.A(80,listArea,SpawnPoints.Count*rowHeight,ref ScrollOffset2);
	Rectangle previousClip=ui.d(listArea);
	int rowY=listArea.Y-(int)ScrollOffset2;
	foreach(LookupKey stall in SpawnPoints){
		Rectangle row=new Rectangle(listArea.X,rowY,listArea.Width,rowHeight-ui.A(4f));
		// Only rows that overlap the list area are drawn and hit-tested; rowY advances for every
		// row so the scroll offsets stay correct.
		if(row.Bottom>listArea.Y&&row.Y<listArea.Bottom){
			bool hovered=UiRenderer.A(row,pointerPosition)&&UiRenderer.A(listArea,pointerPosition);
			ui.A(row,hovered?UiRenderer.A(60,80,104,210):UiRenderer.A(24,28,36,190),ui.A(6f));
			ui.A(stall.Name,new Vector2(row.X+ui.A(8f),row.Y+ui.A(5f)),12.5f,Color.White);
			ui.A(A("{0}개 · 최저 {1:#,0}",stall.Count,stall.MinPrice),new Vector2(row.X+ui.A(8f),row.Y+ui.A(21f)),11f,new Color(150,200,230));
			if(stall.Preview.Length>0)ui.A(stall.Preview.Length<=22?stall.Preview:UiRenderer.A(stall.Preview,22)+"…",new Vector2(row.X+ui.A(8f),row.Y+ui.A(31f)),10.5f,new Color(168,178,192));
			if(ui.MouseReleased&&!ui.IsDragging&&hovered&&UiRenderer.A(row,clickPosition)){
				// Adding 0.5 aims at the cell centre: cx=2 gives x=80, and 80/64*6.35 = 7.9375.
				Vector2 target=ToWorldPoint((stall.Cx2+0.5f)*32f,(stall.Cy2+0.5f)*32f);
				Pan=target-new Vector2(viewWidth/2f,viewHeight/2f);
				PanEnabled=false;
				Listener?.C(stall.Seller);
				clickPending=false;
			}
		}
		rowY+=rowHeight;
	}
	ui.E(previousClip);
}

private void LoadStalls(JsonElement message){
	// The list is cleared first, so a message without a "stalls" array leaves the list empty
	// rather than stale.
	SpawnPoints.Clear();
	if(!message.TryGetProperty("stalls",out JsonElement stalls)||stalls.ValueKind!=JsonValueKind.Array)return;
	foreach(JsonElement element in stalls.EnumerateArray()){
		ProfileJson row;
		row.Element=element;
		SpawnPoints.Add(new LookupKey(ReadJsonInt("seller",ref row),ReadJsonString("name",ref row),ReadJsonInt("cx",ref row),ReadJsonInt("cy",ref row),ReadJsonInt("count",ref row),ReadJsonLong("minPrice",ref row),ReadJsonString("preview",ref row)));
	}
}

/// <summary>
/// Strips the "Map" prefix and the ".rmm" suffix, for example "Map12.rmm" gives "12"; any other
/// name gives "".
/// </summary>
private string CurrentMapName(){
	if(!currentMapName.StartsWith("Map")||!currentMapName.EndsWith(".rmm"))return"";
	return currentMapName.Substring(3,currentMapName.Length-4-3);
}

private bool HasMap=>MapExists(CurrentMapName());

/// <summary>
/// Full reset for a newly entered map: the search text starts at the current map's name, queues,
/// search, zoom and markers are cleared, and the screen switches.
/// </summary>
private void ResetMapState(){
	SearchText=CurrentMapName();
	MapOn=MapExists(SearchText);
	MapUnavailable=false;
	PairQueue.Clear();
	TripleQueue.Clear();
	HasSelection4=false;
	browseField.d();
	SearchScroll=0f;
	if(isBrowseMode)EndSearch();
	PanEnabled=true;
	ZoomTarget=0f;
	IsSearching=false;
	IsBusy=false;
	Velocity=0f;
	FocusTarget=null;
	// A stamp of zero lets the next DrawMarkers call rebuild the markers instead of waiting out
	// the 300 ms cache.
	FavoritesStamp=0L;
	Favorites.Clear();
	FavoritesVersion=0L;
	LastTick=FrameTimer.ElapsedMilliseconds;
	Listener?.i();
	Listener?.U();
	screen=ScreenState.GroupGPrimary;
}

/// <summary>
/// A lighter teardown than ResetMapState: it ends browsing, clears the selection and view area, and
/// releases Session.
/// </summary>
private void ClearMapState(){
	if(isBrowseMode)EndSearch();
	HasSelection4=false;
	IsSearching=false;
	Pressed=false;
	Selected=0;
	viewArea=Rectangle.Empty;
	Session?.A();
	Session=null;
	PendingMap="";
}

private void LoadMapData(JsonElement message){
	// Set before parsing, so DrawMapWindow shows the unavailable text once any map message has
	// arrived.
	MapUnavailable=true;
	string map=JsonReader.A(message,"map");
	// An empty "map" keeps the previous SearchText; "on" only counts when that text names a known
	// map.
	if(map.Length>0)SearchText=map;
	MapOn=JsonReader.A(message,"on",0)!=0&&MapExists(SearchText);
	PairQueue.Clear();
	TripleQueue.Clear();
	JsonElement stops,buildings;
	if(message.TryGetProperty("stops",out stops)&&stops.ValueKind==JsonValueKind.Array){
		foreach(JsonElement stop in stops.EnumerateArray())PairQueue.Add(new ValueTuple<int, int>(JsonReader.A(stop,"x",0),JsonReader.A(stop,"y",0)));
	}
	if(message.TryGetProperty("bldgs",out buildings)&&buildings.ValueKind==JsonValueKind.Array){
		foreach(JsonElement building in buildings.EnumerateArray())TripleQueue.Add(new ValueTuple<string, int, int>(JsonReader.A(building,"n"),JsonReader.A(building,"x",0),JsonReader.A(building,"y",0)));
	}
}

/// <summary>
/// Each entry becomes (name, cx, cy, fav flag); the stamp reset makes DrawMarkers pick up the new
/// list on its next call.
/// </summary>
private void LoadFavorites(JsonElement message){
	Favorites.Clear();
	JsonElement list;
	if(message.TryGetProperty("list",out list)&&list.ValueKind==JsonValueKind.Array){
		foreach(JsonElement entry in list.EnumerateArray())Favorites.Add(new ValueTuple<string, int, int, bool>(JsonReader.A(entry,"name"),JsonReader.A(entry,"cx",0),JsonReader.A(entry,"cy",0),JsonReader.A(entry,"fav",0)!=0));
	}
	FavoritesStamp=0L;
}

private void BeginSearch(){
	isBrowseMode=true;
	browseField.d();
	ActivePanel?.B();
	AppendToChatLog(PanelKind.Opened);
}

private void EndSearch(){
	isBrowseMode=false;
	ActivePanel?.b();
}

private void AppendSearchChar(char character){
	browseField.A(character);
}

/// <summary>
/// Scales by 6.35 per 64 units in x and 3.175 per 32 units in y, then adds 10 to y: (64,32) gives
/// (6.35,13.175).
/// </summary>
private static Vector2 ToWorldPoint(float x,float y){
	return new Vector2(x/64f*6.35f,y/32f*3.175f+10f);
}

/// <summary>
/// Uses half-steps in x and whole steps in y with the same 10 offset: (2,1) gives (6.35,13.175).
/// </summary>
private static Vector2 ToGridPoint(int x,int y){
	return new Vector2(x/2f*6.35f,y*3.175f+10f);
}

/// <summary>
/// Truncates toward zero before the +3 and +9 offsets, so x=12 gives 1+3 = 4.
/// </summary>
private static (int, int) ToGridCell(int x,int y){
	return((int)(x/6.35)+3,(int)(y/3.175)+9);
}

/// <summary>
/// Rounds to the nearest step after removing the y offset: (12.7,13.175) gives (2,1).
/// </summary>
private static (int, int) FromWorldPoint(Vector2 point){
	return(
		(int)MathF.Round(point.X/6.35f),
		(int)MathF.Round((point.Y-10f)/3.175f)
	);
}

/// <summary>
/// Linear scan over the map entries; the first entry whose Item1 matches wins, and unknown names
/// come back unchanged.
/// </summary>
private string LocalizeName(string name){
	for(int index=0;index<MapCount();index++){
		var entry=GetMapEntry(index);
		if(entry.Item1==name){
			return entry.Item2;
		}
	}
	return name;
}

private void PlayEffect(int effect){
	// The number is zero-padded to five digits, so 4 becomes "Eft/eft00004".
	this.C($"Eft/eft{effect:D5}",0);
}

/// <summary>
/// Only the second character is examined: '0' plays effect 4, '2' or '3' play effect 3, and
/// anything else or a code shorter than two characters plays nothing.
/// </summary>
private void PlayEffectFor(string code){
	if(code.Length<2)return;
	if(code[1]=='0'){
		PlayEffect(4);
		return;
	}
	if(code[1]=='2'||code[1]=='3')PlayEffect(3);
}

/// <summary>
/// Reads the first 24 bytes of a PNG. When the IHDR chunk tag sits at bytes 12..15, the width and
/// height are the big-endian integers at 16..19 and 20..23. Short reads, other files and I/O errors
/// all fall through to (250,250).
/// </summary>
private static(int,int)ReadPngSize(string path){
	try{
		using(var fs=File.OpenRead(path)){
			Span<byte> buf=stackalloc byte[24];
			if(fs.Read(buf)==24&&buf[12]=='I'&&buf[13]=='H'&&buf[14]=='D'&&buf[15]=='R'){
				static int be(ReadOnlySpan<byte> b)=>b[0]<<24|b[1]<<16|b[2]<<8|b[3];
				return(be(buf[16..20]),be(buf[20..24]));
			}
		}
	}catch{}
	return(250,250);
}

/// <summary>
/// Zooms about an anchor point so the world point under it stays fixed. With ZoomBase 2, Zoom 1,
/// anchor-origin (100,0) and Pan 0, the anchor sits at world x 50. A factor of 2 gives newScale 4
/// and Pan 50-100/4 = 25, and 100/4+25 is again 50.
/// </summary>
private void ZoomAt(Vector2 anchor,float factor){
	float newZoom=Math.Clamp(Zoom*factor,0.5f,2f);
	// Without a valid previous scale, or when the clamped zoom barely changes, only Zoom is stored
	// and Pan is left alone.
	if(ZoomBase<=0f||Zoom<=0f||MathF.Abs(newZoom-Zoom)<0.0001f){
		Zoom=newZoom;
		return;
	}
	float baseScale=ZoomBase/Zoom;
	Vector2 origin=new Vector2(Origin.X,Origin.Y);
	Vector2 anchorWorld=(anchor-origin)/ZoomBase+Pan;
	float newScale=baseScale*newZoom;
	Pan=anchorWorld-(anchor-origin)/newScale;
	Zoom=newZoom;
	ZoomBase=newScale;
	FocusTarget=null;
}

/// <summary>
/// A saved layout size is used only when both sides are positive; otherwise the default is 92% by
/// 75% of the viewport's shorter side.
/// </summary>
private(int w,int h) ComputeMapSize(Viewport viewport){
	int shortSide=Math.Min(viewport.Width,viewport.Height);
	Vector2 size=(Layout.End.X>0f&&Layout.End.Y>0f)?Layout.End:new Vector2(shortSide*0.92f,shortSide*0.75f);
	size=ClampToViewport(size,viewport);
	return((int)size.X,(int)size.Y);
}

private Vector2 ClampToViewport(Vector2 size,Viewport viewport){
	float maxWidth=viewport.Width*0.95f;
	float maxHeight=viewport.Height*0.95f;
	// Each minimum is capped at the maximum, so the minimum never exceeds the maximum and
	// Math.Clamp never throws on a small viewport.
	return new Vector2(Math.Clamp(size.X,Math.Min(ui.A(360f),maxWidth),maxWidth),Math.Clamp(size.Y,Math.Min(ui.A(240f),maxHeight),maxHeight));
}

private Rectangle CenterMap(Viewport viewport,int width,int height){
	// Centres the rectangle and then shifts it by the saved layout offset.
	Vector2 position=new Vector2((viewport.Width-width)/2f,(viewport.Height-height)/2f)+Layout.Start;
	return new Rectangle((int)position.X,(int)position.Y,width,height);
}

private Rectangle ResizeHandleRect(Rectangle bounds){
	int size=ui.A(26f);
	return new Rectangle(bounds.Right-size,bounds.Bottom-size,size,size);
}

/// <summary>
/// The resize handle is tested before the platform check, so it answers on mobile too and returns
/// One. Otherwise the 44-unit top strip yields nothing, the right edge yields UnitX and the bottom
/// edge yields UnitY.
/// </summary>
private Vector2 EdgeScrollDirection(Rectangle bounds,Vector2 point){
	if(UiRenderer.A(ResizeHandleRect(bounds),point))return Vector2.One;
	if(IsMobilePlatform()||!UiRenderer.A(bounds,point))return Vector2.Zero;
	int edge=ui.A(8f);
	if(point.Y<bounds.Y+ui.A(44f)){
		return Vector2.Zero;
	}if(point.X>=bounds.Right-edge){
		return Vector2.UnitX;
	}if(point.Y>=bounds.Bottom-edge){
		return Vector2.UnitY;
	}
	return Vector2.Zero;
}

private bool DrawCheckbox(Rectangle bounds,string label,bool selected){
	bool clicked=ui.b(bounds,label,13f);
	if(selected)ui.A(new Rectangle(bounds.X+ui.A(8f),bounds.Bottom-ui.A(5f),bounds.Width-ui.A(16f),ui.A(2f)),UiRenderer.C(200),ui.A(1f));
	return clicked;
}

/// <summary>
/// The focus target is offset by 25 from the given point; FocusPoint keeps the raw point, and
/// Velocity and ZoomTarget are set for the move.
/// </summary>
private void FocusCell(int x,int y){
	FocusTarget=new Vector2(x+25f,y+25f);
	FocusPoint=new Vector2(x,y);
	Velocity=3f;
	ZoomTarget=5f;
}

/// <summary>
/// Rebuilds Markers at most every 300 ms and redraws them each call. Kind 1 is a friend, kind 2 a
/// favourite and kind 3 an actor with G 5. The seen set makes Favorites entries win over actors of
/// the same name and drops duplicates, though kind-3 actors skip it.
/// </summary>
private void DrawMarkers(Rectangle area,long now,Func<Vector2,Vector2> toScreen,Vector2 playerPosition){
	if(now>=FavoritesStamp){
		FavoritesStamp=now+300L;
		Markers.Clear();
		HashSet<string> friends=new HashSet<string>(StringComparer.Ordinal),favorites=new HashSet<string>(StringComparer.Ordinal);
		foreach(Friend friend in friendBook.fgq){
			friends.Add(friend.fgn);if(friend.fgp)favorites.Add(friend.fgn);
		}
		HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
		foreach(var entry in Favorites){
			if(entry.Item1.Length==0||entry.Item1==playerName||!seen.Add(entry.Item1))continue;
			Markers.Add(new ValueTuple<Vector2, int, string>(ToGridPoint(entry.Item2,entry.Item3),entry.Item4?2:1,entry.Item1));
		}
		foreach(ActorView actor in ObjectsById.Values){
			if(actor.fdi.Length==0)continue;
			Vector2 position=ToWorldPoint(actor.fdl.E().X,actor.fdl.E().Y);
			if(actor.G==5){
				Markers.Add(new ValueTuple<Vector2, int, string>(position,3,actor.fdi));
			}
			else if(actor.fdh>0&&friends.Contains(actor.fdi)&&seen.Add(actor.fdi)){
				Markers.Add(new ValueTuple<Vector2, int, string>(position,favorites.Contains(actor.fdi)?2:1,actor.fdi));
			}
		}
	}
	foreach(ValueTuple<Vector2, int, string> marker in Markers){
		Vector2 point=marker.Item1;
		int kind=marker.Item2;
		string label=marker.Item3;
		// Filter 0 shows every kind, 2 shows kinds 1 and 2, 3 shows kind 2, and 4 shows kind 3.
		bool visible=kind==1&&(Filter==0||Filter==2)||kind==2&&(Filter==0||Filter==2||Filter==3)||kind==3&&(Filter==0||Filter==4);
		if(!visible)continue;
		Vector2 screenPoint=toScreen(point);
		// Markers more than 60 pixels outside the area are skipped.
		if(screenPoint.X<area.X-60||screenPoint.Y<area.Y-60||screenPoint.X>area.Right+60||screenPoint.Y>area.Bottom+60)continue;
		Color color=kind==3?new Color(255,140,58):(kind==2?new Color(255,210,74):new Color(62,200,255));
		DrawDot(screenPoint,ui.A(9f),color);
		SpriteFontBase font=fontSystem.GetFont(Math.Max(9,(int)(10f*ui.FontScale())));
		Vector2 textSize=font.MeasureString(label);
		Vector2 textPosition=new Vector2(screenPoint.X-textSize.X/2f,screenPoint.Y+ui.A(7f));
		// The label is drawn once in black, offset by one pixel, as a shadow behind the coloured
		// text.
		spriteBatch.DrawString(font,label,textPosition+new Vector2(1f,1f),new Color(0,0,0,220));
		spriteBatch.DrawString(font,label,textPosition,kind==3?new Color(255,230,207):(kind==2?new Color(255,243,214):new Color(234,247,255)));
	}
	// The player dot is drawn after every marker and ignores Filter.
	Vector2 playerPoint=toScreen(playerPosition);
	DrawDot(playerPoint,ui.A(11f),new Color(235,40,40));
}

/// <summary>
/// The larger white square drawn first shows as a 4-unit ring around the coloured dot.
/// </summary>
private void DrawDot(Vector2 center,int size,Color color){
	int outer=size+ui.A(4f);
	ui.A(new Rectangle((int)center.X-outer/2,(int)center.Y-outer/2,outer,outer),Color.White,outer/2);
	ui.A(new Rectangle((int)center.X-size/2,(int)center.Y-size/2,size,size),color,size/2);
}

private void DrawSearchBox(Rectangle bounds){
	ui.f(bounds);
	int padding=ui.A(10f);
	Rectangle field=new Rectangle(bounds.X+padding,bounds.Y+padding,bounds.Width-padding*2,ui.A(34f));
	bool fieldHovered=UiRenderer.A(field,pointerPosition);
	ui.A(field,isBrowseMode?UiRenderer.C(110):UiRenderer.Steel(70),ui.A(7f));
	ui.A(new Rectangle(field.X+ui.A(1f),field.Y+ui.A(1f),field.Width-ui.A(2f),field.Height-ui.A(2f)),new Color(12,16,26,235),ui.A(6f));
	float textX=field.X+ui.A(10f);
	float textY=field.Y+ui.A(8f);
	DrawEditableText(browseField,isBrowseMode,textX,textY,14f,dop("건물 이름 검색"),new Color(140,150,164),field);
	// A release counts as a click only when both the pointer and the press position lie inside the
	// field and no drag took place; it then starts browsing and places the caret.
	if(ui.MouseReleased&&!ui.IsDragging&&fieldHovered&&UiRenderer.A(field,clickPosition)){
		if(!isBrowseMode)BeginSearch();
		SetCaretAtPoint(browseField,textX,clickPosition.X,14f);
	}
	Rectangle listArea=new Rectangle(bounds.X+padding,field.Bottom+ui.A(8f),bounds.Width-padding*2,bounds.Bottom-padding-(field.Bottom+ui.A(8f)));
	int rowHeight=ui.A(34f);
	List<ValueTuple<string, int, int>> matches=new List<(string, int, int)>();
	foreach (var building in TripleQueue)
	{
		// A building is listed when browseField.A() is true or its name contains browseField.fig,
		// ignoring case.
		if (browseField.A() || building.Item1.Contains(browseField.fig, StringComparison.OrdinalIgnoreCase))
		{
			matches.Add(building);
		}
	}
	if(matches.Count==0){
		ui.A(TripleQueue.Count==0?dop("등록된 건물이 없습니다"):dop("검색 결과 없음"),listArea,13f,new Color(150,160,172));
		return;
	}
	ui.A(77000,listArea,matches.Count*rowHeight,ref SearchScroll);
	Rectangle previousClip=ui.d(listArea);
	int rowY=listArea.Y-(int)SearchScroll;
	foreach(ValueTuple<string, int, int> match in matches){
		Rectangle row=new Rectangle(listArea.X,rowY,listArea.Width,rowHeight-ui.A(3f));
		// rowY advances before the visibility skip, so rows scrolled out of view still take up
		// their space.
		rowY+=rowHeight;
		if(row.Bottom<listArea.Y||row.Y>listArea.Bottom)continue;
		bool hovered=UiRenderer.A(row,pointerPosition)&&UiRenderer.A(listArea,pointerPosition);
		ui.A(row,hovered?UiRenderer.C(70):UiRenderer.B(140),ui.A(6f));
		ui.A(match.Item1,new Vector2(row.X+ui.A(10f),row.Y+ui.A(8f)),13f,Color.White);
		if(ui.MouseReleased&&!ui.IsDragging&&hovered&&UiRenderer.A(listArea,clickPosition)&&UiRenderer.A(row,clickPosition))FocusCell(match.Item2,match.Item3);
	}
	ui.E(previousClip);
}

/// <summary>
/// Fallback window shown when there is no map. It records its bounds in viewArea, and its text
/// depends on whether LoadMapData has already run.
/// </summary>
private void DrawMapWindow(Viewport viewport){
	int width=ui.A(300f);
	int height=ui.A(170f);
	Rectangle window=new Rectangle((viewport.Width-width)/2,(viewport.Height-height)/2,width,height);
	viewArea=window;
	ui.f(window);
	ui.A(dop("지도"),new Rectangle(window.X,window.Y+ui.A(18f),width,ui.A(28f)),19f,UiRenderer.TextLight);
	ui.A(MapUnavailable?dop("이 지역에서는 지도를 볼 수 없어요"):dop("지도 정보 불러오는 중…"),new Rectangle(window.X,window.Y+ui.A(58f),width,ui.A(24f)),14f,new Color(185,198,214));
	int buttonHeight=ui.A(42f);
	if(ui.b(new Rectangle(window.X+ui.A(20f),window.Bottom-buttonHeight-ui.A(16f),width-ui.A(40f),buttonHeight),dop("닫기"),15f))screen=ScreenState.GroupAPrimary;
}

public bool HasQueue=>QueuePosition>0;

private void DrawQueueBadge(Viewport viewport){
	// Zeroed first so QueueBottom reads 0 whenever no badge is drawn.
	QueueBottom=0;
	if(QueuePosition<=0)return;
	bool portrait=viewport.Height>viewport.Width;
	int left=Math.Max(ui.A(12f),(int)GetRowHeight(portrait)+ui.A(4f))-ui.A(6f);
	// The top position falls back from noticeBottom to fallbackTopY to a size based on panel
	// width, then moves down 8 units.
	int top=noticeBottom>0?noticeBottom:fallbackTopY>0?fallbackTopY:Math.Max(ui.A(12f),(int)GetPanelWidth(portrait)+ui.A(4f));top+=ui.A(8f);
	string label=A("입장 대기 {0}번째",QueuePosition);
	int padding=ui.A(10f);
	int height=ui.A(26f);
	int labelWidth=(int)ui.A(label,12.5f)+padding*2;
	int buttonWidth=ui.A(46f);
	Rectangle badge=new Rectangle(left,top,labelWidth+buttonWidth+ui.A(6f),height);
	ui.A(badge,new Color(28,52,96,190),ui.A(9f));
	ui.A(label,new Rectangle(badge.X,badge.Y,labelWidth,height),12.5f,new Color(206,226,255));
	Rectangle cancelButton=new Rectangle(badge.Right-buttonWidth-ui.A(4f),badge.Y+ui.A(3f),buttonWidth,height-ui.A(6f));
	// Cancelling notifies Listener and clears both the position and the token, which hides the
	// badge from the next frame.
	if(ui.A(cancelButton,dop("취소"),11.5f)){
		Listener?.j();
		QueuePosition=0;
		QueueToken="";
	}
	QueueBottom=badge.Bottom;
}

private static bool IsVisibleState(ScreenState state){
	// The unsigned cast turns the range check into one comparison: true for GroupASecondary or any
	// state whose value is 3 to 13.
	return state==ScreenState.GroupASecondary||(uint)(state-3)<=10u;
}

private static bool IsHiddenState(ScreenState state){
	// False for GroupBSecondary and for values 11 to 13, and true for every other state.
	return state!=ScreenState.GroupBSecondary&&(uint)(state-11)>2u;
}

/// <summary>
/// States rejected by IsVisibleState are ignored; accepted ones restart the fade from zero.
/// </summary>
private void SetState(ScreenState state){
	if(!IsVisibleState(state))return;
	CurrentMenu=state;
	fadeProgress=0f;
}
}
