/*
 * Forwards to ArgumentException.ThrowIfNullOrEmpty, naming the parameter "value" when paramName is
 * null.
 */
namespace Logging.Library.Extensions
{
    public static class NullArgumentException
    {
        public static void ThrowIfNullOrEmpty(string? value, string paramName)
        {
            ArgumentException.ThrowIfNullOrEmpty(value, paramName ?? nameof(value));
        }
    }
}
