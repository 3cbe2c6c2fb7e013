namespace FENTAREN.Navisworks.ElementIdGrabber
{
    // Opens the web guide, at an article's anchor when one is given.
    internal static class Help
    {
        public const string GuideUrl = "https://guide.example/navisworks-tools/guide";

        // Article names, so a caller reads as intent instead of a string.
        public const string Start = "start";
        public const string License = "license";
        public const string Panes = "panes";
        public const string ElementId = "elementid";
        public const string Section = "section";
        public const string Views = "views";
        public const string ViewpointsMenu = "viewpoints-menu";
        public const string Tree = "tree";
        public const string Color = "color";
        public const string Theme = "theme";
        public const string Trouble = "trouble";

        public static void Open(string anchor = null)
        {
            // A null or empty anchor opens the top of the guide; otherwise the article name
            // follows '#'.
            string url = string.IsNullOrEmpty(anchor) ? GuideUrl : GuideUrl + "#" + anchor;
            try
            {
                // Shell execute hands the address to the default browser. Any failure is
                // swallowed, so F1 never throws.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }
}
