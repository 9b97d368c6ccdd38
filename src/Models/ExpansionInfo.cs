/*
 * Immutable description of one game expansion, plus a picker for random background images.
 * Background paths come from scanning this assembly's WPF compiled resources for keys under
 * BgFolder. The scan runs on the first GetRandomBgPath call, and its result, even an empty one, is
 * kept for the life of the instance. All other members are read-only values set in the
 * constructor; the web addresses are optional and null when omitted.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using FenroTor.Data;

namespace FenroTor.Models
{
    internal class ExpansionInfo
    {
        private string[] _cachedBgPaths;

        public ExpansionInfo(
            string p_Title,
            string p_Version,
            string p_BgFolder,
            string p_AccountUrl,
            ThemeColors p_Theme,
            string p_DefaultExe,
            string[] p_AvailableExes,
            ExpansionFlags p_Flags,
            string p_MinClientUrl     = null,
            string p_FullClientUrl    = null,
            string p_SiteUrl          = null,
            string p_ForumUrl         = null,
            string p_SupportUrl       = null,
            string p_CdnUrl           = null)
        {
            Title          = p_Title;
            Version        = p_Version;
            BgFolder       = p_BgFolder;
            AccountUrl     = p_AccountUrl;
            Theme          = p_Theme;
            DefaultExe     = p_DefaultExe;
            AvailableExes  = p_AvailableExes;
            Flags          = p_Flags;
            MinClientUrl   = p_MinClientUrl;   
            FullClientUrl  = p_FullClientUrl; 
            SiteUrl        = p_SiteUrl;
            ForumUrl       = p_ForumUrl;
            SupportUrl     = p_SupportUrl;
            CdnUrl         = p_CdnUrl;
        }

        public string  Title          { get; }
        public string  Version        { get; }
        public string  BgFolder       { get; }
        public string  AccountUrl     { get; }
        public ThemeColors Theme      { get; }
        public string  DefaultExe     { get; }
        public string[] AvailableExes { get; }
        public ExpansionFlags Flags   { get; }
        public string MinClientUrl    { get; }
        public string FullClientUrl   { get; }
        public string CdnUrl          { get; }
        public string SiteUrl         { get; }
        public string ForumUrl        { get; }
        public string SupportUrl      { get; }

        public string GetRandomBgPath()
        {
            // Testing for null rather than length means an empty scan result is cached too and the
            // scan is never repeated.
            if (_cachedBgPaths == null)
                _cachedBgPaths = EnumerateBgResources();

            // Callers must handle null when the folder has no embedded images.
            if (_cachedBgPaths.Length == 0)
                return null;

            return _cachedBgPaths[s_Random.Next(_cachedBgPaths.Length)];
        }

        private string[] EnumerateBgResources()
        {
            // Normalizes to lower case with exactly one trailing slash, e.g.
            // "images/background/wod" becomes "images/background/wod/", so a sibling folder whose
            // name merely starts the same way does not match.
            string l_Prefix = BgFolder.TrimEnd('/').ToLowerInvariant() + "/";

            var l_Assembly = Assembly.GetExecutingAssembly();
            // WPF builds store compiled XAML and resource files in a manifest resource named after
            // the assembly with the .g.resources suffix, keyed by relative path.
            string l_BaseName = l_Assembly.GetName().Name + ".g.resources";

            var l_Results = new List<string>();

            using (var l_Stream = l_Assembly.GetManifestResourceStream(l_BaseName))
            {
                if (l_Stream == null)
                    return l_Results.ToArray();

                using (var l_Reader = new ResourceReader(l_Stream))
                {
                    foreach (System.Collections.DictionaryEntry l_Entry in l_Reader)
                    {
                        // Keys are lowercased before matching so case is ignored; stored paths are
                        // lowercase with forward slashes.
                        string l_Key = ((string)l_Entry.Key).ToLowerInvariant();
                        if (l_Key.StartsWith(l_Prefix))
                            l_Results.Add(l_Key.Replace('\\', '/'));
                    }
                }
            }

            return l_Results.ToArray();
        }

        private static readonly System.Random s_Random = new System.Random();
    }
}
