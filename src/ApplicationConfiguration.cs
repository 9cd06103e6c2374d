internal static class ApplicationConfiguration {
    /// <summary>
    /// These settings must be applied before any form or window is created in the process.
    /// </summary>
    public static void Initialize() {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // .NET Framework has no SetHighDpiMode: app.manifest declares system DPI awareness.
    }
}
