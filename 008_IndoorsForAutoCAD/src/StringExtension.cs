using System.Linq;

namespace IndoorsForAutoCAD
{
    public static class StringExtension
    {
        /// <summary>
        /// Drops every char.IsWhiteSpace character, including tabs and line breaks. A null text
        /// throws ArgumentNullException.
        /// </summary>
        public static string RemoveWhitespaces(this string text) => new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
    }
}
