/*
 * Holds the agent's user-facing strings as Korean and English pairs and picks one side for the
 * whole process from the UI culture. Callers look strings up by key through T. The formatting
 * overload first resolves the template and then fills its {0} placeholders. Unknown keys come back
 * unchanged, so a missing entry shows its raw key instead of throwing.
 */
namespace Mivarel.Agent;

/// <summary>
/// 화면 문자열. 한국어와 영어를 담고 UI 표시 언어를 따른다.
/// </summary>
internal static class Loc {
    /// <summary>
    /// Evaluated once, when the class is first touched, so later changes to CurrentUICulture do not
    /// switch the language. Every culture whose two-letter code is not "ko", for example "ja" or
    /// the invariant culture's "iv", falls back to English.
    /// </summary>
    public static readonly bool Korean =
        System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko";

    /// <summary>
    /// Entries use the indexer initializer, which assigns through the setter, so a repeated key
    /// silently keeps the last pair instead of failing. Keys match case-sensitively with the
    /// default comparer. Templates containing {0} should be read through the params overload so the
    /// placeholder gets filled.
    /// </summary>
    private static readonly Dictionary<string, (string ko, string en)> Strings = new() {
        ["app"]              = ("tordaria 출력 프로그램", "tordaria Print Agent"),
        ["running"]          = ("실행 중 — 127.0.0.1:{0}", "Running — 127.0.0.1:{0}"),
        ["noPort"]           = ("포트를 열 수 없습니다 (18282~18284 사용 중)", "Cannot open a port (18282–18284 in use)"),
        ["licensed"]         = ("구독 확인됨 (~{0})", "Subscription active (until {0})"),
        ["unlicensed"]       = ("구독 필요 — 계정 연결", "Subscription required — link account"),
        ["linkAccount"]      = ("계정 연결…", "Link account…"),
        ["recent"]           = ("최근 출력", "Recent prints"),
        ["none"]             = ("(없음)", "(none)"),
        ["defaultPrinter"]   = ("기본 프린터", "Default printer"),
        ["windowsDefault"]   = ("Windows 기본 프린터", "Windows default printer"),
        ["sites"]            = ("허용 사이트 관리…", "Allowed sites…"),
        ["startup"]          = ("Windows 시작 시 실행", "Run at Windows startup"),
        ["autoUpdate"]       = ("자동 업데이트", "Automatic updates"),
        ["checkUpdate"]      = ("업데이트 확인", "Check for updates"),
        ["openSite"]         = ("tordaria.app 열기", "Open tordaria.app"),
        ["exit"]             = ("종료", "Exit"),
        ["upToDate"]         = ("최신 버전입니다 ({0}).", "You have the latest version ({0})."),
        ["updateAvailable"]  = ("새 버전 {0} 을 설치합니다.", "Installing version {0}."),
        ["updateFailed"]     = ("업데이트 정보를 확인하지 못했습니다.", "Could not check for updates."),
        ["printFailed"]      = ("출력 실패: {0}", "Print failed: {0}"),
        ["ask"]              = ("{0} 에서 라벨 출력을 허용할까요?", "Allow {0} to print labels?"),
        ["askDetail"]        = ("허용하면 이 사이트의 출력 요청은 확인 없이 바로 인쇄됩니다.", "Print requests from this site will be printed right away without asking."),
        ["allow"]            = ("허용", "Allow"),
        ["deny"]             = ("거부", "Deny"),
        ["allowedSites"]     = ("허용한 사이트", "Allowed sites"),
        ["deniedSites"]      = ("거부한 사이트", "Denied sites"),
        ["add"]              = ("추가", "Add"),
        ["remove"]           = ("삭제", "Remove"),
        ["close"]            = ("닫기", "Close"),
        ["allowLocalhost"]   = ("localhost 허용 (개발용)", "Allow localhost (development)"),
        ["alwaysAllowed"]    = ("https://tordaria.app 은 항상 허용됩니다.", "https://tordaria.app is always allowed."),
        ["badOrigin"]        = ("https://example.com 형식으로 입력하세요.", "Enter an origin like https://example.com."),
        ["accountTitle"]     = ("계정 연결", "Link account"),
        ["accountHelp"]      = ("tordaria.app 의 내 정보 > 출력 프로그램 에서 받은 키를 붙여 넣으세요.\n출력 프로그램은 유료 구독자용입니다.", "Paste the key from My account > Print agent on tordaria.app.\nThe print agent is for paid subscribers."),
        ["getKey"]           = ("키 받기 (tordaria.app/my/agent)", "Get a key (tordaria.app/my/agent)"),
        ["connect"]          = ("연결", "Link"),
        ["badKey"]           = ("키 형식이 맞지 않습니다 (l82a_ 로 시작하는 37자).", "Invalid key format (37 characters starting with l82a_)."),
        ["checking"]         = ("확인 중…", "Checking…"),
        ["linked"]           = ("연결되었습니다. 구독이 확인되었습니다.", "Linked. Subscription confirmed."),
        ["noSubscription"]   = ("이 계정에 유효한 구독이 없습니다.", "This account has no active subscription."),
        ["invalidKey"]       = ("키가 올바르지 않거나 취소되었습니다.", "The key is invalid or revoked."),
        ["networkError"]     = ("tordaria.app 에 연결하지 못했습니다. 잠시 후 다시 시도하세요.", "Could not reach tordaria.app. Try again later."),
        ["badResponse"]      = ("서버 응답을 확인하지 못했습니다.", "Could not verify the server response."),
        ["needLicenseBalloon"] = ("구독 계정을 연결하면 바로 인쇄할 수 있습니다. 트레이 아이콘 > 계정 연결", "Link your subscription to print directly. Tray icon > Link account"),
    };

    /// <summary>
    /// A found key yields the Korean or English half according to Korean. A missing key returns the
    /// key itself, so T("foo") gives "foo".
    /// </summary>
    public static string T(string key) =>
        Strings.TryGetValue(key, out var s) ? (Korean ? s.ko : s.en) : key;

    public static string T(string key, params object[] args) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, T(key), args);
}
