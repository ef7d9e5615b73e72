/*
 * Stores HTTP credentials per URI in an encrypted file and hands the basic and digest ones to web
 * requests through a CredentialCache. Load decrypts the file into both m_Credentials and the
 * cache. PromptForUserCredentials asks the user through CredentialsForm, adds the answer to both,
 * and calls Save, which writes the whole table back. The encryption key string is built from the
 * machine name and the file path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Collections;
using System.Net;
using System.Windows.Forms;
using Microsoft.VisualBasic;


namespace Nortavex.Startup
{
    public class Credentials
    {
        string m_filepath;
        /// <summary>
        /// Rebuilt by Load, and holds only basic and digest entries.
        /// </summary>
        CredentialCache m_CredentialCache = new CredentialCache();
        /// <summary>
        /// Keyed by "authtype uri" in lower case. Each value holds the record's fields: auth type,
        /// URI, user, password and domain. Load never clears this table, so earlier entries survive
        /// a reload.
        /// </summary>
        Hashtable m_Credentials = new Hashtable();

        public Credentials(string filepath)
        {
            m_filepath = filepath;
            Utils.AssertPathExists(filepath, true);
        }

        string SecretKey
        {
            get
            {
                // Example: machine WS01 with file C:\App\cred.dat gives "ws01;c:\app\cred.dat".
                // Moving the file or the machine therefore changes the key.
                return Environment.MachineName.ToLower()  + ";" + m_filepath.ToLower();
            }
        }

        /// <summary>
        /// File layout: an Int32 length, then that many encrypted bytes. Once decrypted, the data
        /// holds an Int32 record count, and each record has an Int32 field count followed by that
        /// many length-prefixed strings. Any error, such as a basic record with fewer than five
        /// fields, ends loading and keeps whatever was read before it.
        /// </summary>
        public void Load()
        {
            m_CredentialCache = new CredentialCache();


            try
            {
                if (File.Exists(m_filepath))
                {
                    var crypto = new Nortavex.Startup.Security.CryptoProvider();
                    var fs = new FileStream(m_filepath, FileMode.Open, FileAccess.Read);
                    var r = new BinaryReader(fs);


                    int reclen = r.ReadInt32();
                    var data = new byte[reclen];
                    r.Read(data, 0, reclen);


                    data = crypto.Decrypt(data, SecretKey);


                    r.Close();


                    var ms = new MemoryStream(data, false);
                    r = new BinaryReader(ms);


                    int reccount = r.ReadInt32();
                    for (var i = 0; i <= reccount - 1; i++)
                    {
                        int nfields = r.ReadInt32();
                        string[] fields = new string[nfields];
                        for (var j = 0; j <= nfields - 1; j++)
                        {
                            fields[j] = r.ReadString();
                        }
                        if (!string.IsNullOrEmpty(fields[0]))
                        {

                            var authType = fields[0].ToLower();
                            // Only basic and digest records enter the cache. Every record with a
                            // non-empty type stays in m_Credentials and is written back by Save.
                            if (authType == "basic" || authType == "digest")
                            {
                                m_CredentialCache.Add(new Uri(fields[1]), fields[0], new NetworkCredential(fields[2], fields[3], fields[4]));
                            }

                            m_Credentials[fields[0].ToLower() + " " + fields[1].ToLower()] = fields;

                        }
                    }


                    ms.Close();
                    r.Close();
                    fs.Close();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Writes the same layout Load reads. The data goes to path + ".tmp" first; then the old
        /// file is deleted and the temp file renamed into its place.
        /// </summary>
        public void Save()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);

            w.Write(m_Credentials.Count);
            foreach (DictionaryEntry entry in m_Credentials)
            {
                var fields = entry.Value as string[];
                w.Write(fields.Length);
                for (var i = 0; i <= fields.GetUpperBound(0); i++)
                {
                    w.Write(fields[i]);
                }
            }
            w.Close();


            var data = ms.ToArray();
            ms.Close();


            var crypto = new Nortavex.Startup.Security.CryptoProvider();
            data = crypto.Encrypt(data, SecretKey, Nortavex.Startup.Security.EncryptionMethod.RC2_128Bit, Nortavex.Startup.Security.CompressionMethod.DeflateCompression, Nortavex.Startup.Security.MessageAuthenticationMethod.SHA1);


            //this is to avoid loss of data if operation fails
            var fs = new FileStream(m_filepath + ".tmp", FileMode.OpenOrCreate, FileAccess.Write);
            w = new BinaryWriter(fs);

            w.Write(data.Length);
            w.Write(data);

            w.Close();
            fs.Close();

            if (File.Exists(m_filepath))
            {
                File.Delete(m_filepath);
            }
            File.Move(m_filepath + ".tmp", m_filepath);
        }

        public ICredentials GetCredentials()
        {
            return m_CredentialCache;
        }

        /// <summary>
        /// authTypes is a comma list such as "Basic, Digest". Each trimmed type is first removed
        /// from the cache for uriPrefix. On OK, each is re-added with the typed user and password
        /// and an empty domain. Cancel returns false without saving, but the removals remain.
        /// </summary>
        public bool PromptForUserCredentials(Uri uriPrefix, string authTypes, string realm)
        {
            var form = new CredentialsForm();
            form.Text = realm;

            //remove wrong or failed credentials if exists
            foreach (var type in Strings.Split(authTypes, ",", -1, CompareMethod.Binary))
                m_CredentialCache.Remove(uriPrefix, Strings.Trim(type));

            if (form.ShowDialog() == DialogResult.OK)
            {
                //userid and pass in dialog

                var credential = new NetworkCredential(form.UserNameText, form.PasswordText);
                foreach (var type in Strings.Split(authTypes, ",", -1, CompareMethod.Binary))
                {
                    var authType = Strings.Trim(type);
                    try
                    {
                        // CredentialCache.Add throws on a duplicate prefix and type, for example
                        // when authTypes names a type twice. The catch then skips that type's
                        // m_Credentials entry too.
                        m_CredentialCache.Add(uriPrefix, authType, credential);
                        string[] fields = new string[] { authType, uriPrefix.ToString(), form.UserNameText, form.PasswordText, ""};
                        m_Credentials[fields[0].ToLower() + " " + fields[1].ToLower()] = fields;
                    }
                    catch
                    {
                        //probably an already existing entry
                    }
                }

                Save();

                return true;

            }
            else
            {
                return false;
            }

        }


    }
}
