using System;
using System.Linq;

namespace ArcGISForCad.Common
{
    public static class Randomization
    {
        private const string AlphaNumeric = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public static byte RandomByte() => (byte)Random.Shared.Next(256);

        /// <summary>
        /// Letters and digits only, so the result is a valid name for a group or dictionary entry.
        /// </summary>
        public static string RandomAlphaNumericString(int length = 16) =>
            new string(Enumerable.Range(0, length).Select(_ => AlphaNumeric[Random.Shared.Next(AlphaNumeric.Length)]).ToArray());
    }
}
