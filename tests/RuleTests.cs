/*
 * These tests cover the generator's checks and branches on the sample project. They include error
 * texts left in ProjErr, renaming of clashing variable names, the GenAll overwrite rule, reuse of
 * cached modules and settings that turn outputs off. Most tests edit the template or the project
 * through Sample, then call GenCheck, GenScript or a full run and assert on the result.
 */
using System;
using System.IO;
using System.Linq;
using DORLERO;
using Xunit;

namespace AGP.Tests
{
    // The generator's rules, branches and error paths
    public class RuleTests
    {
        private static void Edit(string file, string from, string to)
        {
            // If "from" is absent, the file is rewritten unchanged, so a stale search text would
            // make the edit silently do nothing.
            File.WriteAllText(file, File.ReadAllText(file).Replace(from, to));
        }

        [Fact]
        public void TableIsEmptyLeavesAQueryErrorInProjErr()
        {
            using (Sample s = new Sample())
            {
                AGPConvert convert = new AGPConvert();
                s.Proj.ProjErr = "earlier";
                Assert.False(convert.TableIsEmpty(s.Proj.DB._Tables[0]));
                // A successful query clears an earlier ProjErr rather than leaving it.
                Assert.Equal(string.Empty, s.Proj.ProjErr);
                AGPTable missing = new AGPTable { TblName = "nosuch" };
                missing._Fields.Add(new AGPField { FldName = "id" });
                Assert.True(convert.TableIsEmpty(missing));
                // A table that cannot be read counts as empty and records the failing SQL. The SQL
                // shows double-quoted names and only the listed fields being selected.
                Assert.StartsWith("Load SQL failed.\r\nSQL: SELECT \"id\" FROM \"nosuch\"", s.Proj.ProjErr);
            }
        }

        [Fact]
        public void StopsOnAnInvalidControlFileOrAMissingTemplate()
        {
            using (Sample s = new Sample(tpl => Edit(Path.Combine(tpl, "control.xml"), "version=\"1.0.0\"", string.Empty)))
            {
                // Without its version attribute, the control file fails GenCheck, which gives 0.
                Assert.Equal(0, new DORLERO.AGP().GenCheck());
                Assert.StartsWith("Control file is invalid.", s.Proj.ProjErr);
            }
            using (Sample s = new Sample())
            {
                File.Delete(Path.Combine(s.Dir, "template.zip"));
                Assert.Equal(0, new DORLERO.AGP().GenCheck());
                // A missing template zip also gives 0, with a fixed message naming the file.
                Assert.Equal("Template file template.zip not found! Generation aborted!", s.Proj.ProjErr);
            }
        }

        [Fact]
        public void StopsOnATemplateNewerThanTheProgram()
        {
            using (Sample s = new Sample(tpl => Edit(Path.Combine(tpl, "control.xml"), "version=\"1.0.0\"", "version=\"99.0\"")))
            {
                DORLERO.AGP agp = new DORLERO.AGP();
                Assert.True(agp.GenCheck() > 0);
                // A newer template passes GenCheck but makes GenScript return empty, so no output
                // such as config.xml is written.
                Assert.Equal(string.Empty, agp.GenScript());
                Assert.Contains("Template version (99.0) newer than software version", s.Proj.ProjErr);
                Assert.False(File.Exists(Path.Combine(s.App, "config.xml")));
            }
        }

        [Fact]
        public void StopsOnAnUnclosedScriptBlock()
        {
            using (Sample s = new Sample(tpl => File.AppendAllText(Path.Combine(tpl, "index.html"), "\n<# unclosed")))
            {
                DORLERO.AGP agp = new DORLERO.AGP();
                Assert.True(agp.GenCheck() > 0);
                Assert.Equal(string.Empty, agp.GenScript());
                // The unclosed "<#" stops GenScript with an error that names the line where the
                // block opens.
                Assert.Equal("Template parse error: '<#' at line 12 is not closed.", s.Proj.ProjErr);
            }
        }

        [Fact]
        public void CheckTblVarSuffixesClashingNames()
        {
            using (Sample s = new Sample())
            {
                AGPTable products = s.Proj.DB._Tables[1];
                s.Proj.DB._Tables[0].TblVar = products.TblVar = "items";
                products._Fields.First(f => f.FldName == "name").FldParm = "price";
                // GenCheck renames clashes. The first table keeps "items" and the second gets the
                // suffix "_1". Because the name field's FldParm is set to "price", the price field
                // itself becomes "price_1" in both FldParm and FldVar.
                Assert.True(new DORLERO.AGP().GenCheck() > 0);
                Assert.Equal("items", s.Proj.DB._Tables[0].TblVar);
                Assert.Equal("items_1", products.TblVar);
                AGPField price = products._Fields.First(f => f.FldName == "price");
                Assert.Equal("price_1", price.FldParm);
                Assert.Equal("price_1", price.FldVar);
            }
        }

        [Fact]
        public void GenAllDecidesWhetherExistingOutputsAreWritten()
        {
            using (Sample s = new Sample())
            {
                s.Run();
                string index = Path.Combine(s.App, "index.html");
                File.WriteAllText(index, "mine");
                s.Open();
                s.Run();
                // Without GenAll, a second run leaves an output file that already exists
                // untouched.
                Assert.Equal("mine", File.ReadAllText(index));
                s.Open();
                // The setting is changed on the reloaded project, so it applies to the next run.
                // GenAll "1" overwrites the file.
                s.Proj.AppSettings.First(v => v.Name == "GenAll").Value = "1";
                s.Run();
                Assert.Contains("<h1>Sample Shop</h1>", File.ReadAllText(index));
            }
        }

        [Fact]
        public void ReusesModulesAndMergesAnEditedTemplateFileAgain()
        {
            using (Sample s = new Sample())
            {
                s.Run();
                // Compiled modules are cached under RootFolder/Cache/template. An unchanged
                // list.js keeps its write time, which shows it was reused.
                string cache = Path.Combine(AGPVars.RootFolder, "Cache", "template");
                DateTime listTime = File.GetLastWriteTimeUtc(Path.Combine(cache, "list.js"));
                string edited = Path.Combine(AGPVars.TemplateFolder, "index.html");
                File.AppendAllText(edited, "<!-- edited -->");
                // The write time is set a minute ahead so the edited file is surely newer than its
                // cached index.js, which must then be rebuilt with the edit.
                File.SetLastWriteTime(edited, DateTime.Now.AddMinutes(1));
                s.Open();
                s.Run();
                Assert.Equal(listTime, File.GetLastWriteTimeUtc(Path.Combine(cache, "list.js")));
                Assert.Contains("<!-- edited -->", File.ReadAllText(Path.Combine(cache, "index.js")));
            }
        }

        [Fact]
        public void CheckCondNegatesASetting()
        {
            using (Sample s = new Sample())
            {
                // NoMenu "1" turns off menu.js while the rest of the app, such as index.html, is
                // still generated.
                s.Proj.AppSettings.Add(new AGPSetting { Name = "NoMenu", Value = "1" });
                s.Run();
                Assert.True(File.Exists(Path.Combine(s.App, "index.html")));
                Assert.False(File.Exists(Path.Combine(s.App, "menu.js")));
            }
        }
    }
}
