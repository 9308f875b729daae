/*
 * A test fixture that gives each test its own copy of the sample project. It rebuilds template.zip
 * from the template folder, with an optional edit first, and points the shared AGPVars and the
 * current directory at the copy. Open and Run repeat the start-up and generation chain of
 * Program.Main. Dispose deletes the copy. Test parallelization is turned off because every test
 * shares these static variables and the process's current directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using DORLERO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AGP.Tests
{
    // A copy of stubs/sample in a temporary folder, with stubs/template (edited first when asked)
    // zipped beside it as template.zip, opened and generated as Program.Main does it.
    class Sample : IDisposable
    {
        public static readonly string Stubs = FindStubs();
        /// <summary>
        /// A fresh GUID per instance keeps each test's files apart.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "agp-test-" + Guid.NewGuid().ToString("N"));
        public string App { get { return Path.Combine(Dir, "app"); } }
        public AGPProject Proj { get { return AGPVars.PROJ; } }

        public Sample(Action<string> editTemplate = null)
        {
            CopyDir(Path.Combine(Stubs, "sample"), Dir);
            // ZipFile.CreateFromDirectory throws if the archive already exists, so any copied zip
            // is removed before it is rebuilt from tpl.
            File.Delete(Path.Combine(Dir, "template.zip"));
            string tpl = Path.Combine(Dir, "tpl");
            CopyDir(Path.Combine(Stubs, "template"), tpl);
            if (editTemplate != null) editTemplate(tpl);
            ZipFile.CreateFromDirectory(tpl, Path.Combine(Dir, "template.zip"));
            Directory.SetCurrentDirectory(Dir);
            // A per-test root folder keeps the cache of one test from being reused by another.
            AGPVars.RootFolder = Path.Combine(Dir, "root");
            if (AGPVars.STATUS == null) AGPVars.STATUS = new AGPStatus();
            Open();
        }

        // Loads the project file as a new start does
        public void Open()
        {
            AGPVars.PROJ = AGPProject.Load(Path.Combine(Dir, "sample.agp"));
            // A new query object is made on each open because it keeps its connection between
            // queries.
            AGPVars.EWSQLQUERY = new ewsqlx2.ewSQLQuery(Proj.DB.DBProviderName, Proj.DB.DBConnstr);
        }

        public void Run()
        {
            DORLERO.AGP agp = new DORLERO.AGP();
            if (agp.GenCheck() > 0 && agp.GenScript() != string.Empty) agp.RunCacheScript();
        }

        public string Read(string file)
        {
            return File.ReadAllText(Path.Combine(App, file));
        }

        public static void CopyDir(string src, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (string file in Directory.GetFiles(src)) File.Copy(file, Path.Combine(dest, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(src)) CopyDir(dir, Path.Combine(dest, Path.GetFileName(dir)));
        }

        public static void Git(string dir, string args)
        {
            // User name and email are passed with -c so that commits work without any global git
            // configuration.
            Process p = Process.Start(new ProcessStartInfo("git", "-c user.name=t -c user.email=t@t " + args) { WorkingDirectory = dir, UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        private static string FindStubs()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            return Path.Combine(dir, "stubs");
        }

        public void Dispose()
        {
            // The working folder is moved out of Dir first, so the folder being deleted is not the
            // current directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Dir, true);
        }
    }
}
