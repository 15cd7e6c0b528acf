using System.Collections.Generic;

namespace ElveRel.Code.UI_Layer.Data
{
    public static class UnitsExtensions
    {
        /// <summary>
        /// The first pair with that key, or default (see IsDefaultValue) when there is none; a null
        /// list has none, so callers need no separate check.
        /// </summary>
        public static KeyValuePair<string, string> FindByKey(this List<KeyValuePair<string, string>> units, string key)
        {
            if (units != null)
            {
                foreach (var pair in units)
                {
                    if (pair.Key == key)
                    {
                        return pair;
                    }
                }
            }

            return default(KeyValuePair<string, string>);
        }

        public static bool IsDefaultValue(this KeyValuePair<string, string> pair)
        {
            return pair.Equals(default(KeyValuePair<string, string>));
        }
    }
}
