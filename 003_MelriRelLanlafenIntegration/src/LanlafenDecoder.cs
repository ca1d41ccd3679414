using System.Linq;
using System.Text;

namespace MelriRel.LanlafenIntegration
{
    /// <summary>
    /// Lanlafen databases whose collation is not Arabic hand Persian text back as one character
    /// per byte of its Windows-1256 encoding; this turns such text back into Persian.
    /// </summary>
    public static class LanlafenDecoder
    {
        static LanlafenDecoder()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Reads text in the one-byte form as Windows-1256 and returns any other text (null, empty
        /// or holding a character above U+00FF) unchanged. Each flag turns on one normalization of
        /// the result: Arabic Yeh to Persian Yeh, Arabic Kaf to Persian Keheh, Arabic-Indic digits
        /// to Persian digits, and removal of the tatweel.
        /// </summary>
        public static string DecodeOnlyLanlafenStrings(string text, bool persianYeh, bool persianKeheh, bool persianDigits, bool removeTatweel)
        {
            if (string.IsNullOrEmpty(text) || text.Any(c => c > '\u00FF'))
                return text;

            var result = new StringBuilder(Encoding.GetEncoding(1256).GetString(text.Select(c => (byte)c).ToArray()));
            if (persianYeh)
                result.Replace('\u064A', '\u06CC').Replace('\u0649', '\u06CC');
            if (persianKeheh)
                result.Replace('\u0643', '\u06A9');
            if (persianDigits)
            {
                for (var digit = 0; digit < 10; digit++)
                    result.Replace((char)('\u0660' + digit), (char)('\u06F0' + digit));
            }
            if (removeTatweel)
                result.Replace("\u0640", "");
            return result.ToString();
        }
    }
}
