/*
 * Extension check that is true only when the string is not null, empty or whitespace.
 */
namespace AudioOutputPlugin.Extensions
{
    internal static class StringExtensions
    {
        public static bool IsValid(this string me)
        {
            return !string.IsNullOrWhiteSpace(me);
        }
    }
}
