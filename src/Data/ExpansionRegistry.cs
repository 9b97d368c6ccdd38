/*
 * Holds the launcher's fixed per-expansion configuration as a static lookup table keyed by a tab
 * identifier string. Each value is an immutable ExpansionInfo. It bundles the display title,
 * client version, background resource folder, a ThemeColors palette of ARGB hex strings, the
 * default and selectable executables, behavior flags and the service web addresses. The table is
 * built once, when the class is first touched, and every reader shares it.
 */
using System.Collections.Generic;
using FenroTor.Models;

namespace FenroTor.Data
{
    internal static class ExpansionRegistry
    {
        /// <summary>
        /// Starts with a single entry, and the indexer throws KeyNotFoundException for an absent
        /// key, so use TryGetValue when the key is not certain. Flags are OR-combined, so consumers
        /// test individual bits. SupportUrl is passed as null and ExpansionInfo stores it
        /// unchanged.
        /// </summary>
        public static readonly Dictionary<string, ExpansionInfo> Expansions =
            new Dictionary<string, ExpansionInfo>
            {
                ["TabWOD"] = new ExpansionInfo(
                    p_Title: "Warlords of Draenor",
                    p_Version: "6.2.3",
                    p_BgFolder: "images/background/wod",
                    p_AccountUrl: "https://cp.teltatro.example",
                    p_Theme: new ThemeColors(
                        p_BgDark: "#FF1A1D21",
                        p_BgPanel: "#FF23272C",
                        p_Border: "#FF3B4047",
                        p_Accent: "#FFD4553F",
                        p_AccentHover: "#FFE57A62",
                        p_AccentDark: "#FF7A2219",
                        p_Button: "#FF8E2219",
                        p_Frame: "#FF7D8387",
                        p_VignetteBottom: "#E01A1D21",
                        p_VignetteLeft: "#801A1D21",
                        p_Header: "#FF1B1716",
                        p_ButtonText: "#FFE2E4E6",
                        p_AccentText: "#FFB08259"),
                    p_DefaultExe: "TeltaTro.exe",
                    p_AvailableExes: new[] { "TeltaTro.exe", "WoW.exe", "WoW64.exe" },
                    p_Flags: ExpansionFlags.ClearCache | ExpansionFlags.Fix114 | ExpansionFlags.CheckClient,
                    p_MinClientUrl: "https://cdn.teltatro.example/launcher/Client.zip",
                    p_FullClientUrl: "https://cdn.teltatro.example/launcher/Client.torrent",
                    p_SiteUrl: "https://teltatro.example",
                    p_ForumUrl: "https://forum.teltatro.example",
                    p_SupportUrl: null,
                    p_CdnUrl: "https://cdn.teltatro.example/wow"),
            };
    }
}
