using System.Text;
using BaseServices.Services;

namespace LanlafenCodePageServices
{
    /// <summary>
    /// The databases keep Persian and Arabic text as code page 1256 bytes in columns read as
    /// Latin (code page 1252) text: toLanlafen turns Unicode text into that form (Persian and
    /// Arabic-Indic digits, which the code page lacks, as Latin digits), fromLanlafen turns it back
    /// (the code page's yeh as Persian yeh) and leaves characters outside the Latin code page,
    /// such as text that is Unicode already, as they are.
    /// </summary>
    public class CodepageConvertor : ICodepageConvertor
    {
        private static readonly Encoding Arabic, Latin;
        private static readonly Dictionary<char, char> FromLatin = new();
        private const string PersianDigits = "۰۱۲۳۴۵۶۷۸۹", ArabicDigits = "٠١٢٣٤٥٦٧٨٩";

        static CodepageConvertor()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Arabic = Encoding.GetEncoding(1256);
            Latin = Encoding.GetEncoding(1252);
            var bytes = Enumerable.Range(0, 256).Select(b => (byte)b).ToArray();
            string latin = Latin.GetString(bytes), arabic = Arabic.GetString(bytes).Replace('\u064A', '\u06CC');
            for (int i = 0; i < bytes.Length; i++) FromLatin[latin[i]] = arabic[i];
        }

        public string toLanlafen(string input) =>
            string.IsNullOrEmpty(input) ? input : Latin.GetString(Arabic.GetBytes(latinizeNumbers(input)));

        public string fromLanlafen(string input) =>
            string.IsNullOrEmpty(input) ? input : new string(input.Select(c => FromLatin.TryGetValue(c, out char a) ? a : c).ToArray());

        public string numsToLanlafen(string input) => toLanlafen(input);

        public string numsFromLanlafen(string input) => persianizeNumbers(fromLanlafen(input));

        public string latinizeNumbers(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            var sb = new StringBuilder(input);
            for (int i = 0; i < sb.Length; i++)
            {
                int d = PersianDigits.IndexOf(sb[i]);
                if (d < 0) d = ArabicDigits.IndexOf(sb[i]);
                if (d >= 0) sb[i] = (char)('0' + d);
            }
            return sb.ToString();
        }

        public string persianizeNumbers(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            var sb = new StringBuilder(input);
            for (int i = 0; i < sb.Length; i++)
                if (sb[i] >= '0' && sb[i] <= '9') sb[i] = PersianDigits[sb[i] - '0'];
            return sb.ToString();
        }
    }
}

namespace TadbirCodePageServices { }

namespace CodePageServices { }

namespace BaseServices
{
    /// <summary>The older names of the code-page conversions, pointed at the current ones.</summary>
    public static class TadbirCodepageNames
    {
        public static string toTadbir(this ICodepageConvertor c, string input) => c.toLanlafen(input);
        public static string fromTadbir(this ICodepageConvertor c, string input) => c.fromLanlafen(input);
        public static string numsToTadbir(this ICodepageConvertor c, string input) => c.numsToLanlafen(input);
    }
}
