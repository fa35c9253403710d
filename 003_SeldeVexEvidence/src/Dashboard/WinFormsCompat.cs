namespace System.Windows.Forms
{
    /// <summary>
    /// Mono's Windows Forms lacks the members that .NET added for high DPI and placeholders.
    /// Mono draws at a fixed 96 DPI, never raises a DPI change and shows no placeholder text, so
    /// the calls stay as written and do what Mono can.
    /// </summary>
    enum HighDpiMode { PerMonitorV2 }
    sealed class DpiChangeEvent
    {
        public static DpiChangeEvent operator +(DpiChangeEvent e, EventHandler handler) => e;
    }
    static class WinFormsCompat
    {
        static readonly DpiChangeEvent never = new();
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
        extension(Control control)
        {
            public int DeviceDpi => 96;
            public DpiChangeEvent DpiChangedAfterParent { get => never; set { } }
        }
        extension(TextBox box)
        {
            public string PlaceholderText { get => ""; set { } }
        }
        extension(FolderBrowserDialog dialog)
        {
            public bool UseDescriptionForTitle { get => false; set { } }
        }
    }
}
