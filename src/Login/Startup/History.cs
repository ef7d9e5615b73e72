/*
 * Keeps, per Windows account, a binary file under the application's Data\History folder. The file
 * maps each user name to the portal that user last used, and also stores the last user.
 * LoadHistory fills a Hashtable owned by the caller, resolving the stored portal GUIDs through a
 * lookup. SaveHistory records one login in that same table and then rewrites the whole file from
 * the table alone, so any entry missing from the table is dropped from the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Nortavex.Startup
{
    /// <summary>
    /// The users who logged in from here, each with the portal last used, and the last user; one file per Windows user.
    /// </summary>
    public class History
    {
        string FilePath
        {
            get
            {
                // The account name is lower-cased, so names that differ only in case map to the
                // same file.
                return Application.StartupPath + "\\Data\\History\\" + Environment.UserName.ToLower() + ".dat";
            }
        }

        // integrated security (no user name) is kept under the Windows account
        static string EntryKey(string user)
        {
            return string.IsNullOrEmpty(user) ? Environment.UserDomainName + "\\" + Environment.UserName : user;
        }

        public string LoadHistory(Hashtable entries, IDictionary<string, PortalInfo> portalGuidLookup)
        {
            string lastUser = "";
            if (!File.Exists(FilePath))
                return lastUser;

            using (var r = new BinaryReader(File.OpenRead(FilePath)))
            {
                lastUser = r.ReadString();
                int count = r.ReadInt32();
                for (var i = 0; i < count; i++)
                {
                    string user = r.ReadString();
                    string guid = r.ReadString().ToLower();
                    // The stored GUID is lower-cased before lookup, and entries whose GUID is
                    // absent from the lookup are dropped. The table is not cleared first, so keys
                    // already in it but not in the file are kept.
                    if (portalGuidLookup.ContainsKey(guid))
                        entries[user] = portalGuidLookup[guid];
                }
            }
            return lastUser;
        }

        public void SaveHistory(Hashtable entries, string user, PortalInfo portal)
        {
            if (portal != null)
                entries[EntryKey(user)] = portal;

            Utils.AssertPathExists(FilePath, true);
            using (var w = new BinaryWriter(File.Open(FilePath, FileMode.Create, FileAccess.Write)))
            {
                // The raw user is stored as the last user, not its EntryKey, so a login with
                // integrated security saves an empty string here.
                w.Write(user ?? "");
                w.Write(entries.Count);
                foreach (DictionaryEntry entry in entries)
                {
                    w.Write(Convert.ToString(entry.Key));
                    w.Write(((PortalInfo)entry.Value).PortalGuid);
                }
            }
        }
    }
}
