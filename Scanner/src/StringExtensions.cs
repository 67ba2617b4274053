namespace Scanner
{
    /// <summary>
    /// String helpers the program calls as extension methods (Recipe.printOut).
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Replaces only the first occurrence of search; the text is returned unchanged when search is not found.
        /// </summary>
        public static string ReplaceFirst(this string text, string search, string replace)
        {
            int pos = text.IndexOf(search, System.StringComparison.Ordinal);
            if (pos < 0)
                return text;
            return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
        }
    }
}
