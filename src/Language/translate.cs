namespace TordaVel.Language
{
    /// <summary>
    /// Translation of the program's English strings. Only the English strings ship, so a string
    /// comes back as it was written.
    /// </summary>
    public static class translate
    {
        public static string getLangString(string text, string lang)
        {
            return text;
        }
    }

    public static class langTranslation
    {
        /// <summary>
        /// The language code the trackers and pages use for a setting's language: "bp" is "pt".
        /// </summary>
        public static string langcnvrt(string lang)
        {
            return lang == "bp" ? "pt" : lang;
        }
    }
}
