/*
 * Turns encoded or marked-up text into plain text: quoted-printable and Base64 decoders that read
 * the bytes as UTF-8, and two HTML extractors. Both extractors strip comments and then share
 * RemoveHTMLTagsInner, which drops tags, collapses whitespace after line breaks and decodes
 * entities. The body variant first cuts the text down to the body element.
 */
using System;
using System.Text;
using System.Web;
using Microsoft.VisualBasic;

namespace Nortavex.Startup
{
    internal class TextConversions
	{
		/// <summary>
		/// Turns each =XY into the byte with that hex value and every other character into its
		/// single-byte code, then decodes the bytes as UTF-8. For example, caf=C3=A9 becomes café.
		/// Null yields an empty string.
		/// </summary>
		public static string QuotedPrintableDecode(string SourceText)
		{
            if (SourceText == null)
                return "";

            int bIndex = 0;
            int sIndex = 0;
            int count = 0;
            // soft line breaks ('=' at the end of a line or of the text) only join the lines
            SourceText = SourceText.Replace("=\r\n", "").Replace("=\n", "");
            if (SourceText.EndsWith("="))
                SourceText = SourceText.Substring(0, SourceText.Length - 1);
            char[] s = SourceText.ToCharArray();

            // trivial and probalby wrong correction for counting the number of quotedprintable characters
            foreach (char c in SourceText)
                if (c == '=')
                    count++;
            // Each =XY takes three characters to produce one byte, hence two fewer bytes per '='.
            byte[] b = new byte[SourceText.Length - count * 2];

            while (sIndex < SourceText.Length)
            {
                if (s[sIndex] == '=')
                {
                    b[bIndex] = Convert.ToByte(Convert.ToInt32(s[sIndex + 1].ToString() + s[sIndex + 2].ToString(), 16));
                    sIndex += 3;
                }
                else
                {
                    b[bIndex] = Convert.ToByte(Microsoft.VisualBasic.Strings.Asc(s[sIndex]));
                    sIndex++;
                }
                bIndex++;
            }

            return System.Text.Encoding.UTF8.GetString(b);
		}

		/// <summary>
		/// Null stays null and empty stays empty. Any other input must be valid Base64, or
		/// FromBase64String throws.
		/// </summary>
		public static string Base64Decode(string SourceText)
		{
            if (SourceText == null)
                return null;
            if (SourceText.Length == 0)
                return "";
            return Encoding.UTF8.GetString(Convert.FromBase64String(SourceText));
		}

        /// <summary>
        /// An unclosed &lt;!-- cuts the text off at the point where it starts.
        /// </summary>
        private static string RemoveHTMLComments(string s)
        {
            // remove comments
            int i = 0;
            while (true)
            {
                i = s.IndexOf("<!--", i);
                if (i >= 0)
                {
                    int end = s.IndexOf("-->", i);
                    if (end >= 0)
                    {
                        s = s.Remove(i, (end + 3) - i);
                    }
                    else
                    {
                        s = s.Substring(0, i);
                        break;
                    }
                }
                else
                    break;
            }
            return s;
        }

        /// <summary>
        /// &lt;br&gt; becomes CRLF before tags are stripped, so the regex does not remove the line
        /// break along with the tag.
        /// </summary>
        private static string RemoveHTMLTagsInner(string s)
        {
            s = Strings.Replace(s, "<br>", "\r\n", Compare: CompareMethod.Text);
            s = Strings.Replace(s, "&nbsp;", " ", Compare: CompareMethod.Binary);
            System.Text.RegularExpressions.Regex htmlTagsRegEx = new System.Text.RegularExpressions.Regex("<[^>]*>", System.Text.RegularExpressions.RegexOptions.Multiline);
            s = htmlTagsRegEx.Replace(s, "");

            //Remove all excessive new lines
            int i = 0;
            // Deletes all whitespace after each CRLF, including further line breaks. For example,
            // a\r\n  \r\nb becomes a\r\nb.
            while (true)
            {
                i = s.IndexOf("\r\n", i);
                if (i >= 0)
                {
                    int j = i + 2;
                    while (j < s.Length && char.IsWhiteSpace(s[j]))
                        j++;
                    i = i + 2;
                    if (j > i)
                        s = s.Remove(i, j - i);
                }
                else
                    break;
            }

            s = Strings.Replace(s, "&;", "&amp;;", Compare: CompareMethod.Binary);
            return System.Web.HttpUtility.HtmlDecode(s);
        }

        public static string ExtractTextFromHTML(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";

            s = RemoveHTMLComments(s);
            return RemoveHTMLTagsInner(s);
        }

        /// <summary>
        /// Keeps only the span from &lt;body to the following &lt;/body&gt;, found ignoring case,
        /// when both exist; otherwise the whole text is used.
        /// </summary>
        public static string ExtractTextFromHTMLBody(string s)
		{
            if (string.IsNullOrEmpty(s))
                return "";

            s = RemoveHTMLComments(s);

            // now get the body section
            int i = s.ToLower().IndexOf("<body");
            if (i >= 0)
            {
                int end = s.ToLower().IndexOf("</body>", i);
                if (end >= 0)
                {
                    s = s.Substring(i, (end + 7) - i);
                }
            }

            // remove tags
            s = RemoveHTMLTagsInner(s);
            if (string.IsNullOrEmpty(s))
                return "";

            s = Strings.Replace(s, Strings.Chr(160).ToString(), "", Compare: CompareMethod.Binary);

            return s;
		}
	}
}
