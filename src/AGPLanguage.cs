/*
 * Holds each language file's id, desc and phrase table, filled by Load and read by the getters.
 * Every lookup goes through Key, so entries match on the lower-cased file name whatever case the
 * caller passes. Two paths with the same file name share one entry.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace DORLERO
{
    /// <summary>
    /// The language files loaded for a generation (root "language" with id and desc, "phrase
    /// id= value=" elements), looked up by file name.
    /// </summary>
    public class AGPLanguage
    {
        private readonly Dictionary<string, string> ids = new Dictionary<string, string>();
        private readonly Dictionary<string, string> descs = new Dictionary<string, string>();
        private readonly Dictionary<string, Dictionary<string, string>> phrases = new Dictionary<string, Dictionary<string, string>>();

        public void ResetFiles()
        {
            ids.Clear();
            descs.Clear();
            phrases.Clear();
        }

        // False when the file is missing or not a language file
        public bool Load(string path)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                // A missing or malformed file is reported as false rather than thrown.
                doc.Load(path);
            }
            catch (Exception)
            {
                return false;
            }
            XmlElement root = doc.DocumentElement;
            // A well-formed file with any other root element is refused, and nothing is stored.
            if (root.Name != "language") return false;
            string file = Key(path);
            ids[file] = root.GetAttribute("id");
            descs[file] = root.GetAttribute("desc");
            // Reloading a file replaces its earlier phrases; within one file, a repeated phrase id
            // keeps its last value.
            phrases[file] = new Dictionary<string, string>();
            foreach (XmlElement e in root.GetElementsByTagName("phrase"))
                phrases[file][e.GetAttribute("id")] = e.GetAttribute("value");
            return true;
        }

        public string GetFileId(string file)
        {
            string id;
            return ids.TryGetValue(Key(file), out id) ? id : string.Empty;
        }

        public string GetFileDesc(string file)
        {
            string desc;
            return descs.TryGetValue(Key(file), out desc) ? desc : string.Empty;
        }

        // Phrase id to text
        public Dictionary<string, string> GetPhrases(string file)
        {
            Dictionary<string, string> p;
            // For a loaded file, the stored dictionary itself is returned, so changes a caller
            // makes persist. An unknown file gets a fresh empty dictionary.
            return phrases.TryGetValue(Key(file), out p) ? p : new Dictionary<string, string>();
        }

        private string Key(string file)
        {
            return common.GetFileName(AGPVars.doublequote(file, 0)).ToLowerInvariant();
        }
    }
}
