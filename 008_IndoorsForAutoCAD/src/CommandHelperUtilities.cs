/*
 * Replaces every underscore in a string with a space before it is shown in a prompt, leaving other
 * characters as they are.
 */
using System.Linq;

namespace IndoorsForAutoCAD
{
  public static class CommandHelperUtilities {
    private static readonly char[] InvalidCharacters = {'_'};

    public static string SanitizeStringForPrompt (this string str) {
      return InvalidCharacters.Aggregate(str, (current, invalidCharacter) => current.Replace(invalidCharacter, ' '));
    }
  }
}
