/*
 * End-to-end generations of the sample project. Each test builds a fresh Sample, changes one input
 * (project settings, database rows, registry, an extension or the backup folder), runs the same
 * check, script and cache-script chain as Program.Main, then asserts on files written under the
 * app folder. The tests rely on the shared AGPVars state that Sample sets up, so they run one at a
 * time.
 */
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DORLERO;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AGP.Tests
{
    // Generations of the sample project, each through another path of the program
    public class GenerationTests
    {
        [Fact]
        public void GeneratesTheApp()
        {
            using (Sample s = new Sample())
            {
                s.Run();
                // An empty ProjErr means no step stopped. The checks below cover pages made per
                // table and static template files such as app.css, which are copied byte for byte.
                Assert.Equal(string.Empty, s.Proj.ProjErr);
                Assert.Contains("<widget id='Sample_Shop' name='Sample Shop'>", s.Read("config.xml"));
                Assert.Contains("<h1>Categories</h1>", s.Read("pages/categories_list.html"));
                Assert.Contains("<th>price</th>", s.Read("pages/products_list.html"));
                Assert.Contains("<h1>title</h1>", s.Read("pages/categories_title.html"));
                Assert.Contains("<a href=\"pages/products_list.html\">", s.Read("index.html"));
                Assert.Contains("var menu = [\"categories\",\"products\"];", s.Read("menu.js"));
                Assert.Equal(File.ReadAllText(Path.Combine(Sample.Stubs, "template", "css", "app.css")), s.Read("css/app.css"));
                Assert.Equal("No records found", (string)JObject.Parse(s.Read("language/english.json"))["NoRecords"]);
            }
        }

        [Fact]
        public void ExportsTableDataWithThumbnailsAndMedia()
        {
            using (Sample s = new Sample())
            {
                s.Proj.ThumbnailWidth = s.Proj.ThumbnailHeight = 50;
                s.Proj.ThumbnailWidthView = s.Proj.ThumbnailHeightView = 100;
                // The JSON key then follows FldParm, which is why the rows are read by "title"
                // below rather than by "name".
                s.Proj.DB._Tables[1]._Fields.First(f => f.FldName == "name").FldParm = "title";
                // A photo that is not there, a NULL BLOB, a TIME column, and a comma decimal locale
                s.Proj.DB._Tables[1]._Fields.Add(new AGPField { FldName = "opens", FldType = 134, FldSeq = 9 });
                foreach (string sql in new[] { "UPDATE products SET photo = 'gone.png' WHERE id = 3", "UPDATE categories SET icon = NULL WHERE id = 1", "ALTER TABLE products ADD COLUMN opens TIME DEFAULT '09:05:07'" })
                {
                    // These statements go through the same query object the generator uses, so
                    // they change only this test's copy of sample.db before Run.
                    AGPVars.EWSQLQUERY.SQL = sql;
                    AGPVars.EWSQLQUERY.Open();
                }
                CultureInfo culture = CultureInfo.CurrentCulture;
                // de-DE writes 1.5 as "1,5". The price assertion shows numbers are still written
                // in invariant form. The finally restores the culture even if Run throws, so later
                // tests are not affected.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                try { s.Run(); } finally { CultureInfo.CurrentCulture = culture; }
                string json = s.Read("data/products.json");
                JArray rows = JArray.Parse(json);
                Assert.Equal(new[] { "Apple", "Bread", "Pear" }, rows.Select(r => (string)r["title"]));
                Assert.Equal(1.5, (double)rows[0]["price"]);
                Assert.Equal("09:05:07", (string)rows[0]["opens"]);
                // This is checked on the raw text because JArray.Parse, by Newtonsoft's default,
                // would turn the string into a DateTime.
                Assert.Contains("\"added\": \"2021-03-02T09:05:07Z\"", json);
                Assert.True((bool)rows[0]["instock"]);
                Assert.False((bool)rows[2]["instock"]);
                Assert.Equal(JTokenType.Null, rows[1]["photo"].Type);
                Assert.Equal(JTokenType.Null, rows[2]["sound"].Type);
                // A sound cell that is present comes out as a bare file name, and that file is
                // copied into app/media.
                Assert.Equal("clip.wav", (string)rows[0]["sound"]);
                Assert.True(File.Exists(Path.Combine(s.App, "media", "clip.wav")));
                // The same source image is 50x50 in the list folder but 100x75 within the 100x100
                // view box, so the two sizes are not scaled alike.
                using (Image list = Image.FromFile(Path.Combine(s.App, "images", "list", "apple.png")))
                    Assert.Equal(new Size(50, 50), list.Size);
                using (Image view = Image.FromFile(Path.Combine(s.App, "images", "view", "apple.png")))
                    Assert.Equal(new Size(100, 75), view.Size);
                JArray categories = JArray.Parse(s.Read("data/categories.json"));
                Assert.Equal(JTokenType.Null, categories[1]["icon"].Type);
                string icon = (string)categories[0]["icon"];
                // BLOB icons are written out as files under a "b/" subpath, present in both the
                // list and view image folders. The NULL icon stays JSON null.
                Assert.StartsWith("b/", icon);
                Assert.True(File.Exists(Path.Combine(s.App, "images", "list", icon)));
                Assert.True(File.Exists(Path.Combine(s.App, "images", "view", icon)));
            }
        }

        [Fact]
        public void TakesTheTemplateFromGit()
        {
            using (Sample s = new Sample())
            {
                // The layout "<GitPath>/Template/<template name without extension>" matches the
                // folder that common.UseGitSource looks for, with "template" coming from
                // template.zip.
                string git = Path.Combine(s.Dir, "git"), src = Path.Combine(git, "Template", "template");
                Sample.CopyDir(Path.Combine(s.Dir, "tpl"), src);
                File.WriteAllText(Path.Combine(src, "old.txt"), "old");
                Sample.Git(s.Dir, "init -q git");
                Sample.Git(git, "add -A");
                Sample.Git(git, "commit -qm one");
                // The GitPath value in the General section is what switches the template source to
                // the repository.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\AGP\General")) key.SetValue("GitPath", git);
                try
                {
                    s.Run();
                    string folder = AGPVars.TemplateFolder;
                    // The first run copies the committed template, including old.txt, into
                    // TemplateFolder.
                    Assert.True(File.Exists(Path.Combine(folder, "old.txt")));
                    File.AppendAllText(Path.Combine(src, "index.html"), "<!-- two -->");
                    File.Delete(Path.Combine(src, "old.txt"));
                    Sample.Git(git, "commit -qam two");
                    // The project is reloaded as on a new start. The second run must then remove
                    // files deleted in the repository and pick up edited ones.
                    s.Open();
                    s.Run();
                    Assert.Equal(string.Empty, s.Proj.ProjErr);
                    Assert.False(File.Exists(Path.Combine(folder, "old.txt")));
                    Assert.EndsWith("<!-- two -->", File.ReadAllText(Path.Combine(folder, "index.html")));
                }
                finally
                {
                    // Removing the value keeps later tests on the zip template.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\AGP\General")) key.DeleteValue("GitPath");
                }
            }
        }

        [Fact]
        public void GeneratesAnEnabledExtensionsControl()
        {
            using (Sample s = new Sample())
            {
                string ext = Path.Combine(s.Dir, "ext");
                Directory.CreateDirectory(ext);
                // This control file declares one output, about.html, taken from the input file of
                // the same name.
                File.WriteAllText(Path.Combine(ext, "control.xml"), "<control version=\"1.0\"><ctrl id=\"about\" type=\"other\" ifiles=\"about.html\" ofile=\"about.html\"/></control>");
                File.WriteAllText(Path.Combine(ext, "about.html"), "About <#= PROJ.ProjName #>");
                ZipFile.CreateFromDirectory(ext, Path.Combine(s.Dir, "about.zip"));
                s.Proj._Extensions.Add(new AGPExtension { Name = "about", Enabled = true, Template = "about.zip", Folder = s.Dir });
                s.Run();
                // The "<#= PROJ.ProjName #>" block in the extension file was evaluated against the
                // loaded project.
                Assert.Equal("About Sample Shop", s.Read("about.html"));
            }
        }

        [Fact]
        public void CopiesTheDatabaseForRemoteData()
        {
            using (Sample s = new Sample())
            {
                // With remote data on, the database file is copied unchanged into app/server.
                s.Proj.UseRemoteData = true;
                s.Run();
                Assert.Equal(File.ReadAllBytes(Path.Combine(s.Dir, "sample.db")), File.ReadAllBytes(Path.Combine(s.App, "server", "sample.db")));
            }
        }

        [Fact]
        public void RunCacheScriptWritesThePagesAgain()
        {
            using (Sample s = new Sample())
            {
                s.Run();
                File.Delete(Path.Combine(s.App, "index.html"));
                File.Delete(Path.Combine(s.App, "pages", "products_list.html"));
                // This is a new AGP with no GenCheck or GenScript call. It can still rewrite the
                // deleted pages, so the script from the earlier run is reused.
                new DORLERO.AGP().RunCacheScript();
                Assert.Contains("<h1>Sample Shop</h1>", s.Read("index.html"));
                Assert.Contains("<h1>Products</h1>", s.Read("pages/products_list.html"));
            }
        }

        [Fact]
        public void SavesTheProjectAndKeepsThreeBackups()
        {
            using (Sample s = new Sample())
            {
                string backup = Path.Combine(s.Dir, "backup");
                Directory.CreateDirectory(backup);
                // These are three existing backups, each holding distinct text so their moves can
                // be traced.
                for (int i = 1; i <= 3; i++) File.WriteAllText(Path.Combine(backup, "sample(" + i + ").agp"), "old" + i);
                string before = File.ReadAllText(Path.Combine(s.Dir, "sample.agp"));
                s.Run();
                // Saving rotates the backups. (1) becomes (2) and (2) becomes (3), the old (3) is
                // dropped, and (1) receives the project file as it was before the run, so the
                // count stays at three.
                Assert.Equal(new[] { "sample(1).agp", "sample(2).agp", "sample(3).agp" }, Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(f => f));
                Assert.Equal(before, File.ReadAllText(Path.Combine(backup, "sample(1).agp")));
                Assert.Equal("old1", File.ReadAllText(Path.Combine(backup, "sample(2).agp")));
                Assert.Equal("old2", File.ReadAllText(Path.Combine(backup, "sample(3).agp")));
                // The saved file loads back with a project id and with the "list" control of the
                // first table.
                AGPProject saved = AGPProject.Load(Path.Combine(s.Dir, "sample.agp"));
                Assert.NotEmpty(saved.ProjID);
                Assert.True(saved.DB._Tables[0].ControlList.ItemExist("list"));
            }
        }
    }
}
