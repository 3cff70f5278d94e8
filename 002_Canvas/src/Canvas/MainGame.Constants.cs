/*
 * Holds the static tables that the partial MainGame class reads for menus, map codes, weather
 * tints, jobs, rooms, lab feature options and colour palettes, along with a few small helpers. The
 * key helpers compare a passed keyboard state against the keyboardState field. The JSON readers
 * return 0 or an empty string instead of failing on a missing property. Chat lines are copied into
 * records and flattened to a pipe-separated string. Crash events go to OnUnhandledCrash.
 * UpdateHoverFade eases per-key values kept in hoverProgress and selectedProgress and sets
 * isRedrawNeeded, and CanActOnPoint decides whether a pointer position may act on the world.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using App.Region;
using Apartments.Models;
namespace Canvas;
public partial class MainGame : Microsoft.Xna.Framework.Game
{
	private static readonly Color PanelBrown = new Color(62, 44, 30);
	private static readonly Color PanelBrownDeep = new Color(46, 32, 22);
	private static readonly Color PanelGreen = new Color(32, 54, 28);
	private static readonly Color PanelGreenDeep = new Color(15, 28, 13);
	private static readonly Color AccentMint = new Color(74, 222, 128);
	private static readonly Color AlertDarkRed = new Color(153, 27, 27);
	private static readonly Color AlertRed = new Color(239, 68, 68);
	private static readonly Color AccentPurple = new Color(168, 85, 247);
	private static readonly Color AccentPink = new Color(236, 72, 153);
	/// <summary>
	/// Uses ordinal comparison, so a key matches only with exactly the same characters and case;
	/// "Profile" is not in the set even though "profile" is.
	/// </summary>
	internal static readonly HashSet<string> ReservedMenuKeys = new HashSet<string>(new string[]
	{
		"profile", "request", "report", "memo", "block", "hidewords", "craft", "refine", "recolor", "jobnpc",
		"storage", "resell", "cashshop", "awardof", "trade", "shop", "stallmanage", "family", "club", "clubmgr",
		"apart", "lang", "logout", "placeconfirm", "mapitemmenu", "minigame", "villatrade", "outskirts", "joymon",
		"labs"
	}, StringComparer.Ordinal);
	/// <summary>
	/// This field and Platform are mutable statics, and ReportSession sends their current values.
	/// </summary>
	private static string ClientEnvironment = "production";
	private static string Platform = "ios";
	/// <summary>
	/// DirectionDx and DirectionDy are read as a pair for eight directions, and both must keep
	/// eight entries in the same order. Index 0 is (1,0), 2 is (0,1), 4 is (-1,0) and 6 is (0,-1).
	/// Odd indices are the diagonals between them; for example, index 1 is (1,1).
	/// </summary>
	private static readonly int[] DirectionDx = new int[8] { 1, 1, 0, -1, -1, -1, 0, 1 };
	private static readonly int[] DirectionDy = new int[8] { 0, 1, 1, 1, 0, -1, -1, -1 };
	/// <summary>
	/// A default TouchCollection has no touches, so it can stand in wherever a collection is needed
	/// but no touch input exists.
	/// </summary>
	private static readonly TouchCollection EmptyTouches = default(TouchCollection);
	private static readonly Color NeutralTextColor = new Color(240, 240, 240);
	/// <summary>
	/// Color is a struct, so this field and NeutralFillColor hold copies of the same value as
	/// NeutralTextColor.
	/// </summary>
	private static readonly Color NeutralBorderColor = NeutralTextColor;
	private static readonly Color NeutralFillColor = NeutralTextColor;
	private static readonly Color AquaHighlight = new Color(95, 215, 230);
	private static readonly Color GoldHighlight = new Color(255, 220, 80);
	/// <summary>
	/// Each entry pairs a menu key and a label with an InputState value; the table has nine
	/// entries.
	/// </summary>
	private static readonly MenuButton[] MenuEntries = new MenuButton[9]
	{
		new MenuButton("item", "아이템", InputState.LowerB),
		new MenuButton("job", "직업", InputState.UpperE),
		new MenuButton("ability", "능력", InputState.LowerE),
		new MenuButton("myinfo", "내정보", InputState.UpperF),
		new MenuButton("friend", "친구", InputState.LowerC),
		new MenuButton("note", "쪽지", InputState.LowerD),
		new MenuButton("bus", "버스", InputState.LowerA),
		new MenuButton("settings", "설정", InputState.UpperC),
		new MenuButton("map", "지도", InputState.UpperG)
	};
	/// <summary>
	/// Map codes are kept as strings so their leading zeros survive; each pairs with a display
	/// label.
	/// </summary>
	private static readonly (string, string)[] MapNames = new (string, string)[19]
	{
		("00100", "루팡시티"),
		("00101", "삐에로시티"),
		("00102", "쇼팽시티"),
		("00103", "앨리스시티"),
		("00104", "로미오시티"),
		("00105", "줄리엣시티"),
		("00200", "새내기시티"),
		("01004", "연인의섬"),
		("01006", "모래속의사막"),
		("01007", "나무속의숲"),
		("02100", "신촌"),
		("02101", "가을신촌"),
		("02102", "부산"),
		("02103", "백두산"),
		("02104", "남원"),
		("02105", "제주도"),
		("02200", "해피새내기"),
		("03001", "여름숲"),
		("03002", "겨울숲")
	};
	public static bool EnableAutoPath = true;
	public static bool EnableAutoSave = true;
	private static readonly Color NightBackdrop = new Color(24, 30, 40);
	/// <summary>
	/// Has fourteen entries, like WeatherNames, and the two arrays are paired by index, so adding
	/// or reordering a preset means changing both in step.
	/// </summary>
	private static readonly Margins[] WeatherPresets = new Margins[14]
	{
		new Margins(1f, 1f, 1f, 1f, 0f),
		new Margins(1.1f, 1.1f, 1.02f, 0.9f, 0.1f),
		new Margins(1.2f, 1.22f, 0.98f, 0.8f, 0.18f),
		new Margins(0.95f, 1.06f, 1f, 1.08f, 0.12f),
		new Margins(0.75f, 0.68f, 0.78f, 1.05f, 0.1f),
		new Margins(1.05f, 0.92f, 1f, 1.12f, 0f),
		new Margins(0.85f, 0.85f, 0.98f, 1.18f, 0.15f),
		new Margins(0f, 1f, 1f, 1f, 0f),
		new Margins(0.35f, 1.15f, 1f, 0.78f, 0f),
		new Margins(1.15f, 0.82f, 1.12f, 0.8f, 0f),
		new Margins(1.25f, 1.25f, 0.9f, 0.75f, 0.25f),
		new Margins(1.1f, 1.08f, 0.94f, 1.15f, 0.35f),
		new Margins(0.6f, 0.45f, 0.48f, 0.58f, 0f),
		new Margins(1.15f, 1f, 1f, 1f, 0f)
	};
	internal static readonly string[] WeatherNames = new string[14]
	{
		"없음", "따뜻", "석양", "새벽", "달빛", "차가움", "한파", "흑백", "세피아", "독",
		"용암", "몽환", "암전", "레트로"
	};
	private static readonly Color WarmLight = new Color(255, 226, 158);
	private static string SearchText = "";
	/// <summary>
	/// Pairs a block setting key with its label, seven in all.
	/// </summary>
	internal static readonly (string, string)[] BlockOptionNames = new (string, string)[7]
	{
		("blockBell", "초인종 거부"),
		("blockNote", "쪽지 거부"),
		("blockFriend", "친구신청 거부"),
		("blockExchange", "교환신청 거부"),
		("blockSummon", "소환 거부"),
		("blockTeleport", "순간이동 거부"),
		("blockRide", "태우기 거부")
	};
	/// <summary>
	/// Each entry holds an id from 1 to 7, a name, a small integer that is 1, 2 or 3, and a cost
	/// text.
	/// </summary>
	private static readonly IdentifiedItem[] JobDefinitions = new IdentifiedItem[7]
	{
		new IdentifiedItem(1, "주스리", 1, "노랑꽃 10"),
		new IdentifiedItem(2, "자브리", 1, "파랑꽃 10"),
		new IdentifiedItem(3, "캐리", 1, "빨강꽃 10"),
		new IdentifiedItem(4, "의장이", 2, "아까비깡 10"),
		new IdentifiedItem(5, "식장이", 2, "아까비깡 10"),
		new IdentifiedItem(6, "주장이", 2, "아까비깡 10"),
		new IdentifiedItem(7, "거래사", 3, "100,000 BN")
	};
	private static readonly string[] ReportReasons = new string[6] { "불쾌한 말", "스팸/광고", "사칭/사기 의심", "부적절한 이름", "매크로 사용", "기타" };
	private static readonly string[] CitizenRanks = new string[11]
	{
		"불량시민", "새내기시민", "일반시민", "열정시민", "모범시민", "우수시민", "으뜸시민", "운사선인", "우사선인", "풍백선인",
		"누리신"
	};
	/// <summary>
	/// RoomNames and RoomPrices are paired by index and both hold nine entries. For example, index
	/// 2 is priced at RoomPrices[2] = 50,000,000.
	/// </summary>
	private static readonly string[] RoomNames = new string[9] { "조이 일반방", "조이 업그레이드방", "조이 신혼방", "해피 일반방", "해피 업그레이드방", "해피 신혼방", "해피 전망좋은방", "해피 전통방", "해피 행복방" };
	/// <summary>
	/// Stored as long; the largest value, 50,000,000, would still fit in an int.
	/// </summary>
	private static readonly long[] RoomPrices = new long[9] { 1000000L, 10000000L, 50000000L, 1000000L, 10000000L, 50000000L, 20000000L, 30000000L, 35000000L };
	/// <summary>
	/// Each package holds a product id, an amount and a price label.
	/// </summary>
	private static readonly (string, int, string)[] DiamondPackages = new (string, int, string)[4]
	{
		("dia_11", 11, "1,100원"),
		("dia_33", 33, "3,300원"),
		("dia_110", 110, "11,000원"),
		("dia_340", 340, "33,000원")
	};
	/// <summary>
	/// Static, so the queue is shared by every MainGame instance rather than belonging to one.
	/// </summary>
	private static readonly List<(LoadState, bool)> PendingLoads = new List<(LoadState, bool)>();
	private static string PendingSearch = "";
	/// <summary>
	/// The ids are not contiguous (0, 1, 2, then 1000 to 1002), so a name must be found by matching
	/// Item1, not by array index.
	/// </summary>
	private static readonly (int, string)[] NpcNames = new (int, string)[6]
	{
		(0, "무찬이"),
		(1, "강달이"),
		(2, "대박이"),
		(1000, "미단이"),
		(1001, "나연이"),
		(1002, "아련이")
	};
	private static readonly Color SkyBlue = new Color(120, 180, 255);
	private static readonly Color CyanBright = new Color(80, 218, 255);
	private static readonly Color MintGreen = new Color(96, 220, 140);
	private static readonly Color AmberSoft = new Color(255, 196, 90);
	/// <summary>
	/// Each emote has a numeric code, a label and a key; the keys run along the Q to U row.
	/// </summary>
	private static readonly EmoteOption[] EmoteOptions = new EmoteOption[7]
	{
		new EmoteOption(62, "웃기", Keys.Q),
		new EmoteOption(42, "울기", Keys.W),
		new EmoteOption(92, "놀람", Keys.E),
		new EmoteOption(52, "안녕", Keys.R),
		new EmoteOption(102, "네", Keys.T),
		new EmoteOption(72, "아니요", Keys.Y),
		new EmoteOption(82, "몰라요", Keys.U)
	};
	private static readonly string[] ControlHints = new string[2] { "우클릭", "방향전환" };
	private static readonly (string, string)[] PanelToggleOptions = new (string, string)[7]
	{
		("stats", "상태창"),
		("chat", "채팅창"),
		("stick", "조이스틱"),
		("photo", "사진"),
		("voice", "보이스톡"),
		("emote", "표정"),
		("rclick", "우클릭")
	};
	private static readonly Color accentColor = new Color(52, 140, 236);
	private static readonly Color TierOrange = new Color(238, 146, 56);
	private static readonly Color TierPurple = new Color(158, 112, 232);
	/// <summary>
	/// Entry 0 is empty, so levels 1 to 4 can index the array directly.
	/// </summary>
	private static readonly string[] SkillLevelNames = new string[5] { "", "초보", "평범", "최고", "마스터" };
	/// <summary>
	/// Five fixed pixel positions.
	/// </summary>
	private static readonly Point[] SeatPoints = new Point[5]
	{
		new Point(127, 164),
		new Point(95, 207),
		new Point(156, 207),
		new Point(96, 250),
		new Point(156, 250)
	};
	/// <summary>
	/// The entries run in id order 1, 2, 3, 5, 4, 6, 7, so the array position is not the job id;
	/// for example, index 3 holds id 5.
	/// </summary>
	private static readonly ItemReference[] JobInfos = new ItemReference[7]
	{
		new ItemReference(1, "주스리 (노랑꽃 10개)", new Color(255, 213, 79), "땅에서 씨앗, 버섯, 열매, 땅의요정석을 줍는 직업이에요. 음식의 원료를 채집해요."),
		new ItemReference(2, "자브리 (파랑꽃 10개)", new Color(100, 181, 246), "요정을 잡아 가루, 깃털, 고치, 바람의요정석을 얻는 직업이에요. 옷의 원료를 얻어요."),
		new ItemReference(3, "캐리 (빨강꽃 10개)", new Color(239, 83, 80), "바위에서 돌, 철광석, 금광석, 불의요정석을 캐는 직업이에요. 가전제품의 원료를 캐요."),
		new ItemReference(5, "식장이 (아까비깡 10개)", new Color(255, 167, 38), "HP를 채워주는 음식을 만드는 직업이에요. 주스리의 재료를 사용해요."),
		new ItemReference(4, "의장이 (아까비깡 10개)", new Color(171, 71, 188), "시민들이 입는 옷을 만드는 직업이에요. 자브리의 재료를 사용해요."),
		new ItemReference(6, "주장이 (아까비깡 10개)", new Color(78, 205, 196), "가전제품을 만드는 직업이에요. 캐리의 재료를 사용해요."),
		new ItemReference(7, "거래사 (10만삥 필요)", new Color(255, 215, 0), "좌판을 펴고 각종 아이템을 사고 팔 수 있는 직업이에요.")
	};
	/// <summary>
	/// Twelve integer pairs; the second value in each is 0, 1 or 2.
	/// </summary>
	private static readonly (int, int)[] ItemSlotCodes = new (int, int)[12]
	{
		(49, 1),
		(29, 0),
		(27, 0),
		(35, 0),
		(45, 0),
		(7, 2),
		(31, 0),
		(26, 0),
		(0, 2),
		(24, 2),
		(22, 0),
		(2, 2)
	};
	/// <summary>
	/// The nullable value type lets a key be stored with a null value, which TryGetValue reports
	/// differently from a key that is absent.
	/// </summary>
	private static readonly Dictionary<int, (int, int, byte[])?> CachedSprites = new Dictionary<int, (int, int, byte[])?>();
	private static readonly int[] RestrictedItemIds = new int[5] { 24, 25, 26, 27, 28 };
	private static readonly int[] ExtraItemIds = new int[2] { 82, 83 };
	/// <summary>
	/// Has 24 options. Most use the constructor with a key, label, description, two flags and three
	/// zero integers. The three LabItem.Create entries pass three integers and a flag, and in each
	/// the third integer lies between the first two (8 ≤ 10 ≤ 22, 10 ≤ 14 ≤ 20, 30 ≤ 60 ≤ 240).
	/// </summary>
	private static readonly LabItem[] FeatureOptions = new LabItem[24]
	{
		new LabItem("hideJoymon", "조이몬 가리기", "맵에 돌아다니는 다른 사람의 조이몬을 감춥니다.", false, false, 0, 0, 0),
		new LabItem("rcStorage", "우클릭으로 창고·옷장 넣고 빼기", "창고나 옷장이 열려 있으면 아이템을 우클릭해 바로 옮깁니다.", false, true, 0, 0, 0),
		new LabItem("pigCatchBroadcast", "돼지 잡기 방송 켜기", "다른 도시에서 누가 돼지를 잡으면 알려 줍니다.", false, false, 0, 0, 0),
		new LabItem("friendOnlineAlert", "친구 접속 알림", "친구가 접속하면 알려 줍니다.", false, false, 0, 0, 0),
		new LabItem("hideNameTag", "이름표 숨기기", "머리 위 닉네임과 등급을 숨깁니다. 말풍선은 그 자리로 내려옵니다.", false, false, 0, 0, 0),
		new LabItem("hideAI", "AI 가리기", "AI 캐릭터와 좌판을 숨기고 그 채팅도 가립니다.", false, false, 0, 0, 0),
		new LabItem("chatBubbleAppend", "말풍선에 대화 이어붙이기", "머리 위 말풍선에 직전 대화까지 쌓아서 보여 줍니다.", false, false, 0, 0, 0),
		new LabItem("bulkMoveDefault", "기본으로 묶음 이동", "여러 개짜리 아이템을 옮길 때 개수 창 없이 통째로 옮깁니다. 이때는 Shift 를 누른 채 옮기면 개수 창이 뜹니다.", false, false, 0, 0, 0),
		new LabItem("rcDropItem", "우클릭하여 아이템 내려놓기", "아이템창을 열어 둔 채 빈 땅을 우클릭하면 인벤 첫 칸부터 하나씩 그 자리에 내려놓습니다.", false, true, 0, 0, 0),
		new LabItem("keyboardWalk", "키보드로 걷기 (Q W E A S D Z X)", "채팅창이 닫혀 있을 때 W·A·S·D 와 Q·E·Z·X(대각선)로 걷습니다. 맵을 누르거나 Tab 을 누르면 채팅창이 닫혀 걷기 키가 먹고, Enter 나 Tab 으로 다시 채팅합니다.", false, true, 0, 0, 0),
		new LabItem("noClickPathfind", "클릭 이동 자동 길찾기 끄기", "장애물이 있어도 클릭한 지점으로 곧장 걸어갑니다. 돌아가는 길이 어색하면 켜세요.", false, false, 0, 0, 0),
		new LabItem("noOpenShop", "좌판 열지 않기", "다른 사람 좌판이 클릭으로 열리지 않습니다. NPC 상점은 그대로입니다.", false, false, 0, 0, 0),
		new LabItem("confirmItemDrop", "아이템 바닥에 놓을 때 확인", "맵 바닥에 놓기 전에 한 번 더 묻습니다. 끄면 바로 놓입니다.", true, false, 0, 0, 0),
		new LabItem("fkeyToggle", "단축키 다시 눌러 창 닫기", "기능키로 연 창을 같은 키로 닫습니다. 끄면 열리기만 하고 ESC 로 닫습니다.", true, false, 0, 0, 0),
		new LabItem("muteOnMinimize", "최소화 시 자동 음소거", "창을 최소화하면 소리를 끄고 다시 열면 되돌립니다.", false, true, 0, 0, 0),
		new LabItem("soundOnlyActive", "활성화된 창에서만 소리 켜기", "지금 보고 있는 조이톡에서만 소리가 납니다. 여러 개를 켜 둘 때 쓰세요.", false, true, 0, 0, 0),
		new LabItem("chatLogSave", "채팅 기록 저장", "채팅창에 뜨는 내용을 날짜별 파일로 남깁니다.", false, true, 0, 0, 0),
		new LabItem("chatLogRestore", "접속 시 이전 대화 복원", "접속하면 저장해 둔 기록의 마지막 부분을 회색으로 이어서 보여 줍니다. 채팅 기록 저장이 켜져 있어야 합니다.", false, true, 0, 0, 0),
		new LabItem("showExpNumbers", "경험치·체력 숫자 표시", "상태바 안에 현재 값과 최대 값을 숫자로 보여 줍니다.", true, false, 0, 0, 0),
		LabItem.Create("chatFontSize", "채팅 글자 크기", "채팅창 메시지 글자 크기 (기본 10)", 8, 22, 10, false),
		LabItem.Create("bubbleFontSize", "말풍선 글자 크기", "머리 위 말풍선 글자 크기 (기본 14, 원작 12)", 10, 20, 14, false),
		new LabItem("matchClassic", "주장이 예전 화면 사용하기", "주장이 카드 짝맞추기를 예전 그림 그대로(조금 흐릿하게) 보여 줍니다. 끄면 새로 그린 또렷한 카드와 효과로 돌아갑니다.", false, false, 0, 0, 0),
		LabItem.Create("fpsCap", "프레임 상한", "초당 몇 장까지 그릴지 정합니다. 기본 60이면 충분하고 CPU·발열이 가장 적습니다. 240으로 두면 상한 없이 모니터 주사율까지 그립니다.", 30, 240, 60, true),
		new LabItem("idleDrawSkip", "유휴 화면 절약", "화면에 바뀌는 것이 없을 때는 다시 그리지 않아 CPU를 아낍니다. 움직임이 생기면 바로 원래대로 돌아옵니다. 화면이 끊겨 보이면 꺼 보세요.", true, true, 0, 0, 0)
	};
	/// <summary>
	/// Static initializers run in declaration order, so this runs after FeatureOptions has been
	/// assigned. Moving it above FeatureOptions would make any read of that array during the build
	/// see null.
	/// </summary>
	private static readonly Dictionary<string, LabItem> FeatureOptionsByKey = BuildFeatureOptionIndex();
	private static readonly Color DisabledColor = new Color(140, 146, 152);
	/// <summary>
	/// A single shared client. Any request that takes longer than ten seconds is cancelled and
	/// surfaces as a TaskCanceledException.
	/// </summary>
	private static readonly HttpClient HttpSender = new HttpClient
	{
		Timeout = TimeSpan.FromSeconds(10.0)
	};
	/// <summary>
	/// Keyed by the same five-digit codes as MapNames, but the two sets differ: 03003 and 01008
	/// appear only here, and 00200 and 01004 only in MapNames. A lookup should therefore not assume
	/// a code from one table exists in the other. In every entry the first integer is no larger
	/// than the second.
	/// </summary>
	private static readonly Dictionary<string, (string, int, int, int)> MapRegions = new Dictionary<string, (string, int, int, int)>
	{
		["02100"] = ("Map_HC", 0, 19, 5),
		["02101"] = ("Map_HC", 20, 39, 5),
		["02102"] = ("Map_HC", 40, 60, 7),
		["02103"] = ("Map_HC", 61, 69, 3),
		["02104"] = ("Map_HC", 94, 99, 3),
		["02105"] = ("Map_HC", 106, 120, 5),
		["02200"] = ("Map_HC", 100, 105, 3),
		["03001"] = ("Map_HC", 70, 81, 4),
		["03002"] = ("Map_HC", 82, 93, 4),
		["03003"] = ("Map_HC", 145, 174, 6),
		["00100"] = ("Map_JC", 20, 28, 3),
		["00101"] = ("Map_JC", 0, 19, 5),
		["00102"] = ("Map_JC", 29, 46, 6),
		["00103"] = ("Map_JC", 47, 66, 5),
		["00104"] = ("Map_JC", 67, 82, 4),
		["00105"] = ("Map_JC", 83, 98, 4),
		["01007"] = ("Map_JC", 109, 128, 5),
		["01006"] = ("Map_JC", 129, 148, 5),
		["01008"] = ("Map_JC", 219, 248, 6)
	};
	private static string PendingMapCode = "";
	private static readonly Color SheetGreen = new Color(33, 115, 70);
	private static readonly Color SheetGray = new Color(217, 217, 217);
	private static readonly Color SheetLightGray = new Color(245, 245, 245);
	private static readonly Color SheetDarkGray = new Color(90, 90, 90);
	private static readonly Color SheetCharcoal = new Color(70, 70, 70);
	/// <summary>
	/// Twelve delays; the first two differ and the other ten are 120, for a sum of 60 + 220 + 10 ×
	/// 120 = 1480.
	/// </summary>
	private static readonly int[] FrameDelays = new int[12]
	{
		60, 220, 120, 120, 120, 120, 120, 120, 120, 120,
		120, 120
	};
	private static readonly string[] ModeNames = new string[3] { "단색", "그라데이션", "움직임" };
	/// <summary>
	/// The eight values are 1 to 9 without 5. On a 3×3 grid numbered row by row, they trace the
	/// ring around the centre cell.
	/// </summary>
	private static readonly int[] SlotOrder = new int[8] { 2, 3, 6, 9, 8, 7, 4, 1 };
	/// <summary>
	/// Six rows of three floats, each between 0 and 1.
	/// </summary>
	private static readonly float[][] PaletteFloats = new float[6][]
	{
		new float[3] { 0.5f, 0.36f, 0.84f },
		new float[3] { 0.82f, 0.42f, 0.46f },
		new float[3] { 0.34f, 0.66f, 0.6f },
		new float[3] { 0.8f, 0.6f, 0.34f },
		new float[3] { 0.34f, 0.5f, 0.9f },
		new float[3] { 0.52f, 0.46f, 0.7f }
	};
	/// <summary>
	/// Six groups of six byte triples. PaletteFloats, ScratchBuffers, PhaseOffsets and
	/// AccentPalettes also have six entries each.
	/// </summary>
	private static readonly byte[][][] PaletteBytes = new byte[6][][]
	{
		new byte[6][]
		{
			new byte[3] { 255, 60, 170 },
			new byte[3] { 40, 220, 255 },
			new byte[3] { 225, 50, 255 },
			new byte[3] { 130, 95, 255 },
			new byte[3] { 255, 125, 205 },
			new byte[3] { 185, 220, 255 }
		},
		new byte[6][]
		{
			new byte[3] { 255, 150, 40 },
			new byte[3] { 255, 90, 120 },
			new byte[3] { 255, 70, 50 },
			new byte[3] { 255, 200, 70 },
			new byte[3] { 255, 120, 180 },
			new byte[3] { 255, 235, 200 }
		},
		new byte[6][]
		{
			new byte[3] { 120, 255, 120 },
			new byte[3] { 40, 255, 200 },
			new byte[3] { 30, 220, 150 },
			new byte[3] { 200, 255, 80 },
			new byte[3] { 90, 230, 255 },
			new byte[3] { 215, 255, 235 }
		},
		new byte[6][]
		{
			new byte[3] { 255, 200, 60 },
			new byte[3] { 255, 235, 150 },
			new byte[3] { 255, 150, 40 },
			new byte[3] { 255, 110, 70 },
			new byte[3] { 255, 220, 110 },
			new byte[3] { 255, 250, 225 }
		},
		new byte[6][]
		{
			new byte[3] { 60, 150, 255 },
			new byte[3] { 40, 230, 255 },
			new byte[3] { 80, 110, 255 },
			new byte[3] { 150, 90, 255 },
			new byte[3] { 120, 255, 230 },
			new byte[3] { 205, 230, 255 }
		},
		new byte[6][]
		{
			new byte[3] { 255, 60, 90 },
			new byte[3] { 50, 220, 255 },
			new byte[3] { 120, 255, 80 },
			new byte[3] { 255, 220, 40 },
			new byte[3] { 200, 70, 255 },
			new byte[3] { 255, 140, 30 }
		}
	};
	/// <summary>
	/// readonly fixes only the outer array reference, so these six 3-byte arrays stay writable and
	/// are shared by every instance.
	/// </summary>
	private static readonly byte[][] ScratchBuffers = new byte[6][]
	{
		new byte[3],
		new byte[3],
		new byte[3],
		new byte[3],
		new byte[3],
		new byte[3]
	};
	private static readonly float[] PhaseOffsets = new float[6] { 0f, 5.2f, 1.7f, 6.5f, 2.6f, 3.4f };
	private static readonly byte[][] AccentPalettes = new byte[6][]
	{
		new byte[3] { 255, 30, 90 },
		new byte[3] { 30, 220, 255 },
		new byte[3] { 120, 255, 60 },
		new byte[3] { 255, 230, 30 },
		new byte[3] { 200, 60, 255 },
		new byte[3] { 255, 120, 0 }
	};
	/// <summary>
	/// True once at least 15 has passed since entry.Item3. For example, with elapsedTime 20, Item3
	/// = 4 gives 16 (true) and Item3 = 6 gives 14 (false).
	/// </summary>
	private bool IsCurrentAccount((string, Color, float) entry)
	{
		return elapsedTime - entry.Item3 >= 15f;
	}
	/// <summary>
	/// Eases two per-key values toward targets each call and asks for a redraw only when either one
	/// has visibly moved.
	/// </summary>
	private void UpdateHoverFade(string key, Rectangle bounds, ref FadeState fade)
	{
		float num = 0f;
		// The hover target stays 0 unless the pointer is down and the bounds have positive width.
		if (isPointerDown && bounds.Width > 0)
		{
			float num2 = MathF.Abs(pointerPosition.X - bounds.Center.X);
			// The falloff radius is 77 × FadeIn, so FadeIn = 1 gives 77. If FadeIn is 0, the
			// division yields infinity or NaN, neither passes the < 1 test, and the target stays
			// 0.
			float num3 = 44f * fade.FadeIn * 1.75f;
			float num4 = num2 / num3;
			if (num4 < 1f)
			{
				// Raised cosine on the normalised distance: 0 gives 1, 0.5 gives 0.5, and the
				// value falls to 0 at the edge of the radius.
				num = 0.5f + 0.5f * MathF.Cos(MathF.PI * num4);
			}
		}
		// A key not yet stored reads as 0, so a new key starts from zero.
		hoverProgress.TryGetValue(key, out var value);
		// Moves a FadeOut fraction of the way each call. From 0 toward 1 with FadeOut 0.25, the
		// value becomes 0.25 and then 0.4375.
		float num5 = MathHelper.Lerp(value, num, fade.FadeOut);
		hoverProgress[key] = num5;
		// Counts as pressed only while both the current pointer and the click position are inside
		// the bounds, so a press that began outside never lights the control.
		bool num6 = isPointerDown && pointerDown && UiRenderer.Contains(bounds, pointerPosition) && UiRenderer.Contains(bounds, clickPosition);
		selectedProgress.TryGetValue(key, out var value2);
		float num7 = MathHelper.Lerp(value2, num6 ? 1f : 0f, fade.FadeOut);
		selectedProgress[key] = num7;
		// The 0.0005 threshold keeps the tiny tail of the easing from requesting redraws
		// indefinitely.
		if (MathF.Abs(num5 - value) > 0.0005f || MathF.Abs(num7 - value2) > 0.0005f)
		{
			isRedrawNeeded = true;
		}
	}
	/// <summary>
	/// Returns null for a null line. The tags are copied into a new list, so changing the record's
	/// tags leaves the line's list untouched.
	/// </summary>
	private static ChatRecord CopyChatLine(ChatLine line)
	{
		if (line == null)
		{
			return null;
		}
		return new ChatRecord(line.Name, line.Description, line.isActive, new List<string>(line.Tags), line.Title, line.isLocked);
	}
	/// <summary>
	/// Fields are joined with '|', with booleans written as 1 or 0 and tags comma-joined last. Name
	/// A, description B, active, title T, unlocked, tags x and y gives "A|B|1|T|0|x,y". A null
	/// record gives "-".
	/// </summary>
	internal static string SerializeChatRecord(ChatRecord record)
	{
		if (!(record == null))
		{
			return $"{record.GetName()}|{record.GetDescription()}|{(record.IsActive() ? 1 : 0)}|{record.GetTitle()}|{(record.IsLocked() ? 1 : 0)}|{string.Join(",", record.GetTags())}";
		}
		return "-";
	}
	/// <summary>
	/// Builds a "key:index" id such as "a:3". seenRecordKeys.Add returns false for an id already
	/// present, so LoadSpriteImage runs at most once per pair while the set keeps that id.
	/// </summary>
	private void RecordOnce(string key, int index, ref DictState state)
	{
		string text = $"{key}:{index}";
		if (seenRecordKeys.Add(text))
		{
			state.Values[text] = LoadSpriteImage(key, index);
		}
	}
	/// <summary>
	/// A missing property or a non-number gives 0. A number that does not fit a long, such as 1.5,
	/// makes GetInt64 throw FormatException.
	/// </summary>
	private static long ReadInt64Property(string name, ref JsonPropertyReader reader)
	{
		if (!reader.Element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
		{
			return 0L;
		}
		return value.GetInt64();
	}
	/// <summary>
	/// Unlike the other readers, this one does not check the kind. JSON null maps to "", but a
	/// number or object makes GetString throw InvalidOperationException.
	/// </summary>
	private static string ReadOptionalString(string name, ref JsonPropertyReader reader)
	{
		if (!reader.Element.TryGetProperty(name, out var value))
		{
			return "";
		}
		return value.GetString() ?? "";
	}
	/// <summary>
	/// Does nothing while gameSession is null; a null user id is sent as "".
	/// </summary>
	private void ReportSession()
	{
		gameSession?.SendClientInfo(sessionUserId ?? "", ClientEnvironment, Platform);
	}
	/// <summary>
	/// A missing or non-string property gives "", and so does a JSON null.
	/// </summary>
	private static string ReadStringValue(string name, ref JsonArgsHolder holder)
	{
		if (!holder.Element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
		{
			return "";
		}
		return value.GetString() ?? "";
	}
	/// <summary>
	/// Only Exception instances are forwarded; any other thrown object is ignored. IsTerminating is
	/// passed on so the handler knows whether the process is ending.
	/// </summary>
	private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
	{
		Exception ex = e.ExceptionObject as Exception;
		if (ex != null)
		{
			OnUnhandledCrash("crash", ex, e.IsTerminating);
		}
	}
	/// <summary>
	/// Forwarded as non-terminating, then marked observed so the runtime treats the task exception
	/// as handled.
	/// </summary>
	private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
	{
		OnUnhandledCrash("unobserved", e.Exception, false);
		e.SetObserved();
	}
	private static string ReadPlainString(string name, ref JsonTextReader reader)
	{
		if (!reader.Element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
		{
			return "";
		}
		return value.GetString() ?? "";
	}
	/// <summary>
	/// The filter is consulted only when the key is not already down in the given state, and a null
	/// filter means no extra keys count.
	/// </summary>
	private static bool IsKeyPressedOrHooked(Keys key, ref KeyFilterState state)
	{
		if (state.State.IsKeyDown(key))
		{
			return true;
		}
		if (state.Filter != null)
		{
			return state.Filter(key);
		}
		return false;
	}
	/// <summary>
	/// True only when the key is down in the passed state and up in the keyboardState field.
	/// IsKeyJustPressed and IsKeyTapped apply the same test to a HoverState.
	/// </summary>
	private bool IsNewKeyPress(Keys key, ref KeyInputState input)
	{
		if (input.Keys.IsKeyDown(key))
		{
			return !keyboardState.IsKeyDown(key);
		}
		return false;
	}
	private bool IsKeyJustPressed(Keys key, ref HoverState hover)
	{
		if (hover.State.IsKeyDown(key))
		{
			return !keyboardState.IsKeyDown(key);
		}
		return false;
	}
	private bool IsKeyTapped(Keys key, ref HoverState hover)
	{
		if (hover.State.IsKeyDown(key))
		{
			return !keyboardState.IsKeyDown(key);
		}
		return false;
	}
	/// <summary>
	/// Mode LowerA passes the first check anywhere, and LowerB passes only outside exclusionRect;
	/// every other mode returns false. While paused, the point must also miss both ContainsPoint
	/// and IsPointInsidePanel. It must then lie in the play area with no detail view or active
	/// panel open and not on a UI element.
	/// </summary>
	private bool CanActOnPoint(Vector2 point, ref HoverState hover)
	{
		if (currentMode == InputState.LowerA || (currentMode == InputState.LowerB && !UiRenderer.Contains(exclusionRect, point)))
		{
			if (!isPaused || (!ContainsPoint(point.X, point.Y) && !IsPointInsidePanel(point.X, point.Y)))
			{
				if (IsPointInPlayArea(point) && !detailOpen && activePanel == null)
				{
					return !IsTouchOnUiElement(point);
				}
			}
		}
		return false;
	}
}
