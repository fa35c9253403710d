using System.ComponentModel;

namespace Ev
{
    /// <summary>Edition of the licence (AppSettings.App_TypeOfLicence); Lite when no valid key is stored.</summary>
    public enum Verze
    {
        Lite,
        Pro,
        Ultimate,
        [Description("Ultimate Suite")]
        Ultimate_Suite
    }
}
