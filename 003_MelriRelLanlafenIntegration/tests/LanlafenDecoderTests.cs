/*
 * Uses xUnit to test LanlafenDecoder.DecodeOnlyLanlafenStrings. One test turns Persian text into
 * the one-byte form and checks each normalization flag alone and all together. The other checks
 * that text not in that form, empty text and null pass through unchanged.
 */
using System.Text;
using Xunit;

namespace MelriRel.LanlafenIntegration.Tests
{
    public class LanlafenDecoderTests
    {
        /// <summary>
        /// Encodes the text as Windows-1256 and reads each byte back as one Latin-1 character.
        /// Every resulting character is then at most U+00FF, which is the form the decoder
        /// converts.
        /// </summary>
        static string OneByteForm(string persian)
        {
            // Without this provider, GetEncoding(1256) throws on .NET Core and later, because that
            // code page is not built in.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.Latin1.GetString(Encoding.GetEncoding(1256).GetBytes(persian));
        }

        [Fact]
        public void OneByteTextIsReadAsWindows1256AndEachFlagNormalizesItsOwnLetters()
        {
            // Arabic Yeh, Alef Maksura, Kaf and a tatweel; Windows-1256 holds no Arabic-Indic
            // digit, so the digits flag leaves the decoded text as it is.
            var text = OneByteForm("كيى 12 ـب");

            Assert.Equal("كيى 12 ـب", LanlafenDecoder.DecodeOnlyLanlafenStrings(text, false, false, false, false));
            Assert.Equal("کیی 12 ب", LanlafenDecoder.DecodeOnlyLanlafenStrings(text, true, true, true, true));
            Assert.Equal("کيى 12 ـب", LanlafenDecoder.DecodeOnlyLanlafenStrings(text, false, true, false, false));
            Assert.Equal("كیی 12 ـب", LanlafenDecoder.DecodeOnlyLanlafenStrings(text, true, false, false, false));
            Assert.Equal("كيى 12 ـب", LanlafenDecoder.DecodeOnlyLanlafenStrings(text, false, false, true, false));
            Assert.Equal("كيى 12 ب", LanlafenDecoder.DecodeOnlyLanlafenStrings(text, false, false, false, true));
        }

        [Fact]
        public void TextAlreadyInPersianOrEmptyIsReturnedUnchanged()
        {
            // The word holds characters above U+00FF, including an Arabic Yeh, yet it comes back
            // unchanged even with the Yeh flag on. The decoder normalizes only text it has
            // decoded.
            Assert.Equal("صنايع", LanlafenDecoder.DecodeOnlyLanlafenStrings("صنايع", true, true, true, true));
            Assert.Equal("", LanlafenDecoder.DecodeOnlyLanlafenStrings("", true, true, true, true));
            Assert.Null(LanlafenDecoder.DecodeOnlyLanlafenStrings(null, true, true, true, true));
        }
    }
}
