/*
 * Runs the exporter from the command line. It starts an Exporter with every export kind on and
 * applies each /switch:value argument to its settings. It then either runs Export with its
 * messages printed to the console or, when Check fails, prints the usage text.
 */
namespace SqlExportCmd
{
    class Program
    {
        /// <summary>
        /// Starts with everything on, TDCVSR as the usage text says: tables with their defaults and
        /// constraint names, procedures, views and triggers; a /x value turns off the letters it leaves out.
        /// </summary>
        static void Main(string[] Args)
        {

            SqlExport.Exporter vExp = new SqlExport.Exporter();
            vExp.ExportTables = true;
            vExp.ExportStored = true;
            vExp.ExportViews = true;
            vExp.ExportTriggers = true;
            vExp.ExportDefaults = true;
            vExp.ExportConstraints = true;
            vExp.CreateSubdirs = false;

            System.Console.WriteLine("garlevan's SqlExporter");
            System.Console.WriteLine("---------------------");

            string vSwi, vVal;

            int vCol;
            foreach (string vx in Args)
            {
                // Splits at the first colon only, so later colons stay in the value:
                // "/out:c:\demo" gives switch "out" and value "c:\demo".
                vCol = vx.IndexOf(':');
                if (vCol > 0)
                {
                    // Skips the first character, whatever it is. Substring(1, vCol) takes the name
                    // plus the colon, which Replace then strips; e.g. "/s:localhost" gives "s".
                    vSwi = vx.Substring(1, vCol).Replace(":", "");
                    if (vCol < vx.Length)
                        vVal = vx.Substring(vCol + 1);
                    else
                        vVal = "";
                }
                else
                {
                    // A bare switch such as "/md" or "/t" gets an empty value, which those two
                    // switches read as yes.
                    vSwi = vx.Replace("/", "").Replace(":", "");
                    vVal = "";
                }

                // Switch names ignore case. An unknown switch matches no case and is ignored, and
                // a repeated switch keeps its last value.
                switch (vSwi.ToLower())
                {
                    case "server":
                    case "s":
                        vExp.ServerName = vVal;
                        continue;
                    case "database":
                    case "db":
                    case "d":
                        vExp.DatabaseName = vVal;
                        continue;
                    case "user":
                    case "u":
                        vExp.UserID = vVal;
                        continue;
                    case "password":
                    case "p":
                        vExp.Password = vVal;
                        continue;
                    case "trusted":
                    case "tc":
                    case "t":
                        // Only "y" (in any case) or an empty value turns this on; "n" or any other
                        // value turns it off.
                        vExp.TrustedConnection = vVal.ToLower() == "y" || vVal == "";
                        continue;
                    case "target":
                    case "out":
                        vExp.ExportPath = vVal;
                        continue;
                    // Letters are matched in any case, and letters other than these six are
                    // ignored. For example, "/x:TDV" exports tables with defaults, and views, with
                    // no procedures, triggers or constraint names.
                    case "x":
                        vVal = vVal.ToLower();
                        vExp.ExportTables = vVal.Contains("t");
                        vExp.ExportStored = vVal.Contains("s");
                        vExp.ExportViews = vVal.Contains("v");
                        vExp.ExportTriggers = vVal.Contains("r");
                        vExp.ExportConstraints = vVal.Contains("c");
                        vExp.ExportDefaults = vVal.Contains("d");
                        continue;
                    case "md":
                        // As with /t, a bare "/md" or "/md:y" turns subfolders on, and any other
                        // value turns them off.
                        vExp.CreateSubdirs = (vVal == "" || vVal.ToLower()=="y");
                        continue;
                }
            }

            // The handler is attached only here, just before Export, so every progress and error
            // line reaches the console.
            if (vExp.Check())
            {
                vExp.Message += vExp_Message;
                vExp.Export();
            }
            else
            {
                // The usage text shows the short switch names; the long forms server, database or
                // db, user, password, trusted or tc, and target are accepted too.
                System.Console.WriteLine("Usage: sqlexpcmd.exe /<switch>:<value>");
                System.Console.WriteLine();
                System.Console.WriteLine("<value> must be enclosed in double quotes (\") if it contains spaces");
                System.Console.WriteLine("Switches");
                System.Console.WriteLine("  /s:      <required> Server name.");

                System.Console.WriteLine("  /d:      <required> Database name.");

                System.Console.WriteLine("  /t:[y/n] [optional] Trusted connection (use Windows credentials). Default is ");
                System.Console.WriteLine("                      n (sql authentication)");

                System.Console.WriteLine("  /u:      <required, except for /t:y> SQL Server login.");

                System.Console.WriteLine("  /p:      [optional] SQL Server password.");

                System.Console.WriteLine("  /x:      [optional] Export options. A combination of the following:");
                System.Console.WriteLine("                       T to export tables");
                System.Console.WriteLine("                         D with defaults");
                System.Console.WriteLine("                         C with constraints");
                System.Console.WriteLine("                       V to export views");
                System.Console.WriteLine("                       S to export Stored Procedures");
                System.Console.WriteLine("                       R to export triggers");
                System.Console.WriteLine("                      Default is TDCVSR (everything)");

                System.Console.WriteLine("  /out:      <required> Output folder. Must be enclosed in double quotes if it ");
                System.Console.WriteLine("                        contains spaces.");

                System.Console.WriteLine("  /md:[y/n]  [optional] Create directory structure. Default is n");

                System.Console.WriteLine();
                System.Console.WriteLine("Example (windows login), export tables and views: ");
                System.Console.WriteLine(@"sqlexpcmd.exe /s:localhost /d:northwind /t:y /x:TDV /out:""c:\demo\my folder\""");

                System.Console.WriteLine();
                System.Console.WriteLine("Example (sql login), export everything: ");
                System.Console.WriteLine(@"sqlexpcmd.exe /s:localhost /d:northwind /u:sa /p:mypass /md /out:""c:\demo\my folder\""");
            }
        }

        /// <summary>
        /// Errors are marked with "! " and other messages are indented by two spaces.
        /// </summary>
        static void vExp_Message(object sender, SqlExport.MessageArg e)
        {
            if (e.isError)
                System.Console.WriteLine("! " + e.Message);
            else
                System.Console.WriteLine("  " + e.Message);
        }
    }
}
