using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BaseServices.Services;

namespace BaseServices.Util
{
    /// <summary>
    /// Converts the text properties of a model that carry [CodePage(NeedsToConvert = true)]
    /// between the databases' legacy code page and Unicode. The object (or each item of the list)
    /// is converted in place and returned, so a caller may use either the argument or the result.
    /// A null argument is returned as null.
    /// </summary>
    public static class CodePageReflection<T>
    {
        private static readonly PropertyInfo[] Flagged = typeof(T)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.PropertyType == typeof(string) && p.CanRead && p.CanWrite &&
                        p.GetCustomAttribute<CodePageAttribute>()?.NeedsToConvert == true)
            .ToArray();

        private static T Convert(T item, System.Func<string, string> convert)
        {
            if (item == null) return item;
            foreach (var p in Flagged)
                p.SetValue(item, convert((string)p.GetValue(item)));
            return item;
        }

        private static List<T> Convert(List<T> items, System.Func<string, string> convert)
        {
            if (items == null) return items;
            for (int i = 0; i < items.Count; i++)
                items[i] = Convert(items[i], convert);
            return items;
        }

        /// <summary>From the database's code page to Unicode.</summary>
        public static T fromTadbir(ICodepageConvertor codepage, T item) => Convert(item, codepage.fromLanlafen);
        public static List<T> fromTadbir(ICodepageConvertor codepage, List<T> items) => Convert(items, codepage.fromLanlafen);

        /// <summary>From Unicode to the database's code page.</summary>
        public static T toTadbir(ICodepageConvertor codepage, T item) => Convert(item, codepage.toLanlafen);
        public static List<T> toTadbir(ICodepageConvertor codepage, List<T> items) => Convert(items, codepage.toLanlafen);

        public static T fromLanlafen(ICodepageConvertor codepage, T item) => fromTadbir(codepage, item);
        public static List<T> fromLanlafen(ICodepageConvertor codepage, List<T> items) => fromTadbir(codepage, items);
        public static T toLanlafen(ICodepageConvertor codepage, T item) => toTadbir(codepage, item);
        public static List<T> toLanlafen(ICodepageConvertor codepage, List<T> items) => toTadbir(codepage, items);
    }
}
