/*
 * Tests that TextConversions decodes quoted-printable and Base64 input as UTF-8 text and reduces
 * HTML to its visible text, returning an empty string for null or empty input.
 */
using Xunit;

namespace Nortavex.Startup.Tests
{
    public class TextConversionsTests
    {
        [Fact]
        public void QuotedPrintableAndBase64AreDecodedAsUtf8()
        {
            Assert.Equal("caf\u00e9 = ok", TextConversions.QuotedPrintableDecode("caf=C3=A9 =3D ok"));
            // An equals sign before CRLF is a soft line break, so the two halves join without a
            // newline.
            Assert.Equal("one long line", TextConversions.QuotedPrintableDecode("one lo=\r\nng line"));
            Assert.Equal("", TextConversions.QuotedPrintableDecode(null));
            Assert.Equal("h\u00e9", TextConversions.Base64Decode("aMOp"));
            Assert.Equal("", TextConversions.Base64Decode(""));
        }

        [Fact]
        public void TextOfAPageLosesCommentsTagsAndEmptyLines()
        {
            // The comment and tags vanish without leaving spaces, the BR and blank line become one
            // CRLF, and &amp; becomes &.
            Assert.Equal("AB\r\nC & D", TextConversions.ExtractTextFromHTML("<p>A<!-- note -->B</p><BR>  \r\n\r\n  C &amp; D"));
            Assert.Equal("", TextConversions.ExtractTextFromHTML(""));
        }
    }
}
