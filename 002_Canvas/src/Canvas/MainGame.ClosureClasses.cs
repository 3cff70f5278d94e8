/*
 * Small helper classes each capture a MainGame owner and a few values, so that one of their
 * methods can later run as a predicate, draw or layout callback, or async task body. LoginFlow and
 * DeviceLinkFlow send form posts through PostAuthRequest and report back only by writing owner
 * fields such as sessionToken, deleteResultMessage, linkCode, pendingUrl and loginRunning, which
 * other code on the owner reads. The two palette writers edit a captured PaletteState only while
 * it is still the owner's current model. The rest of the file filters feature options by platform,
 * turns crash-log text into an abnormal-exit report, and saves the viewed photo through the
 * sharer.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas
{
    public partial class MainGame : Game
    {
        /// <summary>
        /// Predicate holder: both overloads compare an id against Target.Id(), so one captured
        /// reference can filter identified items and job entries. For jobs the field compared is
        /// strength.
        /// </summary>
        private sealed class TargetMatcher
        {
            public ItemReference Target;

            internal bool Matches(IdentifiedItem item)
            {
                return item.GetId() == Target.Id();
            }

            internal bool Matches(JobEntry job)
            {
                return job.strength == Target.Id();
            }
        }

        /// <summary>
        /// Captures everything one recolor edit needs, so ApplyColor can serve as a live
        /// color-picker callback and Apply can commit or revert when the picker closes.
        /// </summary>
        private sealed class PaletteColorApplier
        {
            public MainGame Owner;
            public MapData.PaletteState Board;
            public int SpriteId;
            public int Priority;
            public (byte, byte, byte)? PendingColor;
            public (int, int) PendingOffset;

            /// <summary>
            /// The packed color is read as 0xRRGGBB and the top byte is dropped by the casts:
            /// 0x00FF8040 gives red 255, green 128, blue 64. Offsets come from the owner's current
            /// BoostX and BoostY, not from PendingOffset.
            /// </summary>
            internal void ApplyColor(uint color)
            {
                // Reference check: if the owner has moved to another recolor model since this
                // object was built, the callback does nothing rather than editing a board that is
                // no longer shown.
                if ((object)Owner.recolorModel != (object)Board)
                {
                    return;
                }
                // An empty slot (0) is refilled from cardCache before coloring, so the color lands
                // on a live slot. If the cache has no entry, the color is still written with the
                // slot left at 0.
                if (Board.GetSlot(SpriteId) == 0 && Owner.cardCache.TryGetValue(SpriteId, out int cached))
                {
                    Board.SetSlot(SpriteId, cached);
                }
                Board.SetColor(SpriteId, (byte)(color >> 16), (byte)(color >> 8), (byte)color);
                Board.SetOffsets(SpriteId, Owner.BoostX, Owner.BoostY);
            }

            /// <summary>
            /// Sets the slot to Priority, then either writes PendingColor and PendingOffset or,
            /// when there is no pending color, clears the slot it has just set.
            /// </summary>
            internal void Apply()
            {
                if ((object)Owner.recolorModel != (object)Board)
                {
                    return;
                }
                Board.SetSlot(SpriteId, Priority);
                if (PendingColor.HasValue)
                {
                    (byte red, byte green, byte blue) = PendingColor.GetValueOrDefault();
                    Board.SetColor(SpriteId, red, green, blue);
                    Board.SetOffsets(SpriteId, PendingOffset.Item1, PendingOffset.Item2);
                    return;
                }
                Board.ClearSlot(SpriteId);
            }
        }

        /// <summary>
        /// Holds one region item for a preview callback. Update2 records in IsHit whether the
        /// preview was drawn, and Draw3 hands the captured timestamp and image to a drop view.
        /// </summary>
        private sealed class RegionUpdater
        {
            public bool IsHit;
            public MainGame Owner;
            public global::App.Region.Item Region;
            public long Timestamp;
            public ImageSource Canvas;

            internal void Update2(Rectangle bounds)
            {
                // The true and 1f arguments are fixed here, so every preview drawn through this
                // updater uses the same settings and only the bounds change.
                IsHit = Owner.TryDrawItemPreview(bounds, Region, true, 1f);
            }

            internal void Draw3(global::Views.ItemDropView view)
            {
                view.ApplyIcon(Timestamp, Canvas);
            }
        }

        private sealed class LoginFlow
        {
            public string Email;
            public string Password;
            public string DeviceId;
            public MainGame Owner;

            internal async Task Run()
            {
                try
                {
                    // PostAuthRequest yields null for network or parse failures, which the check
                    // below turns into the cannot-connect message. Cancellation is not possible
                    // here because CancellationToken.None is passed.
                    JsonDocument document = await PostAuthRequest(new Dictionary<string, string>
                    {
                        ["action"] = "login",
                        ["email"] = Email,
                        ["password"] = Password,
                        ["device"] = DeviceId
                    }, CancellationToken.None);
                    if (document == null)
                    {
                        Owner.deleteResultMessage = Localize("서버에 연결할 수 없습니다. 잠시 후 다시 시도해주세요.");
                        return;
                    }
                    JsonElement root = document.RootElement;
                    // A token ends the flow without setting any message. The caller sees success
                    // through the non-null sessionToken.
                    if (root.TryGetProperty("token", out JsonElement token))
                    {
                        Owner.sessionToken = token.GetString();
                        return;
                    }
                    // A missing or null error field becomes an empty string, which falls through
                    // to the generic login-failure message in the switch.
                    string error = root.TryGetProperty("error", out JsonElement errorElement) ? errorElement.GetString() ?? "" : "";
                    Owner.deleteResultMessage = error switch
                    {
                        "wrong" => Localize("이메일(아이디) 또는 비밀번호가 올바르지 않습니다."),
                        "throttled" => Localize("시도가 너무 많습니다. 10분 후 다시 시도해주세요."),
                        "migrate" => Localize("구름나라 회원은 홈페이지(game-portal.example)에서 같은 아이디로 로그인해 이관을 먼저 해 주세요."),
                        _ => Localize("로그인에 실패했습니다. 잠시 후 다시 시도해주세요.")
                    };
                }
                finally
                {
                    // Runs even when the request throws, so loginRunning is reset on every exit path.
                    // Exceptions are not caught here and surface through the returned Task.
                    Owner.loginRunning = false;
                }
            }
        }

        /// <summary>
        /// Device-link login: asks the server for a code, opens a page where the user confirms it,
        /// then polls until a token arrives, the code expires, the loop runs out or CancelToken
        /// fires.
        /// </summary>
        private sealed class DeviceLinkFlow
        {
            public string DeviceId;
            public CancellationToken CancelToken;
            public MainGame Owner;
            public bool RegisterAfterLink;

            internal async Task Run()
            {
                try
                {
                    JsonDocument document = await PostAuthRequest(new Dictionary<string, string>
                    {
                        ["action"] = "start",
                        ["device"] = DeviceId
                    }, CancelToken);
                    // Both a failed request and a reply without a code count as a connection
                    // failure, and the method returns before linkCode is written.
                    if (document == null || !document.RootElement.TryGetProperty("code", out JsonElement codeElement))
                    {
                        Owner.deleteResultMessage = Localize("서버에 연결할 수 없습니다. 잠시 후 다시 시도해주세요.");
                        return;
                    }
                    string code = codeElement.GetString() ?? "";
                    string url = document.RootElement.TryGetProperty("url", out JsonElement urlElement) ? urlElement.GetString() ?? "" : "";
                    // linkCode is published before any URL is opened, so the code can be shown to
                    // the user while polling runs.
                    Owner.linkCode = code;
                    if (RegisterAfterLink)
                    {
                        // The server URL is replaced by the site's register page, with the link
                        // path escaped into the next parameter: code AB12 gives
                        // /register?next=%2Flink%3Fcode%3DAB12.
                        url = Owner.GetSiteBaseUrl() + "/register?next=" + Uri.EscapeDataString("/link?code=" + code);
                    }
                    // An empty URL leaves pendingUrl as it was, so nothing new is opened.
                    if (url.Length > 0)
                    {
                        Owner.pendingUrl = Owner.LocalizeUrl(url);
                    }
                    // At most 300 polls 2000 ms apart, about 600 s plus request time. If the loop
                    // runs out without a token or "expired", the flow ends with no message and linkCode
                    // still holds the code.
                    for (int attempt = 0; attempt < 300 && !CancelToken.IsCancellationRequested; attempt++)
                    {
                        // Task.Delay throws on cancellation, so cancelling mid-wait lands in the
                        // silent OperationCanceledException handler and leaves linkCode unchanged.
                        await Task.Delay(2000, CancelToken);
                        JsonDocument poll = await PostAuthRequest(new Dictionary<string, string>
                        {
                            ["action"] = "poll",
                            ["device"] = DeviceId,
                            ["code"] = code
                        }, CancelToken);
                        // A null poll result is treated as a passing failure: the loop just waits
                        // and polls again.
                        if (poll != null)
                        {
                            JsonElement root = poll.RootElement;
                            if (root.TryGetProperty("token", out JsonElement token))
                            {
                                Owner.sessionToken = token.GetString();
                                return;
                            }
                            if (root.TryGetProperty("error", out JsonElement error) && error.GetString() == "expired")
                            {
                                Owner.deleteResultMessage = Localize("코드가 만료되었습니다. 다시 시도해주세요.");
                                Owner.linkCode = "";
                                return;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Any other exception shows the error text and clears linkCode, so a stale
                    // code is not left on screen.
                    Owner.deleteResultMessage = Localize("로그인 처리 중 오류: ") + ex.Message;
                    Owner.linkCode = "";
                }
            }
        }

        /// <summary>
        /// Captures one frame's view and area rectangles plus origin and scale, so hit tests and
        /// coordinate mapping use the same layout values without recomputing them.
        /// </summary>
        private sealed class ScreenMapper
        {
            public MainGame Camera;
            public Rectangle View;
            public Rectangle HudArea;
            public Rectangle MenuArea;
            public Rectangle BoardArea;
            public Rectangle ExtraArea;
            public Rectangle DockArea;
            public Vector2 Origin;
            public float Scale;

            internal Vector2 ToWorld(Vector2 point)
            {
                // Returns the owner's GetResizeDirection result for the whole view rectangle at
                // this point.
                return Camera.GetResizeDirection(View, point);
            }

            /// <summary>
            /// The board counts as hit when GetResizeDirection returns any nonzero vector. The
            /// extra and dock areas count only while the owner's matching active flag is set.
            /// </summary>
            internal bool HitsAnyArea(Vector2 point)
            {
                if (global::App.Region.UiRenderer.Contains(HudArea, point) || global::App.Region.UiRenderer.Contains(MenuArea, point)
                    || Camera.GetResizeDirection(BoardArea, point) != Vector2.Zero)
                {
                    return true;
                }
                if (Camera.extraAreaActive && global::App.Region.UiRenderer.Contains(ExtraArea, point))
                {
                    return true;
                }
                return Camera.dockAreaActive && global::App.Region.UiRenderer.Contains(DockArea, point);
            }

            internal Vector2 ToScreen(Vector2 point)
            {
                // Example: Origin (100,50), viewOffset (10,0), Scale 2 and point (20,5) give
                // (100+20, 50+10) = (120,60).
                return Origin + (point - Camera.viewOffset) * Scale;
            }

            internal Rectangle CellRect(int x, int y)
            {
                Vector2 position = ToScreen(new Vector2(x, y));
                // Cells are 50 units square in world space. At Scale 1.5 the rectangle is 75
                // pixels on each side, and the casts drop fractions.
                return new Rectangle((int)position.X, (int)position.Y, (int)(50f * Scale), (int)(50f * Scale));
            }
        }

        private sealed class ViewportDrawer
        {
            public MainGame Owner;
            public Viewport Viewport;
            public InputState Layout;

            internal void Draw4()
            {
                Owner.DrawModeContent(Viewport, Layout);
            }
        }

        /// <summary>
        /// Starts a purchase only once at a time: a nonzero activePurchaseId acts as the busy
        /// marker, and Start returns early unless Owner.br() is true.
        /// </summary>
        private sealed class SessionStarter
        {
            public MainGame Owner;
            public string Target;
            public int Slot;

            internal void Start()
            {
                if (!Owner.br() || Owner.activePurchaseId != 0L)
                {
                    return;
                }
                // Environment.TickCount64 counts milliseconds since system start, so the marker is
                // nonzero and also records when the purchase began. purchaseError is cleared
                // before the request goes out.
                Owner.activePurchaseId = Environment.TickCount64;
                Owner.purchaseError = "";
                Owner.gameSession.StartPurchase(Target, Slot);
            }
        }

        private sealed class StateMatcher
        {
            public MainGame Owner;
            public InputState Layout;
            public string Key;

            internal bool IsCurrent()
            {
                // Both the current mode and that mode's panel key must still match, so a callback
                // captured for an older panel of the same mode reports false.
                return Owner.currentMode == Layout && Owner.GetPanelKey(Layout) == Key;
            }
        }

        private sealed class BoardRunner
        {
            public MainGame Owner;
            public ItemDetail Section;
            public int Index;
            public bool Animate;

            /// <summary>
            /// Show passes the captured Animate flag with true as the last argument. Hide always
            /// passes true and then false.
            /// </summary>
            internal void Show()
            {
                Owner.TryPurchase(Section, Index, Animate, true);
            }

            internal void Hide()
            {
                Owner.TryPurchase(Section, Index, true, false);
            }
        }

        private sealed class TextSplitter
        {
            public byte[] Bytes;

            /// <summary>
            /// When the thumbnail pair's first value is null, the animated-GIF encoding is skipped
            /// and both of its fields come back null.
            /// </summary>
            internal (string, string, string, string) ReadFields()
            {
                (string first, string second) = global::App.Region.ImageEncoder.EncodeThumbnails(Bytes);
                string third;
                string fourth;
                if (first == null)
                {
                    third = null;
                    fourth = null;
                }
                else
                {
                    (third, fourth) = global::App.Region.ImageEncoder.EncodeAnimatedGif(Bytes);
                }
                return (first, second, third, fourth);
            }
        }

        /// <summary>
        /// Same commit-and-revert pattern as PaletteColorApplier, but guarded by shopModel and
        /// refilling an empty slot from activeLayers instead of cardCache.
        /// </summary>
        private sealed class ColorWriter
        {
            public MainGame Owner;
            public MapData.PaletteState Board;
            public int SpriteId;
            public int Priority;
            public (byte, byte, byte)? PendingColor;
            public (int, int) PendingOffset;

            internal void WriteColor(uint color)
            {
                if ((object)Owner.shopModel != (object)Board)
                {
                    return;
                }
                if (Board.GetSlot(SpriteId) == 0 && Owner.activeLayers.TryGetValue(SpriteId, out int layer))
                {
                    Board.SetSlot(SpriteId, layer);
                }
                Board.SetColor(SpriteId, (byte)(color >> 16), (byte)(color >> 8), (byte)color);
                Board.SetOffsets(SpriteId, Owner.BoostX, Owner.BoostY);
            }

            internal void Write()
            {
                if ((object)Owner.shopModel != (object)Board)
                {
                    return;
                }
                Board.SetSlot(SpriteId, Priority);
                if (PendingColor.HasValue)
                {
                    (byte red, byte green, byte blue) = PendingColor.GetValueOrDefault();
                    Board.SetColor(SpriteId, red, green, blue);
                    Board.SetOffsets(SpriteId, PendingOffset.Item1, PendingOffset.Item2);
                    return;
                }
                Board.ClearSlot(SpriteId);
            }
        }

        private sealed class ColorStateSaver
        {
            public MainGame Owner;
            public (byte, byte, byte)? SavedColor;
            public (int, int) SavedOffset;

            /// <summary>
            /// Outside colorMode the picker callback is ignored. Inside it the color splits into
            /// bytes just as in the palette writers.
            /// </summary>
            internal void Save(uint color)
            {
                if (!Owner.colorMode)
                {
                    return;
                }
                Owner.customColor = ((byte)(color >> 16), (byte)(color >> 8), (byte)color);
                Owner.colorOffset = (Owner.BoostX, Owner.BoostY);
            }

            /// <summary>
            /// Puts back the values captured before editing, which may include a null SavedColor.
            /// Like Save, it does nothing outside colorMode.
            /// </summary>
            internal void Restore()
            {
                if (Owner.colorMode)
                {
                    Owner.customColor = SavedColor;
                    Owner.colorOffset = SavedOffset;
                }
            }
        }

        private sealed class TextFilter
        {
            public string SearchText;

            internal bool Matches(SearchableItem item)
            {
                // Matches on a case-insensitive substring of either the name or the seller name.
                // An empty SearchText matches every item, because Contains with an empty string
                // returns true.
                return item.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                    || item.SellerName.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class HandleMatcher
        {
            public global::App.Region.Item Handle;

            /// <summary>
            /// Only the first tuple element is compared with Handle.Id. The second and third are
            /// ignored.
            /// </summary>
            internal bool Matches((long, long, int) value)
            {
                return value.Item1 == Handle.Id;
            }
        }

        private sealed class IndexMatcher
        {
            public int Index;

            internal bool Matches((long, long, int) value)
            {
                // Matches on the third tuple element only.
                return value.Item3 == Index;
            }
        }

        private sealed class RectRenderer
        {
            public MainGame Owner;
            public ImageSource Canvas;

            internal void Refresh(Rectangle bounds)
            {
                Owner.DrawAvatarPreview(bounds);
            }

            /// <summary>
            /// Pairs with Refresh: Refresh draws the avatar preview into given bounds, and Render
            /// hands the captured image to the recolor popup.
            /// </summary>
            internal void Render(global::Views.RecolorPopup panel)
            {
                panel.ShowImage(Canvas);
            }
        }

        private sealed class ModeSetter
        {
            public int Mode;

            internal void ApplyMode(global::Views.RecolorPopup panel)
            {
                panel.EditLayer(Mode);
            }
        }

        private sealed class RegionRenderer
        {
            public MainGame Owner;
            public ImageSource Canvas;

            internal void Reposition(Rectangle bounds)
            {
                Owner.DrawPreviewPanel(bounds);
            }

            internal void Render(global::Views.PickerPanel panel)
            {
                panel.ShowImage(Canvas);
            }
        }

        private sealed class ValueSetter
        {
            public int Value;

            internal void ApplyValue(global::Views.PickerPanel panel)
            {
                panel.SetSelectedIndex(Value);
            }
        }

        private sealed class LongKeyMatcher
        {
            public long Key;

            internal bool Matches((long, long, int) value)
            {
                // Same first-element test as HandleMatcher, but against a plain captured key.
                return value.Item1 == Key;
            }
        }

        private sealed class BytesToText
        {
            public byte[] Bytes;

            internal string ToText()
            {
                return global::App.Region.ImageEncoder.EncodeThumbnail(Bytes);
            }
        }

        private sealed class NameMatcher
        {
            public string Name;

            internal bool Matches(MenuButton button)
            {
                // An exact, case-sensitive comparison with the button key.
                return button.key == Name;
            }
        }

        private sealed class StringResolver
        {
            public string Path;

            internal string Resolve()
            {
                return MainGame.FindWavPath(Path);
            }
        }

        private sealed class CrashReportHandler
        {
            public dynamic Reporter;

            /// <summary>
            /// Faulted, cancelled and empty results are all ignored, so no report is sent when
            /// there is no log text to read.
            /// </summary>
            internal void OnReportLoaded(Task<string> task)
            {
                if (!task.IsCompletedSuccessfully || task.Result.Length == 0)
                {
                    return;
                }
                string log = task.Result;
                // Both Korean and English labels are tried, so logs written in either language
                // yield the module name.
                string module = FindValueAfterKey(log, new string[] { "오류 모듈 이름:", "Faulting module name:" });
                int comma = module.IndexOf(',');
                // Only the text before the first comma is kept. A comma at position 0 leaves the
                // value whole.
                if (comma > 0)
                {
                    module = module.Substring(0, comma);
                }
                string code = FindValueAfterKey(log, new string[] { "예외 코드:", "Exception code:" });
                // Reporter is dynamic, so the call to A is resolved at run time. An empty module
                // becomes "unknown", and a missing code selects the fallback text for an exit with
                // no record.
                Reporter.A("abnormal-exit", module.Length > 0 ? module : "unknown",
                    code.Length > 0 ? "예외 코드 " + code : "기록 없이 종료(작업 관리자 종료·전원·네이티브 오류)",
                    log, GetPlatformName(), "prev-run");
            }
        }

        private static async Task<JsonDocument> PostAuthRequest(Dictionary<string, string> form, CancellationToken cancellationToken)
        {
            try
            {
                // The response body is parsed whatever the HTTP status, so error replies that
                // carry JSON reach the callers' error-field checks.
                using (HttpResponseMessage response = await HttpSender.PostAsync(SiteUrl("https://game-portal.example/api/game-auth"), new FormUrlEncodedContent(form), cancellationToken))
                {
                    return JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so callers can tell a user cancel from a failure, while
                // every other exception becomes null.
                throw;
            }
            catch
            {
                return null;
            }
        }

        private static IEnumerable<global::App.Region.LabItem> GetVisibleFeatureOptions()
        {
            foreach (global::App.Region.LabItem option in FeatureOptions)
            {
                // Evaluated lazily: IsMobilePlatform is checked for each desktop-only option at
                // the time the sequence is enumerated.
                if (option.DesktopOnly && IsMobilePlatform())
                {
                    continue;
                }
                yield return option;
            }
        }

        private async void SavePhoto()
        {
            // Returns early when there is no sharer or a save is already running.
            if (sharer == null || titleSaving)
            {
                return;
            }
            byte[] bytes = GetViewerBytes();
            if (bytes == null)
            {
                ShowNotification(Localize("저장할 이미지를 못 찾았어요"), null);
                return;
            }
            // titleSaving blocks a second save while this one is awaited. It is set only after the null
            // check, so a missing image never leaves it stuck.
            titleSaving = true;
            bool saved;
            try
            {
                saved = await sharer.SaveAsync(bytes);
            }
            catch
            {
                // A throwing sharer counts as a failed save, so titleSaving is still cleared and the
                // failure notice shows.
                saved = false;
            }
            titleSaving = false;
            // The notice reports success only when SaveAsync returned true.
            ShowNotification(saved ? Localize("사진을 저장했어요") : Localize("저장하지 못했어요"), null);
        }
    }
}
