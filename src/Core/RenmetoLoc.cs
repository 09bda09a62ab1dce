/*
 * Supplies the settings and credits texts from two built-in tables, English and Simplified
 * Chinese. CurrentLanguage picks a language code from RenmetoConfig.Language, or from the game's
 * localizer when the setting is auto. Get looks the key up in that table, then in English, and
 * returns the key itself when neither has it. Format fills in the placeholders using invariant
 * culture. A key missing from the Chinese table shows in English, so both tables need the same
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RENMETO.Core
{
    /// <summary>
    /// The texts of the settings window and the credits panel. Runs every OnGUI frame, so it reads
    /// no file and never throws: a missing text falls back to English, then to the key.
    /// </summary>
    public static class RenmetoLoc
    {
        /// <summary>Cycle order of the window's language button; "en" first.</summary>
        public static readonly string[] SupportedLanguages = { "en", "zh-cn" };

        /// <summary>
        /// Also the last table Get consults, so a key added only here still shows in every
        /// language.
        /// </summary>
        private static readonly Dictionary<string, string> en = new Dictionary<string, string>
        {
            { "RENMETO_CacheHint", "Tile cache limits (memory, parsed tiles, disk):" },
            { "RENMETO_MemoryTiles", "Memory tiles: {0}" },
            { "RENMETO_ParsedTiles", "Parsed tiles: {0}" },
            { "RENMETO_DiskMb", "Disk cache: {0} MB" },
            { "RENMETO_Language", "Language: {0}" },
            { "RENMETO_Lang_Auto", "auto ({0})" },
            { "RENMETO_StrictTls", "Strict TLS (system CAs only)" },
            { "RENMETO_ExternalModels", "External landmark models" },
            { "RENMETO_TexturePack", "Texture pack" },
            { "RENMETO_Save", "Save" },
            { "RENMETO_Reload", "Reload and re-cache tiles" },
            { "RENMETO_ModelSection", "Landmark models" },
            { "RENMETO_ModelHint", "Put model.obj in PluginData/Models/<id>/, or set a path below." },
            { "RENMETO_ModelPickHint", "Pick a landmark to set its model." },
            { "RENMETO_ModelPath", "Path" },
            { "RENMETO_ModelScale", "Scale: {0:F2}" },
            { "RENMETO_ModelApply", "Apply" },
            { "RENMETO_ModelClear", "Clear" },
            { "RENMETO_ModelApplyReload", "Apply and reload tiles" },
            { "RENMETO_ModelBuiltin", "built-in" },
            { "RENMETO_ModelDisabled", "external models off" },
            { "RENMETO_ModelExternal", "external: {0}" },
            { "RENMETO_ModelMissing", "missing: {0}" },
            { "RENMETO_Credits_Title", "Kerbal Civilization Project uses OpenStreetMap data." },
            { "RENMETO_Credits_Data", "Data © OpenStreetMap contributors. This mod queries live data from the Overpass API (keyless, no API key required) and caches responses per-tile purely for performance." },
            { "RENMETO_Credits_Note", "Alt+F9 shows or hides this panel." },
            { "RENMETO_Credits_DontShow", "Close (Don't show again)" },
            { "RENMETO_Credits_Close", "Close" },
        };

        private static readonly Dictionary<string, string> zhCn = new Dictionary<string, string>
        {
            { "RENMETO_CacheHint", "瓦片缓存上限(内存、已解析、磁盘):" },
            { "RENMETO_MemoryTiles", "内存瓦片: {0}" },
            { "RENMETO_ParsedTiles", "已解析瓦片: {0}" },
            { "RENMETO_DiskMb", "磁盘缓存: {0} MB" },
            { "RENMETO_Language", "语言: {0}" },
            { "RENMETO_Lang_Auto", "自动 ({0})" },
            { "RENMETO_StrictTls", "严格 TLS(只信任系统 CA)" },
            { "RENMETO_ExternalModels", "外部地标模型" },
            { "RENMETO_TexturePack", "贴图包" },
            { "RENMETO_Save", "保存" },
            { "RENMETO_Reload", "重新加载并缓存瓦片" },
            { "RENMETO_ModelSection", "地标模型" },
            { "RENMETO_ModelHint", "把 model.obj 放进 PluginData/Models/<id>/,或在下面填写路径。" },
            { "RENMETO_ModelPickHint", "选择一个地标来设置模型。" },
            { "RENMETO_ModelPath", "路径" },
            { "RENMETO_ModelScale", "缩放: {0:F2}" },
            { "RENMETO_ModelApply", "应用" },
            { "RENMETO_ModelClear", "清除" },
            { "RENMETO_ModelApplyReload", "应用并重新加载瓦片" },
            { "RENMETO_ModelBuiltin", "内置" },
            { "RENMETO_ModelDisabled", "外部模型已关闭" },
            { "RENMETO_ModelExternal", "外部: {0}" },
            { "RENMETO_ModelMissing", "缺失: {0}" },
            { "RENMETO_Credits_Title", "Kerbal Civilization Project 使用 OpenStreetMap 数据。" },
            { "RENMETO_Credits_Data", "数据 © OpenStreetMap 贡献者。本模组从 Overpass API 实时查询数据(无需 API 密钥),并按瓦片缓存响应,仅为提升性能。" },
            { "RENMETO_Credits_Note", "Alt+F9 显示或隐藏此面板。" },
            { "RENMETO_Credits_DontShow", "关闭(不再显示)" },
            { "RENMETO_Credits_Close", "关闭" },
        };

        /// <summary>
        /// Keys must be lowercase codes, because CurrentLanguage lowercases the game's code before
        /// the lookup.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> tables =
            new Dictionary<string, Dictionary<string, string>> { { "en", en }, { "zh-cn", zhCn } };

        /// <summary>
        /// RenmetoConfig.Language, or for "auto" the game's language where there are strings for
        /// it ("en-us" counts as "en"), else "en".
        /// </summary>
        public static string CurrentLanguage
        {
            get
            {
                string lang = RenmetoConfig.Language;
                // An explicit setting is returned as it stands, even one with no table; Get then
                // serves the English texts.
                if (!string.IsNullOrEmpty(lang) && lang != "auto") return lang;
                string game = null;
                // A localizer that throws or gives nothing counts as no game language, which gives
                // "en".
                try { game = KSP.Localization.Localizer.CurrentLanguage; } catch { }
                if (string.IsNullOrEmpty(game)) return "en";
                game = game.ToLowerInvariant();
                if (tables.ContainsKey(game)) return game;
                int dash = game.IndexOf('-');
                // For example, "en-us" has no table, so the part before the dash, "en", is tried
                // and matches. "de-de" reduces to "de", which has no table, so "en" is returned. A
                // dash at index 0 is not cut.
                if (dash > 0 && tables.ContainsKey(game.Substring(0, dash))) return game.Substring(0, dash);
                return "en";
            }
        }

        public static string Get(string key)
        {
            if (key == null) return "";
            Dictionary<string, string> table;
            string text;
            // CurrentLanguage is worked out again on every call, so a change of
            // RenmetoConfig.Language shows on the next frame without any reload.
            if (tables.TryGetValue(CurrentLanguage, out table) && table.TryGetValue(key, out text)) return text;
            if (en.TryGetValue(key, out text)) return text;
            return key;
        }

        public static string Format(string key, params object[] args)
        {
            string text = Get(key);
            // Invariant culture makes "{0:F2}" with 1.5 give "1.50" in every locale. A text with a
            // stray brace, or too few arguments, returns the unformatted text instead of throwing.
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }
    }
}
