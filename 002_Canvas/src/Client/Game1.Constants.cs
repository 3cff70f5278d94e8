/*
 * Holds the static tables and settings that the rest of MainGame reads: colours, menu keys, Korean
 * labels, city and map codes, colour grades, job, room and option definitions, and palettes.
 * Several tables are used in pairs by index, so their lengths and order must stay matched:
 * DirectionX with DirectionY, filterPresets with FilterNames, and roomCodes with roomPrices.
 * Static initialisers run in the order they appear in this file, so optionsByKey is built only
 * after optionDefinitions exists. The arrays are readonly but their elements can still be changed,
 * and all MainGame instances share them.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Models;
using b;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Client;

public partial class MainGame
{
    /// <summary>
    /// The dark wood and forest tones come in pairs, and the colour named without "dark" holds the
    /// lower RGB values.
    /// </summary>
    private static readonly Color darkWood = new Color(62, 44, 30);

    private static readonly Color wood = new Color(46, 32, 22);

    private static readonly Color darkForest = new Color(32, 54, 28);

    private static readonly Color forest = new Color(15, 28, 13);

    private static readonly Color mint = new Color(74, 222, 128);

    private static readonly Color deepRed = new Color(153, 27, 27);

    private static readonly Color red = new Color(239, 68, 68);

    private static readonly Color purple = new Color(168, 85, 247);

    private static readonly Color pink = new Color(236, 72, 153);

    /// <summary>
    /// The comparer is ordinal, so lookups are case-sensitive exact matches; the set holds 30 keys.
    /// </summary>
    internal static readonly HashSet<string> MenuKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "profile", "request", "report", "memo", "block", "hidewords", "craft", "refine", "recolor", "jobnpc",
        "storage", "resell", "cashshop", "awardof", "trade", "shop", "stallmanage", "family", "club", "clubmgr",
        "apart", "lang", "logout", "placeconfirm", "mapitemmenu", "minigame", "villatrade", "outskirts",
        "joymon", "labs"
    };

    /// <summary>
    /// environment and launchPlatform are mutable and are passed to the listener in ReportLaunch.
    /// </summary>
    private static string environment = "production";

    private static string launchPlatform = "ios";

    /// <summary>
    /// This is public and mutable, so any code can overwrite the status line.
    /// </summary>
    public static string StatusText = "";

    /// <summary>
    /// DirectionX[i] and DirectionY[i] form one step; index 0 is (1,0) and index 1 is (1,1), and
    /// each index turns 45° from the one before it.
    /// </summary>
    private static readonly int[] DirectionX = new int[8] { 1, 1, 0, -1, -1, -1, 0, 1 };

    private static readonly int[] DirectionY = new int[8] { 0, 1, 1, 1, 0, -1, -1, -1 };

    /// <summary>
    /// Because the field is readonly and set to default, it always holds the default
    /// TouchCollection value.
    /// </summary>
    private static readonly TouchCollection touchState = default(TouchCollection);

    private static readonly Color textColor = new Color(240, 240, 240);

    /// <summary>
    /// Color is a struct, so labelColor and labelColor2 are copies of textColor; changing textColor
    /// would not change them.
    /// </summary>
    private static readonly Color labelColor = textColor;

    private static readonly Color labelColor2 = textColor;

    private static readonly Color errorToastColor = new Color(95, 215, 230);

    private static readonly Color accentColor = new Color(255, 220, 80);

    /// <summary>
    /// Each of the nine entries pairs a key and a Korean label with the ScreenState it opens.
    /// </summary>
    private static readonly ChoiceEntry[] layoutItems = new ChoiceEntry[9]
    {
        new ChoiceEntry("item", "아이템", ScreenState.GroupBSecondary), new ChoiceEntry("job", "직업", ScreenState.GroupEPrimary),
        new ChoiceEntry("ability", "능력", ScreenState.GroupESecondary),
        new ChoiceEntry("myinfo", "내정보", ScreenState.GroupFPrimary), new ChoiceEntry("friend", "친구", ScreenState.GroupCSecondary),
        new ChoiceEntry("note", "쪽지", ScreenState.GroupDSecondary),
        new ChoiceEntry("bus", "버스", ScreenState.GroupASecondary), new ChoiceEntry("settings", "설정", ScreenState.GroupCPrimary),
        new ChoiceEntry("map", "지도", ScreenState.GroupGPrimary)
    };

    /// <summary>
    /// There are 19 code-to-name pairs. The code sets don't match mapInfoByCode exactly: "01004"
    /// appears only here, and "03003" and "01008" appear only there.
    /// </summary>
    private static readonly (string code, string name)[] CityNames = new (string, string)[19]
    {
        ("00100", "루팡시티"), ("00101", "삐에로시티"), ("00102", "쇼팽시티"), ("00103", "앨리스시티"),
        ("00104", "로미오시티"), ("00105", "줄리엣시티"), ("00200", "새내기시티"), ("01004", "연인의섬"),
        ("01006", "모래속의사막"), ("01007", "나무속의숲"), ("02100", "신촌"), ("02101", "가을신촌"),
        ("02102", "부산"), ("02103", "백두산"), ("02104", "남원"), ("02105", "제주도"),
        ("02200", "해피새내기"), ("03001", "여름숲"), ("03002", "겨울숲")
    };

    public static bool EnableSound = true;

    public static bool EnableHints = true;

    private static readonly Color panelColor = new Color(24, 30, 40);

    /// <summary>
    /// Each preset lines up by index with FilterNames; both have 14 entries. Index 0 is (1,1,1,1,0)
    /// and is named "없음" (none).
    /// </summary>
    private static readonly ColorGrade[] filterPresets = new ColorGrade[14]
    {
        new ColorGrade(1f, 1f, 1f, 1f, 0f), new ColorGrade(1.1f, 1.1f, 1.02f, 0.9f, 0.1f),
        new ColorGrade(1.2f, 1.22f, 0.98f, 0.8f, 0.18f), new ColorGrade(0.95f, 1.06f, 1f, 1.08f, 0.12f),
        new ColorGrade(0.75f, 0.68f, 0.78f, 1.05f, 0.1f), new ColorGrade(1.05f, 0.92f, 1f, 1.12f, 0f),
        new ColorGrade(0.85f, 0.85f, 0.98f, 1.18f, 0.15f), new ColorGrade(0f, 1f, 1f, 1f, 0f),
        new ColorGrade(0.35f, 1.15f, 1f, 0.78f, 0f), new ColorGrade(1.15f, 0.82f, 1.12f, 0.8f, 0f),
        new ColorGrade(1.25f, 1.25f, 0.9f, 0.75f, 0.25f), new ColorGrade(1.1f, 1.08f, 0.94f, 1.15f, 0.35f),
        new ColorGrade(0.6f, 0.45f, 0.48f, 0.58f, 0f), new ColorGrade(1.15f, 1f, 1f, 1f, 0f)
    };

    internal static readonly string[] FilterNames = new string[14]
    {
        "없음", "따뜻", "석양", "새벽", "달빛", "차가움", "한파", "흑백", "세피아", "독", "용암", "몽환", "암전",
        "레트로"
    };

    private static readonly Color glowColor = new Color(255, 226, 158);

    /// <summary>
    /// These mutable statics (cjkCheckMessage here, draftText and lastMessage below) start empty,
    /// and all MainGame instances share them.
    /// </summary>
    private static string cjkCheckMessage = "";

    /// <summary>
    /// Each kind string is paired with a Korean refusal label; there are seven categories.
    /// </summary>
    private static readonly (string kind, string label)[] blockCategories = new (string, string)[7]
    {
        ("blockBell", "초인종 거부"), ("blockNote", "쪽지 거부"), ("blockFriend", "친구신청 거부"),
        ("blockExchange", "교환신청 거부"), ("blockSummon", "소환 거부"), ("blockTeleport", "순간이동 거부"),
        ("blockRide", "태우기 거부")
    };

    /// <summary>
    /// Job ids 1 to 7 appear in ascending order, each with a name, a number and a cost string. A
    /// cost can be a material count or a BN amount.
    /// </summary>
    private static readonly JobDefinition[] jobDefinitions = new JobDefinition[7]
    {
        new JobDefinition(1, "주스리", 1, "노랑꽃 10"), new JobDefinition(2, "자브리", 1, "파랑꽃 10"), new JobDefinition(3, "캐리", 1, "빨강꽃 10"),
        new JobDefinition(4, "의장이", 2, "아까비깡 10"), new JobDefinition(5, "식장이", 2, "아까비깡 10"), new JobDefinition(6, "주장이", 2, "아까비깡 10"),
        new JobDefinition(7, "거래사", 3, "100,000 BN")
    };

    /// <summary>
    /// There are six report reasons, and the last one, "기타", is the catch-all.
    /// </summary>
    private static readonly string[] ReportReasons = new string[6] { "불쾌한 말", "스팸/광고", "사칭/사기 의심", "부적절한 이름", "매크로 사용", "기타" };

    /// <summary>
    /// There are 11 rank names; callers index them by position.
    /// </summary>
    private static readonly string[] citizenRanks = new string[11]
    {
        "불량시민", "새내기시민", "일반시민", "열정시민", "모범시민", "우수시민", "으뜸시민", "운사선인", "우사선인",
        "풍백선인", "누리신"
    };

    /// <summary>
    /// roomCodes and roomPrices line up by index; for example, index 2 ("조이 신혼방") costs 50,000,000.
    /// </summary>
    private static readonly string[] roomCodes = new string[9]
    {
        "조이 일반방", "조이 업그레이드방", "조이 신혼방", "해피 일반방", "해피 업그레이드방", "해피 신혼방",
        "해피 전망좋은방", "해피 전통방", "해피 행복방"
    };

    private static readonly long[] roomPrices = new long[9]
    {
        1000000L, 10000000L, 50000000L, 1000000L, 10000000L, 50000000L, 20000000L, 30000000L, 35000000L
    };

    /// <summary>
    /// Each key includes its count, so "dia_33" has d = 33. The won field is display text that is
    /// already formatted, not a number.
    /// </summary>
    private static readonly (string key, int d, string won)[] diaProducts = new (string, int, string)[4]
    {
        ("dia_11", 11, "1,100원"), ("dia_33", 33, "3,300원"), ("dia_110", 110, "11,000원"),
        ("dia_340", 340, "33,000원")
    };

    /// <summary>
    /// This list is static and mutable, so all instances share the same queue of pending entries.
    /// </summary>
    private static readonly List<(PendingEntry Item, bool five)> pendingEntries = new List<(PendingEntry, bool)>();

    private static string draftText = "";

    /// <summary>
    /// The first value of each pair runs 0, 1, 2, 1000, 1001, 1002; the list is not a zero-based
    /// index.
    /// </summary>
    private static readonly (int len, string name)[] choiceLabels = new (int, string)[6]
    {
        (0, "무찬이"), (1, "강달이"), (2, "대박이"), (1000, "미단이"), (1001, "나연이"), (1002, "아련이")
    };

    /// <summary>
    /// AccentColor differs from accentColor only by case, and the two hold different colours.
    /// </summary>
    private static readonly Color AccentColor = new Color(120, 180, 255);

    private static readonly Color WaitColor = new Color(80, 218, 255);

    private static readonly Color ConnectedColor = new Color(96, 220, 140);

    private static readonly Color ConnectingColor = new Color(255, 196, 90);

    /// <summary>
    /// The seven bindings use the top-row keys Q, W, E, R, T, Y, U in order, and each pairs a key
    /// with a number and a label.
    /// </summary>
    private static readonly EmoteBinding[] emoteBindings = new EmoteBinding[7]
    {
        new EmoteBinding(62, "웃기", Keys.Q), new EmoteBinding(42, "울기", Keys.W), new EmoteBinding(92, "놀람", Keys.E),
        new EmoteBinding(52, "안녕", Keys.R), new EmoteBinding(102, "네", Keys.T), new EmoteBinding(72, "아니요", Keys.Y),
        new EmoteBinding(82, "몰라요", Keys.U)
    };

    private static readonly string[] mouseHints = new string[2] { "우클릭", "방향전환" };

    /// <summary>
    /// Each of the eight feature kind strings is paired with a Korean label.
    /// </summary>
    private static readonly (string kind, string label)[] featureLabels = new (string, string)[8]
    {
        ("stats", "상태창"), ("status", "상단 상태"), ("chat", "채팅창"), ("stick", "조이스틱"), ("photo", "사진"),
        ("voice", "보이스톡"), ("emote", "표정"), ("rclick", "우클릭")
    };

    private static readonly Color accentColor2 = new Color(52, 140, 236);

    private static readonly Color accentColor3 = new Color(238, 146, 56);

    private static readonly Color levelViolet = new Color(158, 112, 232);

    /// <summary>
    /// Index 0 is an empty string, so grades 1 to 5 index straight into their names.
    /// </summary>
    private static readonly string[] gradeNames = new string[6] { "", "초보", "평범", "최고", "마스터", "마에스트로" };

    private static readonly Point[] SlotPositions = new Point[5]
    {
        new Point(127, 164), new Point(95, 207), new Point(156, 207), new Point(96, 250), new Point(156, 250)
    };

    /// <summary>
    /// The ids run 1, 2, 3, 5, 4, 6, 7, which differs from jobDefinitions. Don't assume that an
    /// entry's index equals its id minus one, or that an index matches jobDefinitions.
    /// </summary>
    private static readonly CatalogEntry[] jobProfiles = new CatalogEntry[7]
    {
        new CatalogEntry(1, "주스리 (노랑꽃 10개)", new Color(255, 213, 79),
            "땅에서 씨앗, 버섯, 열매, 땅의요정석을 줍는 직업이에요. 음식의 원료를 채집해요."),
        new CatalogEntry(2, "자브리 (파랑꽃 10개)", new Color(100, 181, 246),
            "요정을 잡아 가루, 깃털, 고치, 바람의요정석을 얻는 직업이에요. 옷의 원료를 얻어요."),
        new CatalogEntry(3, "캐리 (빨강꽃 10개)", new Color(239, 83, 80),
            "바위에서 돌, 철광석, 금광석, 불의요정석을 캐는 직업이에요. 가전제품의 원료를 캐요."),
        new CatalogEntry(5, "식장이 (아까비깡 10개)", new Color(255, 167, 38),
            "HP를 채워주는 음식을 만드는 직업이에요. 주스리의 재료를 사용해요."),
        new CatalogEntry(4, "의장이 (아까비깡 10개)", new Color(171, 71, 188),
            "시민들이 입는 옷을 만드는 직업이에요. 자브리의 재료를 사용해요."),
        new CatalogEntry(6, "주장이 (아까비깡 10개)", new Color(78, 205, 196),
            "가전제품을 만드는 직업이에요. 캐리의 재료를 사용해요."),
        new CatalogEntry(7, "거래사 (10만삥 필요)", new Color(255, 215, 0),
            "좌판을 펴고 각종 아이템을 사고 팔 수 있는 직업이에요."),
    };

    /// <summary>
    /// There are 12 (bit, size) pairs, and size takes only the values 0, 1 and 2.
    /// </summary>
    private static readonly (int bit, int size)[] TileScaleTable = new (int, int)[12]
    {
        (49, 1), (29, 0), (27, 0), (35, 0), (45, 0), (7, 2), (31, 0), (26, 0), (0, 2), (24, 2), (22, 0), (2, 2)
    };

    /// <summary>
    /// The value type is nullable, so an entry can store null, which is different from the key
    /// being absent.
    /// </summary>
    private static readonly Dictionary<int, (int columns, int rows, byte[] pixels)?> cachedRecords =
        new Dictionary<int, (int, int, byte[])?>();

    /// <summary>
    /// specialItemIds holds the consecutive ids 24 to 28, and rareItemIds holds 82 and 83.
    /// </summary>
    private static readonly int[] specialItemIds = new int[5] { 24, 25, 26, 27, 28 };

    private static readonly int[] rareItemIds = new int[2] { 82, 83 };

    /// <summary>
    /// There are 24 options. Most are toggles built with the constructor and trailing zeros, and
    /// chatFontSize, bubbleFontSize and fpsCap use FriendEntry.A with three numbers. For
    /// chatFontSize these are 8, 22 and 10, and its description names 10 as the default. The
    /// chatLogRestore text says it needs chatLogSave turned on.
    /// </summary>
    private static readonly FriendEntry[] optionDefinitions = new FriendEntry[24]
    {
        new FriendEntry("hideJoymon", "조이몬 가리기",
            "맵에 돌아다니는 다른 사람의 조이몬을 감춥니다.", false, false, 0, 0, 0),
        new FriendEntry("rcStorage", "우클릭으로 창고·옷장 넣고 빼기",
            "창고나 옷장이 열려 있으면 아이템을 우클릭해 바로 옮깁니다.", false, true, 0, 0, 0),
        new FriendEntry("pigCatchBroadcast", "돼지 잡기 방송 켜기",
            "다른 도시에서 누가 돼지를 잡으면 알려 줍니다.", false, false, 0, 0, 0),
        new FriendEntry("friendOnlineAlert", "친구 접속 알림",
            "친구가 접속하면 알려 줍니다.", false, false, 0, 0, 0),
        new FriendEntry("hideNameTag", "이름표 숨기기",
            "머리 위 닉네임과 등급을 숨깁니다. 말풍선은 그 자리로 내려옵니다.", false, false, 0, 0, 0),
        new FriendEntry("hideAI", "AI 가리기", "AI 캐릭터와 좌판을 숨기고 그 채팅도 가립니다.", false, false, 0, 0, 0),
        new FriendEntry("chatBubbleAppend", "말풍선에 대화 이어붙이기",
            "머리 위 말풍선에 직전 대화까지 쌓아서 보여 줍니다.", false, false, 0, 0, 0),
        new FriendEntry("bulkMoveDefault", "기본으로 묶음 이동",
            "여러 개짜리 아이템을 옮길 때 개수 창 없이 통째로 옮깁니다. "
            + "이때는 Shift 를 누른 채 옮기면 개수 창이 뜹니다.", false, false, 0, 0, 0),
        new FriendEntry("rcDropItem", "우클릭하여 아이템 내려놓기",
            "아이템창을 열어 둔 채 빈 땅을 우클릭하면 인벤 첫 칸부터 하나씩 그 자리에 내려놓습니다.",
            false, true, 0, 0, 0),
        new FriendEntry("keyboardWalk", "키보드로 걷기 (Q W E A S D Z X)",
            "채팅창이 닫혀 있을 때 W·A·S·D 와 Q·E·Z·X(대각선)로 걷습니다. "
            + "맵을 누르거나 Tab 을 누르면 채팅창이 닫혀 걷기 키가 먹고, Enter 나 Tab 으로 다시 채팅합니다.",
            false, true, 0, 0, 0),
        new FriendEntry("noClickPathfind", "클릭 이동 자동 길찾기 끄기",
            "장애물이 있어도 클릭한 지점으로 곧장 걸어갑니다. 돌아가는 길이 어색하면 켜세요.", false, false, 0, 0, 0),
        new FriendEntry("noOpenShop", "좌판 열지 않기",
            "다른 사람 좌판이 클릭으로 열리지 않습니다. NPC 상점은 그대로입니다.", false, false, 0, 0, 0),
        new FriendEntry("confirmItemDrop", "아이템 바닥에 놓을 때 확인",
            "맵 바닥에 놓기 전에 한 번 더 묻습니다. 끄면 바로 놓입니다.", true, false, 0, 0, 0),
        new FriendEntry("fkeyToggle", "단축키 다시 눌러 창 닫기",
            "기능키로 연 창을 같은 키로 닫습니다. 끄면 열리기만 하고 ESC 로 닫습니다.",
            true, false, 0, 0, 0),
        new FriendEntry("muteOnMinimize", "최소화 시 자동 음소거",
            "창을 최소화하면 소리를 끄고 다시 열면 되돌립니다.", false, true, 0, 0, 0),
        new FriendEntry("soundOnlyActive", "활성화된 창에서만 소리 켜기",
            "지금 보고 있는 조이톡에서만 소리가 납니다. 여러 개를 켜 둘 때 쓰세요.", false, true, 0, 0, 0),
        new FriendEntry("chatLogSave", "채팅 기록 저장",
            "채팅창에 뜨는 내용을 날짜별 파일로 남깁니다.", false, true, 0, 0, 0),
        new FriendEntry("chatLogRestore", "접속 시 이전 대화 복원",
            "접속하면 저장해 둔 기록의 마지막 부분을 회색으로 이어서 보여 줍니다. 채팅 기록 저장이 켜져 있어야 합니다.",
            false, true, 0, 0, 0),
        new FriendEntry("showExpNumbers", "경험치·체력 숫자 표시",
            "상태바 안에 현재 값과 최대 값을 숫자로 보여 줍니다.", true, false, 0, 0, 0),
        FriendEntry.A("chatFontSize", "채팅 글자 크기", "채팅창 메시지 글자 크기 (기본 10)", 8, 22, 10, false),
        FriendEntry.A("bubbleFontSize", "말풍선 글자 크기", "머리 위 말풍선 글자 크기 (기본 14, 원작 12)",
            10, 20, 14, false),
        new FriendEntry("matchClassic", "주장이 예전 화면 사용하기",
            "주장이 카드 짝맞추기를 예전 그림 그대로(조금 흐릿하게) 보여 줍니다. "
            + "끄면 새로 그린 또렷한 카드와 효과로 돌아갑니다.", false, false, 0, 0, 0),
        FriendEntry.A("fpsCap", "프레임 상한",
            "초당 몇 장까지 그릴지 정합니다. 기본 60이면 충분하고 CPU·발열이 가장 적습니다. "
            + "240으로 두면 상한 없이 모니터 주사율까지 그립니다.", 30, 240, 60,
            true),
        new FriendEntry("idleDrawSkip", "유휴 화면 절약",
            "화면에 바뀌는 것이 없을 때는 다시 그리지 않아 CPU를 아낍니다. 움직임이 생기면 바로 원래대로 돌아옵니다. "
            + "화면이 끊겨 보이면 꺼 보세요.", true, true, 0, 0, 0)
    };

    /// <summary>
    /// This field is declared after optionDefinitions, so BuildSettingsIndex sees the filled array;
    /// moving it above would run the builder before the array is set.
    /// </summary>
    private static readonly Dictionary<string, FriendEntry> optionsByKey = BuildSettingsIndex();

    private static readonly Color mutedColor = new Color(140, 146, 152);

    /// <summary>
    /// One client is shared by all callers. A request that runs past 10 seconds is cancelled with a
    /// TaskCanceledException.
    /// </summary>
    private static readonly HttpClient httpClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(10.0)
    };

    /// <summary>
    /// Each map code maps to a base name and the numbers L0, L1 and Fr. Within each base, the L0–L1
    /// ranges don't overlap; for example, 02100 covers 0–19 and 02101 covers 20–39 under "Map_HC".
    /// </summary>
    private static readonly Dictionary<string, (string Base, int L0, int L1, int Fr)> mapInfoByCode =
        new Dictionary<string, (string, int, int, int)>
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

    private static string lastMessage = "";

    private static readonly Color headerColor = new Color(33, 115, 70);

    private static readonly Color dividerColor = new Color(217, 217, 217);

    private static readonly Color panelColor2 = new Color(245, 245, 245);

    private static readonly Color textColor2 = new Color(90, 90, 90);

    private static readonly Color chatTextColor = new Color(70, 70, 70);

    /// <summary>
    /// There are 12 widths: 60, then 220, then ten of 120, for a total of 1480.
    /// </summary>
    private static readonly int[] columnWidths = new int[12]
    {
        60, 220, 120, 120, 120, 120, 120, 120, 120, 120, 120, 120
    };

    private static readonly string[] ColorModes = new string[3] { "단색", "그라데이션", "움직임" };

    /// <summary>
    /// There are eight entries, the same count as DirectionX; each digit from 1 to 9 except 5
    /// appears once.
    /// </summary>
    private static readonly int[] keypadOrder = new int[8] { 2, 3, 6, 9, 8, 7, 4, 1 };

    private static readonly float[][] palettes = new float[6][]
    {
        new float[3] { 0.5f, 0.36f, 0.84f },
        new float[3] { 0.82f, 0.42f, 0.46f },
        new float[3] { 0.34f, 0.66f, 0.6f },
        new float[3] { 0.8f, 0.6f, 0.34f },
        new float[3] { 0.34f, 0.5f, 0.9f },
        new float[3] { 0.52f, 0.46f, 0.7f }
    };

    /// <summary>
    /// There are six schemes, each made of six RGB byte triples.
    /// </summary>
    private static readonly byte[][][] colorSchemes = new byte[6][][]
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
    /// The six triples start at zero, and their bytes can be written even though the outer array is
    /// readonly.
    /// </summary>
    private static readonly byte[][] palette = new byte[6][]
    {
        new byte[3], new byte[3], new byte[3], new byte[3], new byte[3], new byte[3]
    };

    /// <summary>
    /// There are six durations, and the first is 0.
    /// </summary>
    private static readonly float[] phaseDurations = new float[6] { 0f, 5.2f, 1.7f, 6.5f, 2.6f, 3.4f };

    /// <summary>
    /// There are six fixed RGB triples, and they are separate from the writable palette above.
    /// </summary>
    private static readonly byte[][] palette2 = new byte[6][]
    {
        new byte[3] { 255, 30, 90 }, new byte[3] { 30, 220, 255 }, new byte[3] { 120, 255, 60 },
        new byte[3] { 255, 230, 30 }, new byte[3] { 200, 60, 255 }, new byte[3] { 255, 120, 0 }
    };
}
