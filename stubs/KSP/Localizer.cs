// Stand-in for the game: KSP's localizer, reduced to the game's language setting.
namespace KSP.Localization
{
    public static class Localizer
    {
        /// <summary>The language the player chose in the game's settings, e.g. "en-us" or "zh-cn".</summary>
        public static string CurrentLanguage { get; set; } = "en-us";
    }
}
