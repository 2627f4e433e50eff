namespace AsyncCommands
{
    /// <summary>
    /// The Windows interface language, set at start, and the language the user chose. The choice
    /// is kept for the life of the process.
    /// </summary>
    public static class LanguagePreference
    {
        private static string current;
        private static string saved;

        public static void SetCurrentLanguage(string language) => current = language;

        public static string GetCurrentLanguage() => current;

        public static void SetSavedLanguage(string language) => saved = language;

        public static string GetSavedLanguage() => saved;
    }
}
