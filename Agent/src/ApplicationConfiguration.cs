/// <summary>
/// Sets process-wide rendering and DPI behavior, so it runs before the first form or tray icon is
/// created.
/// </summary>
internal static class ApplicationConfiguration {
    public static void Initialize() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // 고해상도(4K) 모니터에서도 트레이 메뉴·다이얼로그가 흐릿해지지 않게
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
