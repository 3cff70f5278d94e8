/*
 * Nested helper classes let MainGame hand work to delegates. Each class holds a few public fields
 * and one or two methods whose signatures fit a Func, Action, Predicate or Comparison.
 * CjkFontLoader is a single shared instance with static delegate slots and matching instance
 * methods: they build fresh windows, pick tuple items, compare items and sprites, and test ints
 * and job entries. Most other classes store one value and pass it to a window method, or compare
 * an entry against it. The send handlers report values to Listener and update MainGame's ConfigMap
 * drafts and filterField. Every method reads its fields when it runs, so the fields must be
 * assigned before the call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Models;
using Ui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using b;
using Imaging;
using StbImageSharp;
using StbImageWriteSharp;

namespace Client
{
	public partial class MainGame : Game
	{
		/// <summary>
		/// Its instance methods have signatures that fit the static delegate fields below, so
		/// Instance can supply a method for any of them. It has no instance state, so the methods
		/// give the same result whichever instance runs them.
		/// </summary>
		[Serializable]
		private sealed class CjkFontLoader
		{
			/// <summary>
			/// This is the single shared instance. The static delegate fields below start null
			/// until assigned.
			/// </summary>
			public static readonly CjkFontLoader Instance = new CjkFontLoader();

			/// <summary>
			/// Each Func&lt;ResizableWindow&gt; slot from here to dvv takes no argument and returns
			/// a window. Invoking one that is still null throws NullReferenceException, so assign
			/// it or test it first.
			/// </summary>
			public static Func<ResizableWindow> GetRenderer;

			public static Func<ResizableWindow> duu;

			public static Func<ResizableWindow> duv;

			public static Func<ResizableWindow> duw;

			public static Func<ResizableWindow> dux;

			public static Func<ResizableWindow> duy;

			public static Func<ResizableWindow> duz;

			public static Func<ResizableWindow> dva;

			public static Func<ResizableWindow> dvb;

			public static Func<ResizableWindow> dvc;

			public static Func<ResizableWindow> dvd;

			public static Func<ResizableWindow> dve;

			public static Func<ResizableWindow> dvf;

			public static Func<ResizableWindow> dvg;

			public static Func<ResizableWindow> dvh;

			public static Func<ResizableWindow> dvi;

			public static Func<ResizableWindow> dvj;

			public static Func<ResizableWindow> dvk;

			public static Func<ResizableWindow> dvl;

			public static Func<ResizableWindow> dvm;

			public static Func<ResizableWindow> dvn;

			public static Func<ResizableWindow> dvo;

			public static Func<ResizableWindow> dvp;

			public static Func<ResizableWindow> dvq;

			public static Func<ResizableWindow> dvr;

			public static Func<ResizableWindow> dvs;

			public static Func<ResizableWindow> dvt;

			public static Func<ResizableWindow> dvu;

			public static Func<ResizableWindow> dvv;

			/// <summary>
			/// Fits CompareById and CompareByOrdinal below, which both order items by B.
			/// </summary>
			public static Comparison<Item> SortBySpriteOrder;

			/// <summary>
			/// Fits A(LayerPalette), which calls UpdatePickSession on the palette it receives.
			/// </summary>
			public static Action<LayerPalette> ReleaseResource;

			/// <summary>
			/// dvy and dvz fit the two pair selectors below, which read the first and the second
			/// half of the key and ignore the string list.
			/// </summary>
			public static Func<KeyValuePair<ValueTuple<uint, uint>, List<string>>, uint> dvy;

			public static Func<KeyValuePair<ValueTuple<uint, uint>, List<string>>, uint> dvz;

			/// <summary>
			/// These five int selectors and dwf fit the tuple overloads below: raw Item1, Item2 and
			/// Item3, the two sums with Item4, and Item5.
			/// </summary>
			public static Func<ValueTuple<int, int, int, AssetPiece, string>, int> dwa;

			public static Func<ValueTuple<int, int, int, AssetPiece, string>, int> dwb;

			public static Func<ValueTuple<int, int, int, AssetPiece, string>, int> dwc;

			public static Func<ValueTuple<int, int, int, AssetPiece, string>, int> dwd;

			public static Func<ValueTuple<int, int, int, AssetPiece, string>, int> dwe;

			public static Func<ValueTuple<int, int, int, AssetPiece, string>, string> dwf;

			/// <summary>
			/// Fits the "bold" tag predicate below.
			/// </summary>
			public static Predicate<ValueTuple<string, string>> dwg;

			/// <summary>
			/// Fits the OriginX-then-OriginY comparison below.
			/// </summary>
			public static Comparison<SpriteDrawData> SortBySettingsKey;

			public static Action ClearCache;

			/// <summary>
			/// Fits HandleCancel, which accepts a null entry.
			/// </summary>
			public static Action<PendingEntry> ShowDialog;

			public static Func<NoteListPanel> CreateScene;

			/// <summary>
			/// Fits IsStateTwo.
			/// </summary>
			public static Func<JobEntry, bool> IsPausedEntry;

			/// <summary>
			/// IsSpecialKey and IsSpecialKeyAlt fit the two int tests below, IsNotNine and
			/// IsInRange4To6.
			/// </summary>
			public static Func<int, bool> IsSpecialKey;

			public static Func<int, bool> IsSpecialKeyAlt;

			public static Comparison<Item> dwo;

			/// <summary>
			/// Fits NoOp, so assigning it gives a callable Action with no effect.
			/// </summary>
			public static Action ResetLayout;

			/// <summary>
			/// dwq to dwt fit the ListingEntry selectors below: two return GetItemName and two
			/// return GetPrice.
			/// </summary>
			public static Func<ListingEntry, string> dwq;

			public static Func<ListingEntry, long> dwr;

			public static Func<ListingEntry, long> dws;

			public static Func<ListingEntry, string> dwt;

			/// <summary>
			/// Fits CompareByFontName, which orders views by fdi using ordinal comparison.
			/// </summary>
			public static Comparison<ActorView> CompareByName;

			/// <summary>
			/// Each factory constructs a new window on every call and caches nothing, so two calls
			/// give two distinct instances.
			/// </summary>
			internal ResizableWindow A()
			{
				return new Ui.Z();
			}

			internal ResizableWindow a()
			{
				return new LayerPalette();
			}

			internal ResizableWindow B()
			{
				return new Ui.Y();
			}

			internal ResizableWindow b()
			{
				return new CraftPanel();
			}

			internal ResizableWindow C()
			{
				return new Ui.V();
			}

			internal ResizableWindow c()
			{
				return new RecolorController();
			}

			internal ResizableWindow D()
			{
				return new JobTierPanel();
			}

			internal ResizableWindow d()
			{
				return new Ui.y();
			}

			internal ResizableWindow E()
			{
				return new ResellPanel();
			}

			internal ResizableWindow e()
			{
				return new ShopButtonPanel();
			}

			internal ResizableWindow F()
			{
				return new RowPanel();
			}

			internal ResizableWindow f()
			{
				return new Ui.U();
			}

			internal ResizableWindow G()
			{
				return new ControlPanel();
			}

			internal ResizableWindow g()
			{
				return new Ui.v();
			}

			internal ResizableWindow H()
			{
				return new OptionsMenu();
			}

			internal ResizableWindow h()
			{
				return new OptionsPanel();
			}

			internal ResizableWindow I()
			{
				return new HideWordsPanel();
			}

			internal ResizableWindow i()
			{
				return new ActionPanel();
			}

			internal ResizableWindow J()
			{
				return new ClubManagerForm();
			}

			internal ResizableWindow j()
			{
				return new ControlPanel2();
			}

			internal ResizableWindow K()
			{
				return new RoomImagePanel();
			}

			internal ResizableWindow k()
			{
				return new LanguagePanel();
			}

			internal ResizableWindow L()
			{
				return new ToolbarPanel();
			}

			internal ResizableWindow l()
			{
				return new Ui.t();
			}

			internal ResizableWindow M()
			{
				return new Ui.r();
			}

			internal ResizableWindow m()
			{
				return new Ui.z();
			}

			internal ResizableWindow N()
			{
				return new Ui.T();
			}

			internal ResizableWindow n()
			{
				return new LabPanel();
			}

			internal ResizableWindow O()
			{
				return new OptionsPanel2();
			}

			/// <summary>
			/// Uses the CompareTo of B. CompareByOrdinal has the same body, so both give the same
			/// order.
			/// </summary>
			internal int CompareById(Item left, Item right)
			{
				return left.B.CompareTo(right.B);
			}

			internal void A(LayerPalette palette)
			{
				palette.UpdatePickSession();
			}

			/// <summary>
			/// Returns Item1 of the key, and a below returns Item2. For a key (7, 2), A gives 7 and
			/// a gives 2.
			/// </summary>
			internal uint A(KeyValuePair<ValueTuple<uint, uint>, List<string>> pair)
			{
				return pair.Key.Item1;
			}

			internal uint a(KeyValuePair<ValueTuple<uint, uint>, List<string>> pair)
			{
				return pair.Key.Item2;
			}

			/// <summary>
			/// Reads Item2 as is, while B below adds Item4.A() to the same field.
			/// </summary>
			internal int A(ValueTuple<int, int, int, AssetPiece, string> entry)
			{
				return entry.Item2;
			}

			internal int a(ValueTuple<int, int, int, AssetPiece, string> entry)
			{
				return entry.Item3;
			}

			/// <summary>
			/// With Item2 at 10 and Item4.A() returning 5, the result is 15. b does the same with
			/// Item3 and Item4.a().
			/// </summary>
			internal int B(ValueTuple<int, int, int, AssetPiece, string> entry)
			{
				return entry.Item2 + entry.Item4.A();
			}

			internal int b(ValueTuple<int, int, int, AssetPiece, string> entry)
			{
				return entry.Item3 + entry.Item4.a();
			}

			/// <summary>
			/// Item1 and Item5 are returned without any arithmetic.
			/// </summary>
			internal int C(ValueTuple<int, int, int, AssetPiece, string> entry)
			{
				return entry.Item1;
			}

			internal string c(ValueTuple<int, int, int, AssetPiece, string> entry)
			{
				return entry.Item5;
			}

			internal bool A(ValueTuple<string, string> tag)
			{
				// The match is case-sensitive: only a tag whose first item is exactly "bold"
				// matches.
				return tag.Item1 == "bold";
			}

			internal int A(SpriteDrawData left, SpriteDrawData right)
			{
				// Orders by OriginX, then by OriginY when the X values are equal.
				if (left.OriginX == right.OriginX)
				{
					// With left at X 3, Y 7 and right at X 3, Y 2, the X values tie and Y gives a
					// positive result, so left sorts after right.
					return left.OriginY.CompareTo(right.OriginY);
				}
				return left.OriginX.CompareTo(right.OriginX);
			}

			/// <summary>
			/// SetPendingStatus and EnqueueReceipt are called with no instance, so they resolve to
			/// static members of the enclosing MainGame. This class holds no game reference.
			/// </summary>
			internal void HandleCancel(PendingEntry entry)
			{
				// A null entry only sets the pending status to "cancel". Any other entry is queued
				// with true.
				if (entry == null)
				{
					SetPendingStatus("cancel");
				}
				else
				{
					EnqueueReceipt(entry, true);
				}
			}

			/// <summary>
			/// Builds a new NoteListPanel on every call.
			/// </summary>
			internal NoteListPanel CreateDefaultScene()
			{
				return new NoteListPanel();
			}

			/// <summary>
			/// True only when Width is exactly 2. JobFilter below makes the same test against a
			/// stored value.
			/// </summary>
			internal bool IsStateTwo(JobEntry entry)
			{
				return entry.Width == 2;
			}

			/// <summary>
			/// True for every int except 9, negative values included.
			/// </summary>
			internal bool IsNotNine(int value)
			{
				return !(value == 9);
			}

			/// <summary>
			/// True for 4, 5 and 6 only.
			/// </summary>
			internal bool IsInRange4To6(int value)
			{
				bool result;
				// Subtracting 4 and comparing as unsigned checks both bounds in one test, because
				// values below 4 wrap to large numbers. For example, 3 gives 0xFFFFFFFF and fails,
				// 4 gives 0 and 6 gives 2, which pass, and 7 gives 3 and fails.
				if ((uint)(value - 4) <= 2u)
				{
					result = true;
				}
				else
				{
					result = false;
				}
				return result;
			}

			/// <summary>
			/// Same body as CompareById.
			/// </summary>
			internal int CompareByOrdinal(Item left, Item right)
			{
				return left.B.CompareTo(right.B);
			}

			/// <summary>
			/// The body is empty, so calling it through a delegate changes nothing.
			/// </summary>
			internal void NoOp()
			{
			}

			/// <summary>
			/// GetLabel and GetLabelAlt share a body, as do GetLongValue and GetLongValueAlt. Each
			/// reads the entry at call time.
			/// </summary>
			internal string GetLabel(ListingEntry entry)
			{
				return entry.GetItemName();
			}

			internal long GetLongValue(ListingEntry entry)
			{
				return entry.GetPrice();
			}

			internal long GetLongValueAlt(ListingEntry entry)
			{
				return entry.GetPrice();
			}

			internal string GetLabelAlt(ListingEntry entry)
			{
				return entry.GetItemName();
			}

			internal int CompareByFontName(ActorView left, ActorView right)
			{
				// Ordinal comparison ignores culture, and a null fdi sorts before any non-null
				// one.
				return string.CompareOrdinal(left.fdi, right.fdi);
			}
		}

		/// <summary>
		/// Bundles a viewport and the game for a parameterless call. isVisible holds UpdateTask's
		/// result only after A has run, and is false until then.
		/// </summary>
		private sealed class DrawContext
		{
			public bool isVisible;

			public Viewport viewport;

			public MainGame game;

			internal void A()
			{
				isVisible = game.UpdateTask(viewport);
			}
		}

		/// <summary>
		/// Matches with string ==, which is ordinal and case-sensitive. A null key matches only an
		/// entry whose Name is null.
		/// </summary>
		private sealed class KeyMatcher
		{
			public string key;

			internal bool A(ChoiceEntry entry)
			{
				return entry.Name == key;
			}
		}

		/// <summary>
		/// Nearer actors sort first. With origin (0, 0), an actor at (3, 4) has squared distance 25
		/// and one at (1, 1) has 2, so the second comes first. origin is a System.Numerics vector
		/// and is cast to the XNA Vector2 on each call.
		/// </summary>
		private sealed class DistanceComparer
		{
			public System.Numerics.Vector2 origin;

			internal int A(ActorView left, ActorView right)
			{
				// Squared distances keep the same order as true distances and avoid a square root.
				return Vector2.DistanceSquared((Vector2)left.fdl.E(), (Vector2)origin).CompareTo(Vector2.DistanceSquared((Vector2)right.fdl.E(), (Vector2)origin));
			}
		}

		/// <summary>
		/// A(long) reports a value with itemId and itemName to Listener. A(bool) settles the draft
		/// under key in ConfigMap and the input field once the send result is known. itemName also
		/// serves as the sent text in the draft comparisons.
		/// </summary>
		private sealed class PeerSendContext
		{
			public MainGame game;

			public long itemId;

			public string itemName;

			public string key;

			internal void A(long value)
			{
				game.Listener.A(itemId, itemName, value);
			}

			/// <summary>
			/// Handles the send result. On failure the text is stored as the draft for key, but
			/// TryAdd leaves an existing draft in place.
			/// </summary>
			internal void A(bool sent)
			{
				if (!sent)
				{
					game.ConfigMap.TryAdd(key, itemName);
					return;
				}
				// The draft is removed only if, once trimmed, it still equals the sent text. Text
				// edited since sending is kept.
				if (game.ConfigMap.TryGetValue(key, out var draftText) && draftText.Trim() == itemName)
				{
					game.ConfigMap.Remove(key);
				}
				// The input is cleared only while the same thread is open and the field still
				// holds the sent text. Switching threads or typing more is therefore not lost.
				if (game.GetThreadKey() == key && game.filterField.fig.Trim() == itemName)
				{
					game.filterField.d();
					// ActivePanel is static and may be null, in which case the call is skipped.
					MainGame.ActivePanel?.B();
					game.scrollOffset4 = float.MaxValue;
				}
			}
		}

		private sealed class CompletionHandler
		{
			public bool useAlternate;

			public MainGame game;

			/// <summary>
			/// Read only when useAlternate is true.
			/// </summary>
			public string alternateName;

			public string name;

			/// <summary>
			/// Read only when useAlternate is false.
			/// </summary>
			public int fallbackId;

			public string key;

			/// <summary>
			/// useAlternate picks which Listener overload gets the value: the alternateName one or
			/// the fallbackId one.
			/// </summary>
			internal void A(long value)
			{
				if (useAlternate)
				{
					game.Listener.A(alternateName, name, value);
				}
				else
				{
					game.Listener.A(fallbackId, name, value);
				}
			}

			/// <summary>
			/// Follows the same draft rules as PeerSendContext. After the input is cleared,
			/// backAsClose decides between ReturnToInbox and ShowInbox.
			/// </summary>
			internal void A(bool sent)
			{
				if (!sent)
				{
					game.ConfigMap.TryAdd(key, name);
					return;
				}
				if (game.ConfigMap.TryGetValue(key, out var draftText) && draftText.Trim() == name)
				{
					game.ConfigMap.Remove(key);
				}
				// Unlike PeerSendContext, this path neither touches ActivePanel nor resets
				// scrollOffset4. It calls one of the two inbox methods instead.
				if (game.GetThreadKey() == key && game.filterField.fig.Trim() == name)
				{
					game.filterField.d();
					// backAsClose is read when the result arrives, not when the handler is built,
					// so a change in between takes effect.
					if (game.backAsClose)
					{
						game.ReturnToInbox();
					}
					else
					{
						game.ShowInbox();
					}
				}
			}
		}

		private sealed class SceneVisitor
		{
			/// <summary>
			/// window.A(context) binds to an overload by context's declared type. Changing this
			/// field's type therefore changes which window method runs, and the same holds for
			/// every class below that calls an A overload.
			/// </summary>
			public Imaging.n context;

			internal void A(Ui.Z window)
			{
				window.A(context);
			}
		}

		/// <summary>
		/// Same window type as SceneVisitor, but the InvSnapshot context binds to a different A
		/// overload.
		/// </summary>
		private sealed class SceneVisitorAlt
		{
			public InvSnapshot context;

			internal void A(Ui.Z window)
			{
				window.A(context);
			}
		}

		private sealed class ElementVisitor
		{
			public Imaging.M context;

			internal void A(LayerPalette window)
			{
				window.A(context);
			}
		}

		private sealed class SpriteVisitor
		{
			public Imaging.m context;

			internal void A(Ui.Y window)
			{
				window.A(context);
			}
		}

		private sealed class CraftSyncState
		{
			public CraftSnapshot context;

			internal void A(CraftPanel window)
			{
				window.A(context);
			}
		}

		/// <summary>
		/// Targets the same panel type as CraftSyncState, but calls ApplySnapshot with an
		/// InvSnapshot rather than A with a CraftSnapshot.
		/// </summary>
		private sealed class CraftInitState
		{
			public InvSnapshot context;

			internal void A(CraftPanel window)
			{
				window.ApplySnapshot(context);
			}
		}

		private sealed class RefineSyncState
		{
			public Imaging.i context;

			internal void A(Ui.V window)
			{
				window.A(context);
			}
		}

		/// <summary>
		/// Like SceneVisitorAlt and CraftInitState, this applies an InvSnapshot, and the value is
		/// passed as given.
		/// </summary>
		private sealed class RefineInitState
		{
			public InvSnapshot context;

			internal void A(Ui.V window)
			{
				window.A(context);
			}
		}

		private sealed class MarkerVisitor
		{
			public RecolorSnapshot context;

			internal void A(RecolorController window)
			{
				window.ApplySnapshot(context);
			}
		}

		private sealed class JsonIdMatcher
		{
			/// <summary>
			/// Read again on each test, so the "id" lookup repeats for every dialog checked. Title
			/// is compared with ordinal, case-sensitive ==.
			/// </summary>
			public JsonElement element;

			internal bool A(DialogState dialog)
			{
				// GetProperty throws if the element has no "id" property, and GetString throws if
				// the value is neither a string nor null. A JSON null id is compared as an empty
				// string.
				return dialog.Title == (element.GetProperty("id").GetString() ?? "");
			}
		}

		private sealed class JobNpcSyncState
		{
			public JobChangeSnapshot context;

			internal void A(JobTierPanel window)
			{
				window.ApplySnapshot(context);
			}
		}

		/// <summary>
		/// A reads only flag and a reads only context, so each method needs just its own field set.
		/// </summary>
		private sealed class FlagVisitor
		{
			public int flag;

			public Imaging.N context;

			internal void A(Ui.y window)
			{
				// Any nonzero flag passes true.
				window.B(flag != 0);
			}

			internal void a(Ui.y window)
			{
				window.A(context);
			}
		}

		private sealed class ButtonVisitor
		{
			public ResellSnapshot context;

			internal void A(ResellPanel window)
			{
				window.Bind(context);
			}
		}

		private sealed class CashShopSyncState
		{
			public CashShopSnapshot context;

			internal void A(ShopButtonPanel window)
			{
				window.A(context);
			}
		}

		private sealed class AwardSyncState
		{
			public AwardSnapshot context;

			internal void A(RowPanel window)
			{
				window.A(context);
			}
		}

		private sealed class GroupVisitor
		{
			public Imaging.g context;

			internal void A(Ui.U window)
			{
				window.A(context);
			}
		}

		private sealed class ListVisitor
		{
			public RequestSnapshot context;

			internal void A(ControlPanel window)
			{
				window.A(context);
			}
		}

		private sealed class ReportSyncState
		{
			public Imaging.J context;

			internal void A(Ui.v window)
			{
				window.A(context);
			}
		}

		private sealed class ChartVisitor
		{
			public MemoSnapshot context;

			internal void A(OptionsMenu window)
			{
				window.A(context);
			}
		}

		private sealed class BlockSyncState
		{
			public BlockSnapshot context;

			internal void A(OptionsPanel window)
			{
				window.A(context);
			}
		}

		/// <summary>
		/// Same test as KeyMatcher, with the compared text held in name.
		/// </summary>
		private sealed class ItemMatcher
		{
			public string name;

			internal bool A(ChoiceEntry entry)
			{
				return entry.Name == name;
			}
		}

		private sealed class HideWordsSyncState
		{
			public HideWordsSnapshot context;

			internal void A(HideWordsPanel window)
			{
				window.A(context);
			}
		}

		private sealed class FamilySyncState
		{
			public FamilySnapshot context;

			internal void A(ActionPanel window)
			{
				window.BindSnapshot(context);
			}
		}

		private sealed class ToggleVisitor
		{
			public ClubSnapshot context;

			internal void A(ClubManagerForm window)
			{
				window.A(context);
			}
		}

		private sealed class SliderVisitor
		{
			public ClubSnapshot2 context;

			internal void A(ControlPanel2 window)
			{
				window.A(context);
			}
		}

		private sealed class InputVisitor
		{
			public ApartSnapshot context;

			internal void A(RoomImagePanel window)
			{
				window.SetRoom(context);
			}
		}

		private sealed class CheckVisitor
		{
			public LangSnapshot context;

			internal void A(LanguagePanel window)
			{
				window.SelectLanguage(context);
			}
		}

		/// <summary>
		/// visible here, like index and enabled in the visitors below, is passed straight to the
		/// panel without any check.
		/// </summary>
		private sealed class VisibilityVisitor
		{
			public bool visible;

			internal void A(ToolbarPanel window)
			{
				window.B(visible);
			}
		}

		private sealed class TitleVisitor
		{
			public string title;

			internal void A(Ui.t window)
			{
				window.a(title);
			}
		}

		private sealed class IconVisitor
		{
			public MinigameSnapshot context;

			internal void A(Ui.r window)
			{
				window.A(context);
			}
		}

		/// <summary>
		/// items is passed as the reference held here, null included.
		/// </summary>
		private sealed class ListItemsVisitor
		{
			public List<ContactEntry> items;

			internal void A(FriendListPanel window)
			{
				window.SetItems(items);
			}
		}

		/// <summary>
		/// StyleVisitor, IndexVisitor and EnabledVisitor all target ItemPanel, each through a
		/// different method.
		/// </summary>
		private sealed class StyleVisitor
		{
			public InvSnapshot context;

			internal void A(ItemPanel window)
			{
				window.A(context);
			}
		}

		/// <summary>
		/// AnimationVisitor and FontVisitor both target MapSearchPanel. One goes through SetLayer
		/// with MapMarkers, the other through A with a MapSnapshot.
		/// </summary>
		private sealed class AnimationVisitor
		{
			public MapMarkers context;

			internal void A(MapSearchPanel window)
			{
				window.SetLayer(context);
			}
		}

		private sealed class IndexVisitor
		{
			public int index;

			internal void A(ItemPanel window)
			{
				window.ScaleValue(index);
			}
		}

		private sealed class EnabledVisitor
		{
			public bool enabled;

			internal void A(ItemPanel window)
			{
				window.SetInverted(enabled);
			}
		}

		private sealed class BorderVisitor
		{
			public MyInfoSnapshot context;

			internal void A(AwardListPanel window)
			{
				window.A(context);
			}
		}

		private sealed class ChildrenVisitor
		{
			public List<BusDestination> children;

			internal void A(PackageListPanel window)
			{
				window.LoadPackages(children);
			}
		}

		private sealed class ShapeVisitor
		{
			public Imaging.k context;

			internal void A(SettingsPanel window)
			{
				window.ApplySettings(context);
			}
		}

		private sealed class ColorVisitor
		{
			public Models.j context;

			internal void A(SkillPanel window)
			{
				window.A(context);
			}
		}

		private sealed class CursorVisitor
		{
			public JobSnapshot context;

			internal void A(PresetPanel window)
			{
				window.ApplyState(context);
			}
		}

		private sealed class FontVisitor
		{
			public MapSnapshot context;

			internal void A(MapSearchPanel window)
			{
				window.A(context);
			}
		}

		/// <summary>
		/// A and a are identical: both call CreateWindow with the stored key on every invocation,
		/// so this class caches no window.
		/// </summary>
		private sealed class LazyResolver
		{
			public MainGame game;

			public string key;

			internal ResizableWindow A()
			{
				return game.CreateWindow(key);
			}

			internal ResizableWindow a()
			{
				return game.CreateWindow(key);
			}
		}

		private sealed class SizeVisitor
		{
			public Imaging.o context;

			internal void A(Ui.z window)
			{
				window.A(context);
			}
		}

		private sealed class NoteRequest
		{
			public List<NoteMessage> items;

			public long number;

			/// <summary>
			/// text goes to whichever of SelectPeer or SelectPending runs, and is unused when
			/// ApplyLayoutSilently runs. For number 0 and count 3, SelectPending(3, text) is
			/// called.
			/// </summary>
			public string text;

			public int count;

			internal void A(NoteListPanel window)
			{
				window.ShowMessages(items);
				// The message list is set first. A nonzero number takes priority over count. When
				// both are 0, only ApplyLayoutSilently runs.
				if (number != 0L)
				{
					window.SelectPeer(number, text);
				}
				else if (count != 0)
				{
					window.SelectPending(count, text);
				}
				else
				{
					window.ApplyLayoutSilently();
				}
			}
		}

		private sealed class GridVisitor
		{
			public List<NumberedLabel> cells;

			internal void A(Ui.T window)
			{
				window.A(cells);
			}
		}

		/// <summary>
		/// A(Rectangle) reads game and level and always passes 0 as the third argument. A(LabPanel)
		/// reads only context.
		/// </summary>
		private sealed class RegionVisitor
		{
			public MainGame game;

			public int level;

			public IconPixels context;

			internal void A(Rectangle bounds)
			{
				game.DrawAtlasPreview(bounds, level, 0);
			}

			internal void A(LabPanel window)
			{
				window.SetSourceImage(context);
			}
		}

		private sealed class PositionVisitor
		{
			public PetRosterView context;

			internal void A(LabPanel window)
			{
				window.A(context);
			}
		}

		private sealed class OffsetVisitor
		{
			public LabsSnapshot context;

			internal void A(OptionsPanel2 window)
			{
				window.UpdateRows(context);
			}
		}

		private sealed class ClubSortContext
		{
			public List<string> order;

			/// <summary>
			/// Sorts by the position of Item5 in order, then by Item2 ignoring case, then by Item1
			/// when both earlier keys tie. A value missing from order gets index -1, so it sorts
			/// before every listed one. IdOrderComparer puts missing ids last instead.
			/// </summary>
			internal int A(ValueTuple<long, string, int, bool, string> first, ValueTuple<long, string, int, bool, string> second)
			{
				// IndexOf is a linear search run twice per comparison, so sorting slows as order
				// grows. With order ["a", "b"], an Item5 of "b" gets 1 and one of "c" gets -1, so
				// the "c" entry sorts first.
				int result = order.IndexOf(first.Item5).CompareTo(order.IndexOf(second.Item5));
				if (result == 0)
				{
					// "Apple" and "apple" tie here, which passes the decision to Item1.
					result = string.Compare(first.Item2, second.Item2, StringComparison.OrdinalIgnoreCase);
				}
				if (result == 0)
				{
					return first.Item1.CompareTo(second.Item1);
				}
				return result;
			}
		}

		/// <summary>
		/// A(long) reports to Listener. A(bool) only forwards the result to callback and, unlike
		/// the send handlers above, changes no game state.
		/// </summary>
		private sealed class CallbackInvoker
		{
			public MainGame game;

			public long id6;

			public string name;

			public Action<bool> callback;

			internal void A(long value)
			{
				game.Listener.A(id6, name, value);
			}

			internal void A(bool success)
			{
				// A null callback is skipped.
				callback?.Invoke(success);
			}
		}

		/// <summary>
		/// Same as CallbackInvoker, except that the int level binds to a different Listener.A
		/// overload.
		/// </summary>
		private sealed class CallbackInvokerAlt
		{
			public MainGame game;

			public int level;

			public string name;

			public Action<bool> callback;

			internal void A(long value)
			{
				game.Listener.A(level, name, value);
			}

			internal void A(bool success)
			{
				callback?.Invoke(success);
			}
		}

		/// <summary>
		/// Same pattern, with two strings, group and key, passed to Listener.A.
		/// </summary>
		private sealed class CallbackInvokerKeyed
		{
			public MainGame game;

			public string group;

			public string key;

			public Action<bool> callback;

			internal void A(long value)
			{
				game.Listener.A(group, key, value);
			}

			internal void A(bool success)
			{
				callback?.Invoke(success);
			}
		}

		/// <summary>
		/// Matches entries whose Width equals state. JobSlot and StateMatcherSimple below make the
		/// same test.
		/// </summary>
		private sealed class JobFilter
		{
			public int state;

			internal bool A(JobEntry entry)
			{
				return entry.Width == state;
			}
		}

		private sealed class JobPanelLayout
		{
			public MainGame game;

			public float scale;

			public Rectangle bounds;

			public int spacing;

			/// <summary>
			/// Multiplies in float, hands the product to game.ui.A and returns its result. Value 20
			/// with scale 1.5 passes 30f.
			/// </summary>
			internal int Scale(int value)
			{
				return game.ui.A((float)value * scale);
			}

			internal bool A(JobEntry entry)
			{
				// When selectedJobId is 0, entries are matched against jobId instead.
				return entry.Width == ((game.selectedJobId != 0) ? game.selectedJobId : game.jobId);
			}

			internal int SlotX(int index)
			{
				// Gives the x position of column index, shifted left by the scroll offset. With
				// bounds.X 100, spacing 50, index 2 and scrollOffset7 30, this gives 100 + 100 -
				// 30 = 170.
				return bounds.X + index * spacing - (int)game.scrollOffset7;
			}
		}

		private sealed class JobSlot
		{
			public int state;

			internal bool A(JobEntry entry)
			{
				return entry.Width == state;
			}
		}

		/// <summary>
		/// threshold is the index of the first locked slot. selectedIndex is written by
		/// DrawMaterialSlot when a slot takes a click, so it holds the last slot that did.
		/// </summary>
		private sealed class CraftPanelLayout
		{
			public MainGame game;

			public int threshold;

			public int selectedIndex;

			/// <summary>
			/// Matches only jobId, without the selectedJobId fallback used in JobPanelLayout.
			/// </summary>
			internal bool A(JobEntry entry)
			{
				return entry.Width == game.jobId;
			}

			internal void DrawMaterialSlot(Rectangle bounds, int slot)
			{
				// Slots at or beyond threshold are drawn as locked, with a grey fill and a dimmer
				// border.
				bool locked = slot >= threshold;
				game.ui.A(bounds, locked ? new Color(64, 64, 64, 220) : new Color(0, 0, 0, 210));
				game.ui.a(bounds, UiRenderer.Steel(locked ? 60 : 120), game.ui.A(1f));
				// Only slots backed by a captured id draw an item and accept a click. If the item
				// lookup returns null, the slot stays clickable.
				if (slot < game.capturedIds.Count)
				{
					// The slot < capturedIds.Count test above keeps this index in range.
					Item item = game.FindItem3(game.capturedIds[slot]);
					if (item != null)
					{
						game.DrawStackItem(bounds, item);
					}
					// The click branch needs UiRenderer.A to hold for bounds and pointerPosition.
					// It also needs either a pending click while ui.IsDragging is false, or
					// allowAutoEquip alone, which counts even during a drag.
					if (UiRenderer.A(bounds, game.pointerPosition) && ((game.clickPending && !game.ui.IsDragging) || game.allowAutoEquip))
					{
						// Both flags are cleared on the first hit, so later slots drawn in the
						// same pass cannot take this click too. selectedIndex keeps the slot that
						// took it.
						game.clickPending = false;
						game.allowAutoEquip = false;
						selectedIndex = slot;
					}
				}
				else if (locked)
				{
					// Empty locked slots show a level label: slot 3 shows "Lv2" and every other
					// locked slot shows "Lv3".
					game.ui.A($"Lv{((slot == 3) ? 2 : 3)}", bounds, 10f, new Color(120, 126, 134));
				}
			}
		}

		/// <summary>
		/// item.A is read on each call, so item must be set before the predicate runs.
		/// </summary>
		private sealed class IdMatcher
		{
			public Item item;

			internal bool A(long id)
			{
				return id == item.A;
			}
		}

		private sealed class StateMatcherSimple
		{
			public int state;

			internal bool A(JobEntry entry)
			{
				return entry.Width == state;
			}
		}

		/// <summary>
		/// The entry's Width is read at each test and compared with the definition's Id().
		/// </summary>
		private sealed class JobFilterContext
		{
			public JobEntry state;

			internal bool A(JobDefinition definition)
			{
				return definition.Id() == state.Width;
			}
		}

		/// <summary>
		/// Stores the argument so that the Listener.b call fits a parameterless Action.
		/// </summary>
		private sealed class DelayedCall
		{
			public MainGame game;

			public int delay;

			internal void A()
			{
				// Nothing runs when Listener is null.
				game.Listener?.b(delay);
			}
		}

		/// <summary>
		/// Both overloads call hash.Id() once per test. One compares it with a definition's Id(),
		/// the other with an entry's Width.
		/// </summary>
		private sealed class HashMatcher
		{
			public CatalogEntry hash;

			internal bool A(JobDefinition definition)
			{
				return definition.Id() == hash.Id();
			}

			internal bool A(JobEntry entry)
			{
				return entry.Width == hash.Id();
			}
		}
	}
}
