/*
 * Prepares text for command-line prompts by replacing each character in InvalidCharacters with a
 * space; the two overloads differ only in taking a plain string or an InsensitiveComparisonString.
 */
using System.Linq;
using ArcGISForCad.Common;

namespace ArcGISForAutoCAD.Common;

public static class CommandHelperUtilities
{
    private static readonly char[] InvalidCharacters = ['_'];

    public static string SanitizeStringForPrompt(this InsensitiveComparisonString str)
    {
        return InvalidCharacters.Aggregate(str.ToString(),
            (current, invalidCharacter) => current.Replace(invalidCharacter, ' '));
    }

    public static string SanitizeStringForPrompt(this string str)
    {
        return InvalidCharacters.Aggregate(str,
            (current, invalidCharacter) => current.Replace(invalidCharacter, ' '));
    }
}
