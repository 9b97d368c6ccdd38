/*
 * Immutable palette of color strings for one expansion's look, in the #AARRGGBB hex form used by
 * the registry. Ten colors are required, and the last three are optional and copy other colors
 * when omitted.
 */
namespace FenroTor.Models
{
    internal class ThemeColors
    {
        public ThemeColors(
            string p_BgDark,
            string p_BgPanel,
            string p_Border,
            string p_Accent,
            string p_AccentHover,
            string p_AccentDark,
            string p_Button,
            string p_Frame,
            string p_VignetteBottom,
            string p_VignetteLeft,
            string p_Header     = null,
            string p_ButtonText = null,
            string p_AccentText = null)
        {
            BgDark          = p_BgDark;
            BgPanel         = p_BgPanel;
            Border          = p_Border;
            Accent          = p_Accent;
            AccentHover     = p_AccentHover;
            AccentDark      = p_AccentDark;
            Button          = p_Button;
            Frame           = p_Frame;
            VignetteBottom  = p_VignetteBottom;
            VignetteLeft    = p_VignetteLeft;
            // Fallbacks: a missing header color reuses BgPanel, and both text colors reuse Accent;
            // e.g. omitting p_ButtonText makes ButtonText equal to p_Accent.
            Header          = p_Header     ?? p_BgPanel;
            ButtonText      = p_ButtonText ?? p_Accent;
            AccentText      = p_AccentText ?? p_Accent;
        }

        public string BgDark         { get; }
        public string BgPanel        { get; }
        public string Border         { get; }
        public string Accent         { get; }
        public string AccentHover    { get; }
        public string AccentDark     { get; }
        public string Button         { get; }
        public string Frame          { get; }
        public string VignetteBottom { get; }
        public string VignetteLeft   { get; }
        public string Header         { get; }
        public string ButtonText     { get; }
        public string AccentText     { get; }
    }
}
