// Stand-in for the station framework (IDEA.*), which cannot be had: its string helpers.
using System.Globalization;

namespace IDEA.Utilities
{
    public static class StringUtilities
    {
        /// <summary>Reads hex digit pairs ("0A1B"), or, when <paramref name="separated"/>, pairs divided by white space ("0A 1B").</summary>
        public static byte[] HexStringToByteArray(string hex, bool separated = false) =>
            Convert.FromHexString(separated ? string.Concat(hex.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) : hex.Trim());

        /// <summary>Upper-case hex digit pairs, divided by spaces when <paramref name="separated"/>.</summary>
        public static string ByteArrayToHexString(byte[] bytes, bool separated = false) =>
            separated ? string.Join(' ', bytes.Select(value => value.ToString("X2", CultureInfo.InvariantCulture))) : Convert.ToHexString(bytes);
    }
}

namespace IDEA.Extensions
{
    public static class StringExtensions
    {
        /// <summary>Parses an enum member (by name or number, ignoring case) or a number, culture-invariant.</summary>
        public static T Parse<T>(this string value)
        {
            string text = value.Trim();
            Type type = typeof(T);
            if (type.IsEnum)
            {
                return (T)Enum.Parse(type, text, true);
            }

            return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
