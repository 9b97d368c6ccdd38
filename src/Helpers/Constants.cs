namespace FenroTor.Helpers
{
    internal static class Constants
    {
        internal static class Keys
        {
            // The expansion whose archive download DownloadManager.ResumeAsync picks up again;
            // the key ExpansionRegistry holds it under.
            public const string TAB_WOD = "TabWOD";
        }

        internal static class DMConstants
        {
            public const int DM_MAX_RETRIES = 3;
            public const string DM_USER_AGENT = "FenroTor";
        }
    }
}
