/*
 * String helpers for comparing code values and testing for blank text.
 */
namespace TALMEBEX.Infrastructure.Interface.WICExtensions
{
    public static class StringExtensions
    {
        /// <summary>Case-insensitive comparison that treats null as unequal to any code.</summary>
        public static bool IsEqual(this string value, string other)
        {
            // Only the receiver is trimmed, so " AB ".IsEqual("ab") is true but "ab".IsEqual(" AB
            // ") is false. A null receiver gives false even against null.
            return value != null && string.Equals(value.Trim(), other, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace TALMEBEX.Infrastructure.Interface.CommonTypes
{
    public static class CommonTypesStringExtensions
    {
        public static bool IsNullorEmptyOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}
