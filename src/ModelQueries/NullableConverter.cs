/*
 * Maps empty strings and zeros to null.
 */
namespace ModelQueries
{
    internal class NullableConverter
    {
        public static string? EmptyToNull(
            string eaName)
        {
            if (eaName == "")
                return null;
            return eaName;
        }

        /// <summary>
        /// "" and "0" give null, as does text that is not an integer, while "42" gives 42.
        /// </summary>
        public static int? ParseNullableInt(string eaPropValue)
        {
            if (eaPropValue == "" || eaPropValue == "0")
                return null;
            if (int.TryParse(eaPropValue, out int val))
                return val;
            return null;
        }

        public static int? ZeroToNull(int eaValue) =>
            eaValue == 0 ? null : eaValue;


        public static int? ZeroToNull(int? eaValue) =>
            eaValue == 0 ? null : eaValue;

    }
}
