/*
 * Looks up display captions by key from a Translations.xml file in the application's startup
 * folder, picking text for the current thread culture. A lazily created single instance builds, on
 * its first lookup, a table of per-language tables, both keyed by lower-cased strings. Each lookup
 * walks the culture chain from specific to parent and then tries the neutral table. When no text
 * is found or the lookup throws, the key itself is returned with its @LF markers turned into line
 * breaks. Clear drops the instance, so the next lookup reads the file again.
 */
using System;
using System.Collections;
using System.Xml;
using Microsoft.VisualBasic;
using System.IO;
using System.Globalization;

namespace Nortavex.Startup
{
    internal class Translations
    {
        private static Translations m_Instance;

        private Translations()
        {
        }

        private static Translations GetInstance()
        {
            // The outer check skips the lock once the instance exists; the inner check stops two
            // threads that both saw null from each creating one.
            if (m_Instance == null)
            {
                lock(typeof(Translations))
                {
                    if (m_Instance == null)
                    {
                        m_Instance = new Translations();
                    }
                }
            }

            return m_Instance;
        }

        public static string GetCaption(string key)
        {
            return GetInstance().GetCaptionInternal(key);
        }

        /// <summary>
        /// The next GetCaption call creates a fresh instance whose tree is null, so the XML file is
        /// read again.
        /// </summary>
        public static void Clear()
        {
            if (m_Instance != null)
            {
                lock (typeof(Translations))
                {
                    if (m_Instance != null)
                    {
                        m_Instance = null;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a lower-cased language code to a Hashtable of lower-cased key to caption; null
        /// until BuildTranslationTree runs.
        /// </summary>
        private Hashtable m_transTree;

        private void ReadTranslations(Hashtable ht, XmlElement langNode)
        {
            // read translations of a language
            foreach (XmlElement node in langNode.GetElementsByTagName(@"data"))
            {
                // A data element without a name attribute or a value child throws here, and the
                // exception reaches the catch in BuildTranslationTree.
                string key = node.Attributes[@"name"].Value;
                string value = node.GetElementsByTagName(@"value")[0].InnerText;
                // Tab characters are stripped from the text, so indentation inside a value does
                // not reach the caption.
                value = value.Replace("\t", "");

                // add text translation
                ht[key.ToLower()] = value;
            }
        }

        private void BuildTranslationTree()
        {
            // The tree is built once per instance; after a failed load the empty or partial tree
            // is still kept, so the file is not retried until Clear.
            if (m_transTree == null)
            {
                // build language hash, published once it is complete
                Hashtable transTree = new Hashtable();

                // open the document
                XmlReaderSettings settings = new XmlReaderSettings {ConformanceLevel = ConformanceLevel.Fragment, IgnoreWhitespace = true, IgnoreComments = true,};
                var xmlFile = Path.Combine(System.Windows.Forms.Application.StartupPath, "Translations.xml");
                try
                {
                    // This reader pass only moves to the content, so a missing or malformed start
                    // is caught before the full load.
                    using (XmlReader reader = XmlReader.Create(xmlFile, settings))
                    {
                        reader.MoveToContent();
                    }

                    XmlDocument doc = new XmlDocument();
                    doc.Load(xmlFile);

                    // Add  languages...
                    foreach (XmlElement node in doc.DocumentElement.GetElementsByTagName(@"language"))
                    {
                        string langKey = node.Attributes[@"code"].Value;

                        Hashtable translations = new Hashtable();
                        // An empty code or "default" is stored under "neutral", which
                        // GetCaptionInternal uses as the last fallback.
                        if (string.IsNullOrEmpty(langKey) || langKey.ToLower() == @"default")
                        {
                            langKey = @"neutral"; // since empty means the current culture
                        }
                        // If a language code appears twice, the later table replaces the earlier
                        // one.
                        transTree[langKey.ToLower()] = translations;

                        ReadTranslations(translations, node);
                    }
                }
                catch (Exception ex)
                {
                    if (ex is FileNotFoundException)
                    {
                        Utils.StartUpTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Warning, 1,
                            "Translation.Xml file is not found.");
                    }
                    else
                    {
                        Utils.StartUpTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Warning, 1,
                            "Incorrect Translation.Xml. File will be downloaded from the server.");
                        // Any error other than a missing file deletes the file; languages added
                        // before the error stay in the tree.
                        System.IO.File.Delete(xmlFile);
                    }
                }
                m_transTree = transTree;
            }
        }

        public string GetCaptionInternal(string key)
        {
            try
            {
                BuildTranslationTree();

                Hashtable trans = null;
                CultureInfo cult = System.Threading.Thread.CurrentThread.CurrentCulture;
             
                // For culture de-AT this tries "de-at", then its parent "de", and stops at the
                // invariant culture. A table that exists but lacks the key does not end the
                // search.
                while (cult != CultureInfo.InvariantCulture)
                {
                    // Try to get table by full culture name or two-letter culture name
                    trans = (Hashtable)m_transTree[cult.Name.ToLower()];
                    if (trans == null)
                        trans = (Hashtable)m_transTree[cult.TwoLetterISOLanguageName.ToLower()];

                    if (trans != null)
                    {
                        string captionInternal = trans[key.ToLower()] as string;
                        if (captionInternal != null)
                            return captionInternal;
                    }

                    cult = cult.Parent;
                }

                // If we get here, it means that we haven't found a translation for the current culture
                trans = (Hashtable)m_transTree["neutral"];
                if (trans != null)
                {
                    string captionInternal = trans[key.ToLower()] as string;
                    if (captionInternal != null)
                        return captionInternal;
                }
            }
            catch (Exception ex)
            {
                // After logging, control falls through to return the key unchanged apart from line
                // breaks.
                Utils.StartUpTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Warning, 1, "Could not find caption for key [{0}]: {1}", key, ex);
            }
            // "@LF " is replaced before "@LF" so the trailing space is dropped; "Line1@LF Line2"
            // becomes "Line1\r\nLine2".
            key = key.Replace("@LF ", "\r\n");
            key = key.Replace("@LF", "\r\n");

            return key;
        }
    }
}
