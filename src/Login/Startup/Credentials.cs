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
        CredentialCache m_CredentialCache = new CredentialCache();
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
                return Environment.MachineName.ToLower()  + ";" + m_filepath.ToLower();
            }
        }

        public void Load()
        {
            m_CredentialCache = new CredentialCache();


            try
            {
                if (File.Exists(m_filepath))
                {
                    var cp = new Nortavex.Startup.Security.CryptoProvider();
                    var fs = new FileStream(m_filepath, FileMode.Open, FileAccess.Read);
                    var r = new BinaryReader(fs);


                    int reclen = r.ReadInt32();
                    var data = new byte[reclen];
                    r.Read(data, 0, reclen);


                    data = cp.Decrypt(data, SecretKey);


                    r.Close();


                    var ms = new MemoryStream(data, false);
                    r = new BinaryReader(ms);


                    int reccount = r.ReadInt32();
                    for (var i = 0; i <= reccount - 1; i++)
                    {
                        int nfields = r.ReadInt32();
                        string[] fld = new string[nfields];
                        for (var j = 0; j <= nfields - 1; j++)
                        {
                            fld[j] = r.ReadString();
                        }
                        if (!string.IsNullOrEmpty(fld[0]))
                        {

                            NetworkCredential nc = null;

                            var authType = fld[0].ToLower();
                            if (authType == "basic" || authType == "digest")
                            {
                                nc = new NetworkCredential(fld[2], fld[3], fld[4]);
                                m_CredentialCache.Add(new Uri(fld[1]), fld[0], nc);
                            }

                            m_Credentials[fld[0].ToLower() + " " + fld[1].ToLower()] = fld;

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
        public void Save()
        {
            BinaryWriter w = null;

            var ms = new MemoryStream();
            w = new BinaryWriter(ms);

            DictionaryEntry entry = default(DictionaryEntry);
            w.Write(m_Credentials.Count);
            foreach (DictionaryEntry entry_loopVariable in m_Credentials)
            {
                entry = entry_loopVariable;
                var fl = entry.Value as string[];
                w.Write(fl.Length);
                for (var i = 0; i <= fl.GetUpperBound(0); i++)
                {
                    w.Write(fl[i]);
                }
            }
            w.Close();


            var data = ms.ToArray();
            ms.Close();


            var cp = new Nortavex.Startup.Security.CryptoProvider();
            data = cp.Encrypt(data, SecretKey, Nortavex.Startup.Security.EncryptionMethod.RC2_128Bit, Nortavex.Startup.Security.CompressionMethod.DeflateCompression, Nortavex.Startup.Security.MessageAuthenticationMethod.SHA1);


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

        public bool PromptForUserCredentials(Uri uriPrefix, string authTypes, string realm)
        {
            var f = new CredentialsForm();
            f.Text = realm;

            //remove wrong or failed credentials if exists
            foreach (var ss in Strings.Split(authTypes, ",", -1, CompareMethod.Binary))
                m_CredentialCache.Remove(uriPrefix, Strings.Trim(ss));

            if (f.ShowDialog() == DialogResult.OK)
            {
                //userid and pass in dialog

                var c = new NetworkCredential(f.UserNameText, f.PasswordText);
                foreach (var ss in Strings.Split(authTypes, ",", -1, CompareMethod.Binary))
                {
                    var s = Strings.Trim(ss);
                    try
                    {
                        m_CredentialCache.Add(uriPrefix, s, c);
                        string[] f_ = new string[] { s, uriPrefix.ToString(), f.UserNameText, f.PasswordText, ""};
                        m_Credentials[f_[0].ToLower() + " " + f_[1].ToLower()] = f_;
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
