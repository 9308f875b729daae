/*
 * Command-line entry point. It loads the project file named by the first argument into the shared
 * AGPVars state and opens a query object on that project's database. It then runs the generator's
 * check, script and cache-script steps, in that order. It returns 1 on a usage error or when
 * ProjErr is set at the end, and 0 otherwise.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace DORLERO
{
    static class Program
    {
        // AGP <project file>: generates the project's app into its destination folder. Paths in
        // the project file may be relative to the project file's folder.
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: AGP <project file>");
                return 1;
            }
            string projFile = Path.GetFullPath(args[0]);
            // GetFullPath has already made the argument absolute, so changing the working folder
            // here cannot break it. Relative paths inside the project then resolve against the
            // project's folder.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(projFile));

            AGPVars.STATUS = new AGPStatus();
            AGPVars.PROJ = AGPProject.Load(projFile);
            AGPDatabase DB = AGPVars.PROJ.DB;
            // This must follow the project load, because the connection details come from PROJ.DB.
            AGPVars.EWSQLQUERY = new ewsqlx2.ewSQLQuery(DB.DBProviderName, DB.DBConnstr);

            AGP agp = new AGP();
            // GenScript runs only when GenCheck gives a positive result. RunCacheScript runs only
            // when GenScript gives non-empty text. ProjErr is checked afterwards, whichever step
            // stopped the chain.
            if (agp.GenCheck() > 0)
            {
                if (!string.IsNullOrEmpty(agp.GenScript()))
                    agp.RunCacheScript();
            }
            if (!string.IsNullOrEmpty(AGPVars.PROJ.ProjErr))
            {
                AGPVars.STATUS.SendMessage(AGPVars.PROJ.ProjErr + "\r\n", true);
                MessageBox.Show(AGPVars.PROJ.ProjErr, AGPVars.ProductDispName);
                return 1;
            }
            return 0;
        }
    }
}
