/*
 * Keeps, for one template, entries recording each used file's write time and size by group and
 * name, so callers can tell whether a file has changed since it was last used. The constructor
 * loads any earlier cache.xml, and changes stay in memory until WriteCacheFile saves them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DORLERO
{
    /// <summary>
    /// The cache folder of one template (RootFolder\Cache\name) and its record, cache.xml: for
    /// each group and name the time and size of a file as it was last used.
    /// </summary>
    public class AGPCache
    {
        public string CacheFolder { get; private set; }

        private readonly List<XElement> entries = new List<XElement>();

        private string CacheFile { get { return Path.Combine(CacheFolder, "cache.xml"); } }

        public AGPCache(string name)
        {
            CacheFolder = Path.Combine(AGPVars.RootFolder, "Cache", name);
            common.ForceFolder(CacheFolder);
            // Only the root's direct entry elements are loaded; without a file, the cache starts
            // empty.
            if (File.Exists(CacheFile))
                entries.AddRange(XDocument.Load(CacheFile).Root.Elements("entry"));
        }

        private XElement Find(string group, string name)
        {
            return entries.FirstOrDefault(e => (string)e.Attribute("group") == group && (string)e.Attribute("name") == name);
        }

        public void AddCache(string group, string name, DateTime time, long size)
        {
            // Removing first keeps at most one entry per group and name.
            DeleteCache(group, name);
            // The time is stored as ticks. GetCache rebuilds it with an Unspecified kind, but
            // DateTime equality compares ticks only, so a round-tripped time still equals the
            // file's time.
            entries.Add(new XElement("entry", new XAttribute("group", group), new XAttribute("name", name),
                new XAttribute("time", time.Ticks), new XAttribute("size", size)));
        }

        // False when the group and name are not recorded
        public bool GetCache(string group, string name, out DateTime time, out long size)
        {
            XElement e = Find(group, name);
            time = (e == null) ? DateTime.MinValue : new DateTime((long)e.Attribute("time"));
            size = (e == null) ? 0 : (long)e.Attribute("size");
            return e != null;
        }

        public void DeleteCache(string group, string name)
        {
            entries.RemoveAll(e => (string)e.Attribute("group") == group && (string)e.Attribute("name") == name);
        }

        public void DeleteCacheGroup(string group)
        {
            entries.RemoveAll(e => (string)e.Attribute("group") == group);
        }

        // The group holds the same names, in any order
        public bool MatchCacheGroup(string group, List<string> names)
        {
            List<string> cached = entries.Where(e => (string)e.Attribute("group") == group).Select(e => (string)e.Attribute("name")).ToList();
            // Counts must be equal and every given name must be in the group. Example: a group
            // holding a and b matches [b, a] but not [a] or [a, b, c].
            return cached.Count == names.Count && !names.Except(cached).Any();
        }

        public void WriteCacheFile()
        {
            // Replaces cache.xml with all in-memory entries under a cache root.
            new XDocument(new XElement("cache", entries)).Save(CacheFile);
        }
    }
}
