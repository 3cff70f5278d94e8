/*
 * Boots the client world and manages its social panels. PollResourceCheck is polled until the
 * resource worker finishes; it then starts the world, retrying after a delay or falling back to a
 * local pack when the check fails. StartWorld places the player and creates the renderers. A CJK
 * fallback font is loaded on a background task: the load is started, later finished by a poll,
 * then checked by measuring glyph widths. Collection fonts are reduced to a single standalone
 * face. The block, broadcast, banned-word and memo panels are drawn each frame. Each panel has
 * open and close methods, and a focus flag set by its Begin and End methods.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Models;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using b;

using Directory = System.IO.Directory;
using File = System.IO.File;

namespace Client;

public partial class MainGame : Game
{
 [global::System.Runtime.InteropServices.DllImport("user32.dll")]
 static extern uint GetWindowThreadProcessId(IntPtr h, out uint p);
 /// <summary>
 /// Writes to boot.log under GetStreetDataRoot and to the console. The file is deleted before
 /// appending once it exceeds 65536 bytes, so it restarts instead of growing without limit. File
 /// errors are swallowed, but the console line is always written.
 /// </summary>
 static void LogBoot(string v) { try { var d = GetStreetDataRoot(); Directory.CreateDirectory(d); var f = Path.Combine(d, "boot.log"); if (File.Exists(f) && new FileInfo(f).Length > 65536) File.Delete(f); File.AppendAllText(f, $"{DateTime.Now:MM-dd HH:mm:ss} {v}{Environment.NewLine}"); } catch {} Console.WriteLine("[boot] " + v); }
 /// <summary>
 /// Meant to be called repeatedly. It returns at once after boot has started or when no check is
 /// pending. With no worker, the world starts directly. While worker.fxf is false, the retry
 /// deadline stays cleared. The result is logged only once. On failure with allowSmallDownloads
 /// set, entry proceeds with the local pack; otherwise a retry is scheduled 3 seconds out, using 0
 /// to mean no retry is scheduled. For example, a failure at elapsedSeconds 10 sets the deadline to
 /// 13, and the first poll at or after 13 reruns check.A. PublishStreetDataPath runs only on
 /// success.
 /// </summary>
 void PollResourceCheck() { var check = new ResourceCheck(); if (bootStarted || !resourceCheckPending) return; check.worker = asyncRunner; if (check.worker == null) { resourceCheckPending = false; StartWorld(); return; } if (!check.worker.fxf) { retryDeadline = 0; return; } if (!resultLogged) { resultLogged = true; LogBoot("result success=" + check.worker.fxg + " phase='" + check.worker.fxa + "' files=" + check.worker.fxd + "/" + check.worker.fxe + " bytes=" + check.worker.fxb + "/" + check.worker.fxc + " missing404=" + check.worker.fxk + " wasComplete=" + allowSmallDownloads); } if (!check.worker.fxg) { if (allowSmallDownloads) { Console.WriteLine("[street] 리소스 검증 실패 — 지난번 받아둔 로컬 팩으로 진입한다"); resourceCheckPending = false; StartWorld(); return; } if (retryDeadline == 0) retryDeadline = elapsedSeconds + 3; else if (elapsedSeconds >= retryDeadline) { retryDeadline = 0; resourceCheckTask = Task.Run(check.A); } return; } resourceCheckPending = false; PublishStreetDataPath(); StartWorld(); }
 /// <summary>
 /// Guarded by bootStarted, so it runs at most once. The default spawn (150,159) is replaced by
 /// bnv.c() when bnv.A accepts it. JOYTALK3_SPAWN, if set, overrides it as "x,y" with x doubled:
 /// "40,70" becomes (80,70). A malformed value is ignored. pendingLoad is applied only after the
 /// renderers exist.
 /// </summary>
 void StartWorld() { if (bootStarted) return; bootStarted = true; bT(); if (bnv != null) { int sx = 150, sy = 159; if (bnv.A(150, 159)) { var spot = bnv.c(); sx = spot.Item1; sy = spot.Item2; } string spawn = System.Environment.GetEnvironmentVariable("JOYTALK3_SPAWN"); if (spawn != null) { string[] s = spawn.Split(','); int px, py; if (s.Length == 2 && int.TryParse(s[0], out px) && int.TryParse(s[1], out py)) { sx = px * 2; sy = py; } } brj.a(sx, sy); } else Console.WriteLine("[boot] 맵 리소스 로드 실패 — 월드 미표시(팩 상태 확인 필요)"); scaler.eno = brj.E(); EnsureRenderers(); if (pendingLoad != null) { K(pendingLoad); pendingLoad = null; } }
 /// <summary>
 /// Creates each renderer lazily, and only once its source is non-null. With no GraphicsDevice it
 /// does nothing, so it can safely be called again later.
 /// </summary>
 void EnsureRenderers() { if (GraphicsDevice == null) return; if (bnt != null && mapRenderer == null) { mapRenderer = new ObjectIndex(GraphicsDevice, bnt); mapRenderer.fex = true; } if (bny != null && overlayRenderer == null) overlayRenderer = new ItemRenderer(GraphicsDevice, bny) { fba = boa, fbb = true, fbh = true }; }
 /// <summary>
 /// Searches recursively. Any enumeration error, such as a missing directory, counts as no files.
 /// </summary>
 static bool HasFiles(string d) { try { return System.IO.Directory.EnumerateFiles(d, "*", System.IO.SearchOption.AllDirectories).Any(); } catch { return false; } }
 static string[] GetDefaultAssetPaths() => new[] { "C:\\Users\\builder\\Documents\\Joytalk\\Joytalk3\\Assets\\Street" };
 /// <summary>
 /// On iOS no font is loaded; a language refresh is requested instead. Elsewhere the load starts
 /// only once, and is skipped when bytes are already present or a task exists.
 /// </summary>
 void BeginCjkFontLoad(){ if (OperatingSystem.IsIOS()) { RequestLanguageRefresh(); return; }
  if (SwapScriptBytes!=null || cjkFontLoadTask!=null) return; cjkFontLoadTask=Task.Run(CjkFontLoader.Instance.LoadCjkFallbackFont); }
 /// <summary>
 /// Measures the private-use character as a reference width, then tries "这" and then "日" with
 /// FitsOnLine. It returns 2 or 1 for the first that passes, and 0 when neither passes or the font
 /// throws.
 /// </summary>
 static int ProbeFontCoverage(byte[] f){ var measure=default(FontMeasure); try{ var fs=new FontSystem(); fs.AddFont(f); measure.Font=fs.GetFont(20); measure.Size=measure.Font.MeasureString("\uDBFF\uDFFD").X; if(FitsOnLine("这",ref measure)) return 2; if(FitsOnLine("日",ref measure)) return 1; return 0; }catch{ return 0; } }
 /// <summary>
 /// Runs once, after the load task completes. With no bytes loaded, it accepts the current font if
 /// it already shows CJK glyphs and otherwise requests a language refresh. With bytes loaded, it
 /// rebuilds the font systems and logs the result.
 /// </summary>
 void FinishCjkFontLoad(){ if(cjkFontChecked||cjkFontLoadTask==null||!cjkFontLoadTask.IsCompleted) return; cjkFontChecked=true; if(SwapScriptBytes==null){ if(HasCjkGlyphs()) LogCjkCheck("이미 준비됨"); else RequestLanguageRefresh(); return; } BuildFontSystems(); LogCjkCheck(cjkCheckMessage); }
 /// <summary>
 /// A missing glyph renders at about the reference width. "这" must therefore be more than 2 px
 /// wider to count: a reference of 10 px with 这 at 13 px returns true, while 11.5 px returns false.
 /// </summary>
 bool HasCjkGlyphs(){ try{ var f=fontSystem?.GetFont(20); if(f==null) return false; float box=f.MeasureString("\uDBFF\uDFFD").X; return f.MeasureString("这").X > box+2f; }catch{ return false; } }
 void LogCjkCheck(string st){ try{ var f=fontSystem?.GetFont(20); if(f!=null) LogBoot("cjk check ["+st+"] 这见="+f.MeasureString("这见").X.ToString("0")+"px 日本語="+f.MeasureString("日本語").X.ToString("0")+"px (두부면 자당 5px 안팎)"); }catch{} }
 /// <summary>
 /// The environment variable replaces the whole list. Otherwise the paths are per OS, in preference
 /// order. They are not checked for existence, except on Android.
 /// </summary>
 static string[] GetCjkFontCandidates() {
  string env=System.Environment.GetEnvironmentVariable("JOYTALK3_CJKFONT"); // 진단용 덮어쓰기
  if(!string.IsNullOrWhiteSpace(env)) return new[]{env};
  if(OperatingSystem.IsWindows()){ var dir=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"Fonts"); return new[]{ System.IO.Path.Combine(dir,"msyh.ttc"), System.IO.Path.Combine(dir,"msjh.ttc"), System.IO.Path.Combine(dir,"simsun.ttc"), System.IO.Path.Combine(dir,"malgun.ttf"), System.IO.Path.Combine(dir,"gulim.ttc") }; }
  if(OperatingSystem.IsAndroid()){ return GetAndroidFontCandidates(); }
  if(OperatingSystem.IsMacOS()){ return new[]{ "/System/Library/Fonts/PingFang.ttc", "/System/Library/Fonts/Hiragino Sans GB.ttc" }; }
  if(OperatingSystem.IsLinux()){ return new[]{ "/usr/share/fonts/opentype/noto/NotoSansCJK-Regular.ttc", "/usr/share/fonts/truetype/droid/DroidSansFallbackFull.ttf" }; }
  return Array.Empty<string>();
 }
 /// <summary>
 /// Known file names are kept only if present in /system/fonts. The broader name-pattern scan of
 /// the directory runs only when none of them exist, and a scan error leaves the list empty.
 /// </summary>
 static string[] GetAndroidFontCandidates() {
  var r=new List<string>(); var known=new[]{ "NotoSansCJK-Regular.ttc", "NotoSansCJKsc-Regular.otf", "NotoSansSC-Regular.otf", "NotoSansCJKjp-Regular.otf", "DroidSansFallbackFull.ttf", "DroidSansFallback.ttf" };
  foreach(var n in known){ var p=System.IO.Path.Combine("/system/fonts",n); if(System.IO.File.Exists(p)) r.Add(p); }
  if(r.Count==0){ try{ foreach(var p in System.IO.Directory.EnumerateFiles("/system/fonts")){ var nm=System.IO.Path.GetFileName(p); if(nm.Contains("CJK",StringComparison.OrdinalIgnoreCase)||nm.StartsWith("NotoSansSC",StringComparison.OrdinalIgnoreCase)||nm.Contains("DroidSansFallback",StringComparison.OrdinalIgnoreCase)) r.Add(p); } }catch{} }
  return r.ToArray();
 }
 /// <summary>
 /// True when the file has a glyf or "CFF " table. For a collection, the first face's offset table
 /// is read in place of the file header. A short read, a table count outside 1..512 and any I/O
 /// error also return true, which leaves the final say to the font loader.
 /// </summary>
 static bool IsSupportedTrueTypeFont(string p){ try{ using(var f=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read)){ Span<byte> h=stackalloc byte[12]; if(f.Read(h)!=12) return true; long off=0; if(h[0]=='t'&&h[1]=='t'&&h[2]=='c'&&h[3]=='f'){ Span<byte> b=stackalloc byte[4]; f.Position=12; if(f.Read(b)!=4) return true; off=BinaryPrimitives.ReadUInt32BigEndian(b); f.Position=off; if(f.Read(h)!=12) return true; } int n=(int)BinaryPrimitives.ReadUInt16BigEndian(h.Slice(4,2)); if(n<=0||n>512) return true; var dt=new byte[16*n]; f.Position=off+12; if(f.Read(dt,0,dt.Length)!=dt.Length) return true; for(int i=0;i<n;i++){ string tt=Encoding.ASCII.GetString(dt,16*i,4); if(tt=="glyf"||tt=="CFF ") return true; } return false; } }catch{ return true; } }
 /// <summary>
 /// Returns null for a missing file or a read error. A file of at least 16 bytes starting with the
 /// "ttcf" tag is treated as a collection, and only its first face is returned.
 /// </summary>
 static byte[] ReadFontBytes(string p){ try{ if(!File.Exists(p)) return null; var a=File.ReadAllBytes(p); if(a.Length>=16&&a[0]=='t'&&a[1]=='t'&&a[2]=='c'&&a[3]=='f') return ExtractTtcFace(a,0); return a; }catch{ return null; } }
 /// <summary>
 /// Rebuilds face x of a collection as a standalone font. An out-of-range x falls back to face 0.
 /// The 12-byte offset table is copied, then each 16-byte table record keeps its tag and checksum
 /// but gets a new offset. Table data is packed after the directory, padded to 4 bytes. For
 /// example, two tables of 10 and 8 bytes land at 44 and 56, for a total of 64 bytes. Any bounds
 /// failure returns null.
 /// </summary>
 static byte[] ExtractTtcFace(byte[] f,int x){ try{ uint num=BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(8,4)); if(num==0) return null; if(x>=(long)num) x=0; if(12+4*x+4>f.Length) return null; int off=(int)BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(12+4*x,4)); if(off<0||off+12>f.Length) return null; int n=BinaryPrimitives.ReadUInt16BigEndian(f.AsSpan(off+4,2)); if(n<=0||off+12+16*n>f.Length) return null; int pos=12+16*n; var o=new int[n]; var ln=new int[n]; for(int i=0;i<n;i++){ int a=off+12+16*i; o[i]=(int)BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(a+8,4)); ln[i]=(int)BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(a+12,4)); if(o[i]<0||ln[i]<0||o[i]+ln[i]>f.Length) return null; pos+=ln[i]+3&~3; } var dst=new byte[pos]; f.AsSpan(off,12).CopyTo(dst); int b=12+16*n; for(int i=0;i<n;i++){ int a=off+12+16*i; int c=12+16*i; f.AsSpan(a,8).CopyTo(dst.AsSpan(c)); BinaryPrimitives.WriteUInt32BigEndian(dst.AsSpan(c+8,4),(uint)b); BinaryPrimitives.WriteUInt32BigEndian(dst.AsSpan(c+12,4),(uint)ln[i]); f.AsSpan(o[i],ln[i]).CopyTo(dst.AsSpan(b)); b+=ln[i]+3&~3; } return dst; }catch{ return null; } }
 #region 차단·중계방송·채팅 금칙어
 /// <summary>
 /// Passes the seven block labels through dop and discards the results.
 /// </summary>
 static void RegisterBlockReasons() { dop("초인종 거부"); dop("쪽지 거부"); dop("친구신청 거부"); dop("교환신청 거부"); dop("소환 거부"); dop("순간이동 거부"); dop("태우기 거부"); }
 void OpenBlockPanel() { blockPanelOpen=true; ResetInteractionState(); }
 void CloseBlockPanel() { blockPanelOpen=false; }
 /// <summary>
 /// The panel height grows with the number of categories and is capped to the viewport. The row
 /// height then shrinks to fit between the header and the banned-word button, but never below
 /// ui.A(30).
 /// </summary>
 void DrawBlockPanel(Viewport v) { if(!blockPanelOpen) return; ui.A(v,150); int ro=ui.A(46),rh=ui.A(42),r=ui.A(8),bw=Math.Min(ui.A(320),v.Width-ui.A(18)),bh=Math.Min(ui.A(74)+ro*blockCategories.Length+(rh+r)*2+ui.A(14),v.Height-ui.A(18)); var rt=new Rectangle((v.Width-bw)/2,(v.Height-bh)/2,bw,bh); ui.f(rt); ui.A(dop("차단"),new Rectangle(rt.X,rt.Y+ui.A(16),bw,ui.A(28)),19,UiRenderer.TextLight); ui.A(dop("켜두면 그 요청을 받지 않아요"),new Rectangle(rt.X,rt.Y+ui.A(44),bw,ui.A(22)),12,new Color(158,178,194)); int bx=rt.X+ui.A(18),iw=bw-ui.A(36),biY=rt.Bottom-rh-ui.A(14),rwY=biY-rh-r,ry=rt.Y+ui.A(70); ro=Math.Min(ro,Math.Max(ui.A(30),(rwY-r-ry)/blockCategories.Length)); int y=ry;
  // Toggles the category locally and sends the new state (true means blocked) through bqt when it
  // exists.
  foreach(var kv in blockCategories){ bool on=blockedCategories.Contains(kv.Item1); if(ui.A(new Rectangle(bx,y,iw,ro-ui.A(4)),dop(kv.Item2),on,16f)){ if(on) blockedCategories.Remove(kv.Item1); else blockedCategories.Add(kv.Item1); bqt?.A(kv.Item1,!on); } y+=ro; }
  // The label shows the word count only when at least one banned word exists. This panel is closed
  // before the banned-word panel opens.
  if(ui.b(new Rectangle(bx,rwY,iw,rh),bannedWords.Count>0?A("채팅 금칙어 ({0})",bannedWords.Count):dop("채팅 금칙어"),15f)){ CloseBlockPanel(); OpenBannedWordPanel(); }
  if(ui.b(new Rectangle(bx,biY,iw,rh),dop("닫기"),15f)) CloseBlockPanel(); }
 void OpenBroadcastPanel(){ // 중계방송은 1장을 받아 내용을 적어 보낸다
  // clickPending is cleared so the click that opened the panel does not also move the caret.
  broadcastInput.d(); broadcastPanelOpen=true; clickPending=false; ActivePanel?.B(); BeginBroadcastInput(); }
 void CloseBroadcastPanel() { EndBroadcastInput(); broadcastPanelOpen=false; broadcastInput.d(); }
 void BeginBroadcastInput(){ broadcastInputFocused=true; isPendingClose=false; isDialogOpen2=false; hasUnread=false; cameraFrozen=false; hudHidden=false; isInputFocused=false; AppendToChatLog(PanelKind.Opened); }
 void EndBroadcastInput() { if(!broadcastInputFocused) return; broadcastInputFocused=false; ActivePanel?.b(); }
 /// <summary>
 /// Line breaks are dropped, so the broadcast stays a single line.
 /// </summary>
 internal void OnBroadcastChar(char ech) {
  switch(ech) {
   case '\n':
   case '\r':
   break;
   default:
   broadcastInput.A(ech);
   break;
  }
 }
 /// <summary>
 /// Turns CR and LF into spaces, trims, then repeatedly collapses double spaces. For example, "a
 /// \r\n  b" becomes "a" followed by five spaces and "b", and then reduces through 3 and 2 spaces
 /// to "a b".
 /// </summary>
 void SubmitBroadcast(){ string t=broadcastInput.fig.Replace('\r',' ').Replace('\n',' ').Trim();
  // Empty text shows a notice and refocuses the input, leaving the panel open. Otherwise the
  // command is sent only when bS() is true, and the panel closes either way.
  while(t.Contains("  ",StringComparison.Ordinal)) t=t.Replace("  "," "); if(t.Length==0){ ShowNotice(dop("방송할 내용을 입력해 주세요"),null); BeginBroadcastInput(); return; } if(bS()) bqt.C("/방송쿠폰 " + t); CloseBroadcastPanel(); }
 /// <summary>
 /// A pending click is consumed only when it lands inside the text box. It focuses the input and
 /// places the caret at the pointer.
 /// </summary>
 void DrawBroadcastPanel(Viewport v) { if(!broadcastPanelOpen) return; ui.A(v,150); int bw=Math.Min(ui.A(390),v.Width-ui.A(18)),bh=Math.Min(ui.A(250),v.Height-ui.A(18)); var rt=new Rectangle((v.Width-bw)/2,(v.Height-bh)/2,bw,bh); ui.f(rt); ui.A(dop("중계방송 쿠폰"),new Rectangle(rt.X,rt.Y+ui.A(16),bw,ui.A(28)),19,UiRenderer.TextLight); int bx=rt.X+ui.A(18),iw=bw-ui.A(36),ty=rt.Y+ui.A(52); ui.A(A("방송할 내용  {0}/{1}",broadcastInput.fig.Length,100),new Vector2(bx,ty),12,new Color(158,178,194)); ty+=ui.A(22); int cbh=ui.A(42),cbY=rt.Bottom-cbh-ui.A(14); var tx=new Rectangle(bx,ty,iw,Math.Max(ui.A(64),cbY-ui.A(12)-ty)); bool ht=UiRenderer.A(tx,pointerPosition); DrawTextBox(tx,ht); var inn=new Rectangle(tx.X+ui.A(10),tx.Y+ui.A(8),tx.Width-ui.A(20),tx.Height-ui.A(16)); DrawFieldContents(broadcastInput,broadcastInputFocused,inn,13.5f,dop("쿠폰 1장으로 모두에게 방송돼요"),new Color(118,134,150)); if(clickPending&&ht){ if(!broadcastInputFocused) BeginBroadcastInput(); clickPending=false; SetCaretAtRect(broadcastInput,inn,pointerPosition.X,pointerPosition.Y,13.5f); }
  int cw=(iw-ui.A(10))/2; if(ui.b(new Rectangle(bx,cbY,cw,cbh),dop("취소"),15f)) CloseBroadcastPanel(); if(ui.b(new Rectangle(bx+cw+ui.A(10),cbY,cw,cbh),dop("방송"),15f)) SubmitBroadcast(); }
 /// <summary>
 /// The match is ordinal, so it is case-sensitive and culture-free. A single substring hit hides
 /// the message.
 /// </summary>
 bool ContainsBannedWord(string t) { if(bannedWords.Count==0||t.Length==0) return false; foreach(var w in bannedWords) { if(t.Contains(w,StringComparison.Ordinal)) return true; } return false; } // 항목 중 하나라도 든 채팅은 보이지 않는다
 /// <summary>
 /// Resets scrolling and the input each time the panel opens.
 /// </summary>
 void OpenBannedWordPanel(){ EndBannedWordInput(); bannedWordInput.d(); bannedWordScroll=0; bannedWordsPanelOpen=true; ResetInteractionState(); ActivePanel?.B(); }
 void CloseBannedWordPanel() { EndBannedWordInput(); bannedWordsPanelOpen=false; }
 void BeginBannedWordInput(){ bannedWordInputFocused=true; isPendingClose=false; isDialogOpen2=false; hasUnread=false; cameraFrozen=false; hudHidden=false; AppendToChatLog(PanelKind.Opened); }
 void EndBannedWordInput() { if(!bannedWordInputFocused) return; bannedWordInputFocused=false; ActivePanel?.b(); }
 /// <summary>
 /// Commas are never accepted into a banned word.
 /// </summary>
 internal void OnBannedWordChar(char ech) {
  if(ech!=',') bannedWordInput.A(ech);
 }
 /// <summary>
 /// The input is cleared even when the word is rejected. Empty text, a duplicate or a full list of
 /// 20 is ignored silently; only an actual addition is saved.
 /// </summary>
 void AddBannedWord() { EndBannedWordInput(); string t=bannedWordInput.fig.Trim(); bannedWordInput.d(); if(t.Length==0||bannedWords.Contains(t)||bannedWords.Count>=20) return; bannedWords.Add(t); SaveSettings(); }
 /// <summary>
 /// Content height is the row count times the row pitch, minus the final gap, or a fixed
 /// placeholder height when the list is empty. The scroll region uses id 47000, and rows are drawn
 /// between ui.d and ui.E.
 /// </summary>
 void DrawBannedWordPanel(Viewport v) { if(!bannedWordsPanelOpen) return; ui.A(v,150); int bw=Math.Min(ui.A(360),v.Width-ui.A(18)),bh=Math.Min(ui.A(420),v.Height-ui.A(18)); var rt=new Rectangle((v.Width-bw)/2,(v.Height-bh)/2,bw,bh); ui.f(rt); ui.A(dop("채팅 금칙어"),new Rectangle(rt.X,rt.Y+ui.A(16),bw,ui.A(28)),19,UiRenderer.TextLight); ui.A(dop("이 단어가 든 채팅은 보이지 않아요"),new Rectangle(rt.X,rt.Y+ui.A(44),bw,ui.A(22)),12,new Color(158,178,194)); int bx=rt.X+ui.A(18),iw=bw-ui.A(36); int irh=ui.A(38),cbh=ui.A(42),cbY=rt.Bottom-cbh-ui.A(14),bY=cbY-irh-ui.A(10),rh=ui.A(34),g=ui.A(5),ly=rt.Y+ui.A(74); var vp=new Rectangle(bx,ly,iw,bY-ui.A(10)-ly); ui.A(vp,UiRenderer.Steel(34),ui.A(6)); int th=bannedWords.Count>0?bannedWords.Count*(rh+g)-g:ui.A(40); ui.A(47000,vp,th,ref bannedWordScroll); var sb=ui.d(vp); if(bannedWords.Count==0) ui.A(dop("등록된 단어가 없어요"),vp,13,new Color(145,158,174));
  // Only rows overlapping the viewport are drawn. A delete counts only while the pointer is inside
  // the viewport, so hidden rows cannot be hit. The index is stored for later, not removed inside
  // the loop.
  int y=vp.Y+ui.A(6)-(int)bannedWordScroll,gone=-1; for(int i=0;i<bannedWords.Count;i++){ var row=new Rectangle(bx+ui.A(6),y,iw-ui.A(12),rh); if(row.Bottom>=vp.Y&&row.Y<=vp.Bottom){ ui.A(row,UiRenderer.B(150),ui.A(6)); ui.A(bannedWords[i],new Vector2(row.X+ui.A(10),row.Y+ui.A(8)),13,Color.White); int dw=ui.A(48),dh=ui.A(26); if(ui.b(new Rectangle(row.Right-dw-ui.A(6),row.Y+(rh-dh)/2,dw,dh),dop("삭제"),12f) && UiRenderer.A(vp,pointerPosition)) gone=i; } y+=rh+g; }
  // Removing after the loop keeps the indices stable while the rows are drawn.
  ui.E(sb); if(gone>=0){ bannedWords.RemoveAt(gone); SaveSettings(); }
  int ab=ui.A(64); var tf=new Rectangle(bx,bY,iw-ab-ui.A(8),irh); bool inner=UiRenderer.A(tf,pointerPosition); DrawTextBox(tf,inner); float tx=tf.X+ui.A(10),ty=tf.Y+ui.A(9); DrawEditableText(bannedWordInput,bannedWordInputFocused,tx,ty,13,dop("숨길 단어 입력"),new Color(118,134,150),tf);
  // The caret is placed horizontally only, because this is a single-line field.
  if(clickPending&&inner){ if(!bannedWordInputFocused) BeginBannedWordInput(); clickPending=false; SetCaretAtPoint(bannedWordInput,tx,pointerPosition.X,13); }
  if(ui.b(new Rectangle(tf.Right+ui.A(8),bY,ab,irh),dop("추가"),15f)) AddBannedWord();
  if(ui.b(new Rectangle(bx,cbY,iw,cbh),dop("닫기"),15f)) CloseBannedWordPanel(); }
 #endregion
 /// <summary>
 /// A missing or non-numeric "job" becomes 0. "id" and "name" are required for each entry; a
 /// missing one throws, which leaves jobsLoaded unchanged. Optional fields default to tier 0, exp
 /// 0, level 1 and next 0, and are stored in the JobEntry fields shown.
 /// </summary>
 void ParseJobs(JsonElement e) { jobId = e.TryGetProperty("job", out var jb) && jb.ValueKind == JsonValueKind.Number ? jb.GetInt32() : 0; jobs.Clear(); if (e.TryGetProperty("jobs", out var js) && js.ValueKind == JsonValueKind.Array) foreach (var it in js.EnumerateArray()) jobs.Add(new JobEntry { Width = it.GetProperty("id").GetInt32(), Tag = it.GetProperty("name").GetString() ?? "", Height = it.TryGetProperty("tier", out var tier) ? tier.GetInt32() : 0, OffsetX = it.TryGetProperty("exp", out var xp) ? xp.GetInt32() : 0, OffsetY = it.TryGetProperty("level", out var lv) ? lv.GetInt32() : 1, Padding = it.TryGetProperty("next", out var nx) ? nx.GetInt32() : 0 }); jobsLoaded = true; }
 #region 개인 메모 — 사람 메모 보기·쓰기
 /// <summary>
 /// A blank name becomes a generic label. The memo stays unloaded, and uneditable, until
 /// OnMemoLoaded answers the request sent through bqt.
 /// </summary>
 void OpenMemo(int uid, string nm) { EndMemoInput(); memoTargetId = uid; memoTargetName = string.IsNullOrWhiteSpace(nm) ? dop("사용자") : nm.Trim(); memoInput.d(); memoLoaded = false; memoPanelOpen = true; dialogOpen = false; ResetInteractionState(); ActivePanel?.B(); bqt?.i(uid); }
 /// <summary>
 /// Replies for another user, or those arriving after the panel closed, are dropped.
 /// </summary>
 void OnMemoLoaded(int uid, string text) {
  if(memoPanelOpen && uid==memoTargetId) {
   memoInput.A(text,true);
   memoLoaded=true;
  }
 }
 void CloseMemo() { EndMemoInput(); memoPanelOpen=false; memoInput.d(); }
 /// <summary>
 /// isRenameActive serves as the memo field's focus flag.
 /// </summary>
 void BeginMemoInput() { isRenameActive=true; isPendingClose=false; isDialogOpen2=false; hasUnread=false; cameraFrozen=false; hudHidden=false; AppendToChatLog(PanelKind.Opened); }
 void EndMemoInput() { if(!isRenameActive) return; isRenameActive=false; ActivePanel?.b(); }
 internal void OnMemoChar(char ech) {
  memoInput.A(ech);
 }
 /// <summary>
 /// Until the memo has loaded, a loading message replaces the field. The counter shows the length
 /// against 300.
 /// </summary>
 void DrawMemoPanel(Viewport v) { if(!memoPanelOpen) return; ui.A(v,150); int bw=Math.Min(ui.A(380),v.Width-ui.A(18)),bh=Math.Min(ui.A(330),v.Height-ui.A(18)); var rt=new Rectangle((v.Width-bw)/2,(v.Height-bh)/2,bw,bh); ui.f(rt); ui.A(A("{0} 메모",memoTargetName),new Rectangle(rt.X,rt.Y+ui.A(16),bw,ui.A(28)),19,UiRenderer.TextLight); ui.A(dop("나만 보는 메모예요"),new Rectangle(rt.X,rt.Y+ui.A(44),bw,ui.A(22)),12,new Color(158,178,194)); int bx=rt.X+ui.A(18),iw=bw-ui.A(36),ty=rt.Y+ui.A(74); ui.A(A("내용  {0}/{1}",memoInput.fig.Length,300),new Vector2(bx,ty),12,new Color(158,178,194)); ty+=ui.A(22); int cbh=ui.A(42),cbY=rt.Bottom-cbh-ui.A(14); var fd=new Rectangle(bx,ty,iw,Math.Max(ui.A(80),cbY-ui.A(12)-ty)); bool ht=UiRenderer.A(fd,pointerPosition); DrawTextBox(fd,ht); var i=new Rectangle(fd.X+ui.A(10),fd.Y+ui.A(8),fd.Width-ui.A(20),fd.Height-ui.A(16)); if(!memoLoaded) ui.A(dop("불러오는 중…"),new Vector2(i.X,i.Y),13,new Color(118,134,150)); else DrawFieldContents(memoInput,isRenameActive,i,13.5f,dop("이 사람에 대해 기억할 내용을 적어두세요"),new Color(118,134,150));
  // Clicks are ignored until loaded, so the user cannot edit text that the loaded memo would then
  // overwrite.
  if(clickPending&&ht&&memoLoaded){ if(!isRenameActive) BeginMemoInput(); clickPending=false; SetCaretAtRect(memoInput,i,pointerPosition.X,pointerPosition.Y,13.5f); }
  int cw=(iw-ui.A(20))/3; if(ui.b(new Rectangle(bx,cbY,cw,cbh),dop("닫기"),15f)) CloseMemo();
  // Deleting sends an empty memo. Both actions require the memo to be loaded, and with no bqt the
  // panel just closes.
  if(ui.b(new Rectangle(bx+cw+ui.A(10),cbY,cw,cbh),dop("삭제"),15f)&&memoLoaded) { bqt?.B(memoTargetId,""); CloseMemo(); }
  // Saves the trimmed text.
  if(ui.b(new Rectangle(bx+(cw+ui.A(10))*2,cbY,cw,cbh),dop("저장"),15f)&&memoLoaded) { bqt?.B(memoTargetId,memoInput.fig.Trim()); CloseMemo(); } }
 #endregion
}
