namespace Ev
{
    /// <summary>Stored window states of SaveSettingsToXML (names of FormWindowState).</summary>
    public static class SetautoSize
    {
        public const string Normal = "Normal";
        public const string Maximized = "Maximized";
    }
}
