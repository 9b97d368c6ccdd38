using System;
using System.Collections.Generic;
using System.IO;

namespace FenroTor.Data.Modules
{
    // Writes account-level client config values (e.g. the in-game text/audio locale) into
    // WTF\Config.wtf, preserving every other line already in the file.
    internal static class ClientConfig
    {
        // Locale codes accepted for textLocale/audioLocale.
        private static readonly HashSet<string> _knownLocales = new HashSet<string>(StringComparer.Ordinal)
        {
            "enUS", "enGB", "deDE", "esES", "esMX", "frFR", "itIT", "koKR", "ptBR", "ptPT", "ruRU", "zhCN", "zhTW"
        };

        // Keys removed from the file if found.
        private static readonly HashSet<string> _removedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "serverAlert"
        };

        /// <summary>
        /// Does nothing when the game folder is missing. An unknown locale only logs a warning, and
        /// a null or empty locale skips the locale lines silently. Either way Write still runs, so
        /// removed keys get dropped from an existing file.
        /// </summary>
        public static void Apply(string p_GameFolder, string p_Locale)
        {
            if (String.IsNullOrEmpty(p_GameFolder) || !Directory.Exists(p_GameFolder))
            {
                return;
            }

            Dictionary<string, string> l_Values = new Dictionary<string, string>();

            if (!String.IsNullOrEmpty(p_Locale) && _knownLocales.Contains(p_Locale))
            {
                l_Values["textLocale"] = p_Locale;
                l_Values["audioLocale"] = p_Locale;
            }
            else if (!String.IsNullOrEmpty(p_Locale))
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "ClientConfig. Unknown locale " + p_Locale + ", skipping locale lines.", false));
            }

            Write(p_GameFolder, l_Values);
        }

        /// <summary>
        /// Failures are logged and swallowed, so the caller of Apply never learns whether the file
        /// was written.
        /// </summary>
        private static void Write(string p_GameFolder, Dictionary<string, string> p_Values)
        {
            string l_WtfFolder = Path.Combine(p_GameFolder, "WTF");
            string l_ConfigPath = Path.Combine(l_WtfFolder, "Config.wtf");

            // With nothing to set and no file, skip rather than create an empty Config.wtf. With
            // no values but an existing file, the file is still rewritten to drop removed keys.
            if (p_Values.Count == 0 && !File.Exists(l_ConfigPath))
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(l_WtfFolder);

                // ReadAllLines accepts CRLF or LF endings. The rewrite always joins with LF and
                // adds a trailing newline.
                List<string> l_Lines = File.Exists(l_ConfigPath)
                    ? new List<string>(File.ReadAllLines(l_ConfigPath))
                    : new List<string>();

                HashSet<string> l_ProcessedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Walk bottom-up so removals/insertions between matched lines don't shift indices we still need.
                for (int i = l_Lines.Count - 1; i >= 0; i--)
                {
                    string l_Key = ParseKey(l_Lines[i]);

                    if (l_Key == null)
                    {
                        continue;
                    }

                    if (_removedKeys.Contains(l_Key))
                    {
                        l_Lines.RemoveAt(i);
                    }
                    else if (p_Values.ContainsKey(l_Key))
                    {
                        // Because the walk runs bottom-up, the last SET line for a key is the one
                        // rewritten, and earlier ones are removed.
                        if (l_ProcessedKeys.Add(l_Key))
                        {
                            l_Lines[i] = FormatLine(l_Key, p_Values[l_Key]);
                        }
                        else
                        {
                            // duplicate SET for same key -> drop, keep one
                            l_Lines.RemoveAt(i);
                        }
                    }
                }

                // Append keys the file didn't define yet.
                foreach (KeyValuePair<string, string> l_Pair in p_Values)
                {
                    if (!l_ProcessedKeys.Contains(l_Pair.Key))
                    {
                        l_Lines.Add(FormatLine(l_Pair.Key, l_Pair.Value));
                    }
                }

                // No BOM.
                File.WriteAllText(l_ConfigPath, String.Join("\n", l_Lines) + "\n", new System.Text.UTF8Encoding(false));

                Logger.Instance.Log(new LogMessage(LogTypes.Debug, string.Format("ClientConfig. Updated {0} ({1} values).", l_ConfigPath, p_Values.Count), true));
            }
            catch (Exception l_Ex)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Error, "ClientConfig. Failed to update Config.wtf: " + l_Ex.Message, false));
            }
        }

        // Returns the key of a "SET key "value"" line, or null if the line isn't a SET command.
        private static string ParseKey(string p_Line)
        {
            // Leading whitespace is trimmed, so indented lines still match, and so does "set" in
            // any case.
            string l_Trimmed = p_Line.TrimStart();

            if (!l_Trimmed.StartsWith("SET ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string l_Rest = l_Trimmed.Substring(4).TrimStart();
            int l_DelimIdx = l_Rest.IndexOf(' ');

            // With no space after the key (e.g. "SET textLocale" alone) there is no value, so the
            // line is left untouched.
            if (l_DelimIdx <= 0)
            {
                return null;
            }

            return l_Rest.Substring(0, l_DelimIdx);
        }

        private static string FormatLine(string p_Key, string p_Value)
        {
            // Example: ("textLocale", "deDE") gives SET textLocale "deDE".
            return "SET " + p_Key + " \"" + p_Value + "\"";
        }
    }
}
