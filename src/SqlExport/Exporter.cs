/*
 * Writes SQL script files that describe the objects of one SQL Server database. A caller fills in
 * the public settings, can call Check to see that the required ones are set, subscribes to
 * Message, and then calls Export. Export opens a single connection and hands it first to the table
 * exporter, then to the sp_helptext exporter for procedures, views and triggers, in that order.
 * Tables are rebuilt from catalog views as CREATE TABLE and CREATE INDEX text, while the other
 * kinds are copied from their stored definitions. Each export method catches its own exceptions
 * and reports them through Message, so a failing kind doesn't stop the next.
 */
namespace SqlExport
{
    class Exporter
    {

        /// <summary>
        /// Connection settings. The constructor sets each string to empty, and Check calls Trim on
        /// them, so a null assigned here throws there.
        /// </summary>
        public string ServerName;
        public string DatabaseName;
        public string UserID;
        public string Password;
        /// <summary>
        /// When true, Export uses integrated security and ignores UserID and Password, and Check no
        /// longer requires UserID.
        /// </summary>
        public bool TrustedConnection;
        /// <summary>
        /// Output folder. Export adds a trailing backslash if it is missing, and with CreateSubdirs
        /// each kind goes into its own subfolder under it.
        /// </summary>
        public string ExportPath;
        public bool ExportStored;
        public bool ExportViews;
        public bool ExportTriggers;
        public bool ExportTables;
        /// <summary>
        /// Adds each column's default constraint as a DEFAULT clause in CREATE TABLE.
        /// ExportConstraints is read only while building that clause, where it adds the
        /// constraint's name.
        /// </summary>
        public bool ExportDefaults;
        public bool ExportConstraints;
        /// <summary>
        /// When true, files go to the subfolders "tables", "stored procedures", "views" and
        /// "triggers" instead of straight into ExportPath.
        /// </summary>
        public bool CreateSubdirs;

        public Exporter()
        {
            ServerName = "";
            DatabaseName = "";
            UserID = "";
            Password = ""; 
            ExportPath = "";
            TrustedConnection = false;
            ExportStored = false;
            ExportViews = false;
            ExportTriggers = false;
            ExportTables = false;
            ExportDefaults = false;
            ExportConstraints = false;
            CreateSubdirs = false;
        }

        /// <summary>
        /// Raised synchronously on the exporting thread, for each progress line (isError false) and
        /// each failure (isError true).
        /// </summary>
        public event System.EventHandler<MessageArg> Message;

        private void pMessage(bool parErr, string parMsg)
        {
            // Without a subscriber, messages are dropped and Export runs silently.
            if (Message != null)
            {
                Message(this, new MessageArg(parMsg, parErr));
            }
        }

        /// <summary>
        /// Validates settings only, without contacting the server. Returns false at the first empty
        /// or whitespace-only value among server, database, user (skipped for a trusted connection)
        /// and output path. An empty password passes.
        /// </summary>
        public bool Check()
        {
            if (this.ServerName.Trim() == "")
            {
                return false;
            }

            if (this.DatabaseName.Trim() == "")
            {
                return false;
            }

            if (!this.TrustedConnection)
            {
                if (this.UserID.Trim() == "")
                {
                    return false;
                }
            }

            if (this.ExportPath.Trim() == "")
            {
                return false;
            }

            return true;
        }

        public void Export()
        {

            System.Data.SqlClient.SqlConnection vCon = new System.Data.SqlClient.SqlConnection();
            string vTgt = this.ExportPath;
            // The builder quotes each value, so a name or password may hold a semicolon.
            System.Data.SqlClient.SqlConnectionStringBuilder vConStr = new System.Data.SqlClient.SqlConnectionStringBuilder();
            vConStr.DataSource = this.ServerName;
            vConStr.InitialCatalog = this.DatabaseName;
            if (this.TrustedConnection)
            {
                vConStr.IntegratedSecurity = true;
            }
            else
            {
                vConStr.UserID = this.UserID;
                vConStr.Password = this.Password;
            }

            vCon.ConnectionString = vConStr.ConnectionString;
            try
            {
                // Any failure to open, whatever its cause, becomes one generic error message, and
                // Export returns before any folder or file is created.
                vCon.Open();
            }
            catch
            {
                this.pMessage(true, "Couldn't connect to the database or server.");
                return;
            }

            // Ensures the folder ends in a backslash so names can be appended directly; e.g.
            // "c:\out" becomes "c:\out\", and with CreateSubdirs, tables go to "c:\out\tables\".
            if (!vTgt.EndsWith("\\"))
            {
                vTgt += "\\";
            }

            if (this.ExportTables)
            {
                this.pMessage(false, "Exporting tables...");
                this.pExportTables(vCon, this.CreateSubdirs ? vTgt + "tables\\" : vTgt);
            }

            if (this.ExportStored)
            {
                this.pMessage(false, "Exporting Stored Procedures...");
                // IS_MS_SHIPPED = 0 leaves out objects created by internal SQL Server components.
                // The Schema and NAME columns are the ones pExportHelpText reads.
                this.pExportHelpText("SELECT SCHEMA_NAME(schema_id) AS [Schema], [NAME] FROM sys.procedures WHERE IS_MS_SHIPPED = 0", vCon, this.CreateSubdirs ? vTgt + "stored procedures\\" : vTgt);
            }

            if (this.ExportViews)
            {
                this.pMessage(false, "Exporting Views...");
                this.pExportHelpText("SELECT SCHEMA_NAME(schema_id) AS [Schema], [NAME] FROM sys.views WHERE IS_MS_SHIPPED = 0", vCon, this.CreateSubdirs ? vTgt + "views\\" : vTgt);
            }

            if (this.ExportTriggers)
            {
                this.pMessage(false, "Exporting Triggers...");
                // The empty Schema makes pExportHelpText look up each trigger's schema for the
                // sp_helptext call, while the trigger's file is named without a schema prefix.
                this.pExportHelpText("SELECT '' AS [Schema], [NAME] FROM sys.triggers WHERE IS_MS_SHIPPED = 0", vCon, this.CreateSubdirs ? vTgt + "triggers\\" : vTgt);
            }

            // The export methods catch their own exceptions, so the close and the completion
            // message also follow a kind that failed.
            vCon.Close();
            this.pMessage(false, "Export complete.");
        }

        /// <summary>
        /// Encodes with Encoding.Default and adds nothing, so callers supply every separator and
        /// line break themselves.
        /// </summary>
        private void pWriteFile(System.IO.FileStream parFile, string parLn)
        {
            parFile.Write(System.Text.Encoding.Default.GetBytes(parLn), 0, System.Text.Encoding.Default.GetByteCount(parLn));
        }

        /// <summary>
        /// Writes one .sql file per row of parSql, holding the text that sp_helptext returns for
        /// that object. parSql must return Schema and NAME columns, and an empty Schema asks for a
        /// schema lookup by trigger name.
        /// </summary>
        private void pExportHelpText(string parSql, System.Data.SqlClient.SqlConnection parCon, string parPath)
        {

            System.Data.SqlClient.SqlDataAdapter vProc = new System.Data.SqlClient.SqlDataAdapter(parSql, parCon);
            System.Data.DataTable vData = new System.Data.DataTable();

            // The outer handler ends this kind when folder creation or the list query fails. The
            // inner handler, per object, reports the error and moves on to the next object.
            try
            {
                // Under Mono, MONO_IOMAP maps the backslashes of file paths but not of new folders.
                if (!System.IO.Directory.Exists(parPath))
                {
                    // Backslashes are turned into the platform's separator only here; the file
                    // paths built below keep them.
                    System.IO.Directory.CreateDirectory(parPath.Replace('\\', System.IO.Path.DirectorySeparatorChar));
                }

                // Fill returns the number of rows loaded; with none, only the folder is made.
                if (vProc.Fill(vData) > 0)
                {
                    foreach (System.Data.DataRow vRow in vData.Rows)
                    {

                        string vSchema = vRow["Schema"].ToString();
                        if (vSchema == "")
                        {
                            // Triggers come with an empty schema for their file names, but a bare
                            // name resolves only in the login's default schema: look up the
                            // trigger's own schema.
                            System.Data.SqlClient.SqlCommand vTrg = new System.Data.SqlClient.SqlCommand("SELECT SCHEMA_NAME(o.schema_id) FROM sys.triggers t INNER JOIN sys.objects o ON o.object_id = t.object_id WHERE t.name = @NAME", parCon);
                            vTrg.Parameters.AddWithValue("@NAME", vRow["NAME"].ToString());
                            // Convert.ToString turns a null or DBNull result into an empty string,
                            // so a trigger not found by this lookup is passed to sp_helptext
                            // unqualified.
                            vSchema = System.Convert.ToString(vTrg.ExecuteScalar());
                            vTrg.Dispose();
                        }

                        System.Data.SqlClient.SqlCommand vComm = new System.Data.SqlClient.SqlCommand("EXEC SP_HELPTEXT @OBJNAME", parCon);
                        // Schema-qualified, so each object resolves in its own schema.
                        vComm.Parameters.AddWithValue("@OBJNAME", (vSchema == "" ? "" : vSchema + ".") + vRow["NAME"].ToString());
                        // A connection without MARS allows one open reader at a time. The finally
                        // below closes this reader so the next object's commands can run.
                        System.Data.SqlClient.SqlDataReader vDtr = vComm.ExecuteReader();
                        System.IO.FileStream vSQL = null;
                        try
                        {
                            // The file name uses the row's own Schema, not the looked-up one.
                            // DataRow column lookup ignores case, so "Name" finds NAME. For
                            // example, dbo.GetOrders gives "dbo.GetOrders.sql" and a trigger
                            // trgAudit gives "trgAudit.sql". File.Create replaces any existing
                            // file.
                            vSQL = System.IO.File.Create(parPath + (vRow["Schema"].ToString() == "" ? "" : vRow["Schema"].ToString() + ".") + vRow["Name"].ToString() + ".sql");

                            pMessage(false, "    " + vRow["NAME"].ToString());

                            while (vDtr.Read())
                            {
                                string vLine = vDtr.GetString(0);
                                // Empty rows are skipped; the others are written back to back,
                                // exactly as returned.
                                if (vLine != "")
                                {
                                    this.pWriteFile(vSQL, vLine);
                                }
                            }
                            vSQL.Flush();
                            vSQL.Close();
                        }
                        catch (System.Exception ex)
                        {
                            // Reports the failure for this object only; the loop then goes on with
                            // the next one.
                            pMessage(true, ex.Message);
                        }
                        finally
                        {
                            // Runs after both success and failure. Closing the file again after
                            // the try already closed it has no effect.
                            vDtr.Close();
                            vComm.Dispose();
                            if (vSQL != null)
                                vSQL.Close();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                pMessage(true, ex.Message);
            }
            finally
            {
                vProc.Dispose();
            }
        }

        /// <summary>
        /// Writes one Schema.Name.sql file per table in sys.tables. Each file holds a CREATE TABLE
        /// built from the column query, with the primary key written as a constraint inside it,
        /// followed by a CREATE INDEX statement for each other index. Two parameterized queries run
        /// per table, one after the other, on the shared connection.
        /// </summary>
        private void pExportTables(System.Data.SqlClient.SqlConnection parCon, string parPath)
        {
            System.Text.StringBuilder ColQuery = new System.Text.StringBuilder();

            // Each row is one column line in DEF. An identity int Id with seed 1 and step 1 gives
            // "    [Id] [int] IDENTITY(1,1)  NOT NULL". An nvarchar Name whose max_length is 100
            // bytes is halved to characters and gives "    [Name] [nvarchar] (50) COLLATE
            // <collation> NULL".
            ColQuery.Append(@"SELECT
'    [' + clmns.[NAME] + '] [' + usrt.[name] + ']' + 
(CASE WHEN clmns.is_identity <> 0 THEN ' IDENTITY(' + CAST(ISNULL(ic.seed_value,0) AS VARCHAR) + ',' + CAST(ISNULL(ic.increment_value,0) AS VARCHAR) +') ' ELSE '' END) +
(CASE WHEN clmns.collation_name <> '' THEN ' (' + CAST((CASE WHEN baset.name IN (N'nchar', N'nvarchar') AND clmns.max_length <> -1 THEN clmns.max_length/2 ELSE clmns.max_length END) AS VARCHAR) + ') COLLATE ' + clmns.collation_name ELSE '' END) + ' ' +
(CASE WHEN clmns.is_nullable<>0 THEN 'NULL' ELSE 'NOT NULL' END) +");


            if (this.ExportDefaults)
            {
                // Appended straight after the nullability text: " CONSTRAINT [name] DEFAULT " with
                // names, or " DEFAULT " without, followed by the stored definition. A column with
                // no default constraint gets nothing.
                ColQuery.Append("(CASE WHEN cstr.[name] IS NULL THEN '' ELSE ' ");
                if (this.ExportConstraints)
                    ColQuery.Append("CONSTRAINT [' + cstr.name + '] ");
                ColQuery.Append("DEFAULT ' + cstr.definition ");
                ColQuery.Append("END)");
            }

            // Filtered to one table by the two parameters and ordered by column_id, so columns
            // come out in their declared order.
            ColQuery.Append(@" AS DEF
FROM
sys.tables AS tbl
INNER JOIN sys.all_columns AS clmns ON clmns.object_id=tbl.object_id
LEFT OUTER JOIN sys.computed_columns AS cc ON cc.object_id = clmns.object_id and cc.column_id = clmns.column_id
LEFT OUTER JOIN sys.types AS usrt ON usrt.user_type_id = clmns.user_type_id
LEFT OUTER JOIN sys.types AS baset ON baset.user_type_id = clmns.system_type_id and baset.user_type_id = baset.system_type_id
LEFT OUTER JOIN sys.schemas AS sclmns ON sclmns.schema_id = usrt.schema_id
LEFT OUTER JOIN sys.identity_columns AS ic ON ic.object_id = clmns.object_id and ic.column_id = clmns.column_id
LEFT OUTER JOIN sys.objects AS d ON d.object_id = clmns.default_object_id
LEFT OUTER JOIN sys.objects AS r ON r.object_id = clmns.rule_object_id
LEFT OUTER JOIN sys.xml_schema_collections AS xscclmns ON xscclmns.xml_collection_id = clmns.xml_collection_id
LEFT OUTER JOIN sys.schemas AS s2clmns ON s2clmns.schema_id = xscclmns.schema_id
LEFT OUTER JOIN sys.default_constraints AS cstr ON cstr.object_id=clmns.default_object_id
WHERE
(tbl.name=@TABLENAME and SCHEMA_NAME(tbl.schema_id)=@SCHEMANAME)
ORDER BY
tbl.schema_id ASC,tbl.name ASC,clmns.column_id ASC");

            // Returns one row per index key column: primary key rows first, then by index name and
            // key position. The loop below reads the columns by position (1 index name, 2
            // type_desc, 3 column, 4 primary flag, 5 ASC/DESC, 7 UNIQUE), so reordering the select
            // list changes its output.
            string IndexQuery = @"SELECT
TB.[name] AS TABLENAME, 
IX.[name] AS INDEXNAME, 
IX.type_desc AS CLUST, 
TC.[NAME] AS COLNAME, 
IX.IS_PRIMARY_KEY AS [PRIMARY],
CASE WHEN IC.IS_DESCENDING_KEY<>0 THEN 'DESC' ELSE 'ASC' END AS ASCDESC,
CASE WHEN IX.IGNORE_DUP_KEY<>0 THEN 'ON' ELSE 'OFF' END AS INGOREDUP,
CASE WHEN IX.IS_UNIQUE_CONSTRAINT<>0 THEN 'UNIQUE' ELSE '' END AS [UNIQUE],
CASE WHEN IX.IS_PADDED<>0 THEN 'ON' ELSE 'OFF' END AS [PADDED]
FROM SYS.indexes IX
INNER JOIN SYS.tables TB 
	ON IX.OBJECT_ID=TB.OBJECT_ID
INNER JOIN SYS.index_columns IC 
	ON IC.index_id=IX.index_id AND IC.OBJECT_ID=TB.OBJECT_ID
INNER JOIN SYS.COLUMNS TC 
	ON IC.COLUMN_ID=TC.COLUMN_ID AND TB.OBJECT_ID=TC.OBJECT_ID
WHERE TB.[NAME]=@TABLENAME and SCHEMA_NAME(TB.schema_id)=@SCHEMANAME
ORDER BY TB.[NAME], IX.IS_PRIMARY_KEY DESC, IX.[NAME], IC.KEY_ORDINAL
";

            // Lists every table in sys.tables, with no IS_MS_SHIPPED filter, ordered by schema and
            // name.
            System.Data.SqlClient.SqlDataAdapter vTab = new System.Data.SqlClient.SqlDataAdapter("SELECT SCHEMA_NAME(schema_id) AS [Schema], [Name] FROM sys.tables ORDER BY schema_id, name", parCon);
            System.Data.DataTable vData = new System.Data.DataTable();
            // Declared out here so that the finally below closes the file and the reader of a table
            // whose export throws.
            System.IO.FileStream vSQL = null;
            System.Data.SqlClient.SqlDataReader vCol = null;

            // A single handler wraps the whole loop, so an exception on one table is reported and
            // ends the export of every table after it.
            try
            {

                    vTab.Fill(vData);
                    if (!System.IO.Directory.Exists(parPath))
                    {
                        System.IO.Directory.CreateDirectory(parPath.Replace('\\', System.IO.Path.DirectorySeparatorChar));
                    }

                    foreach (System.Data.DataRow vRow in vData.Rows)
                    {
                        // A new command is built per table, since each one carries its own
                        // parameter values.
                        System.Data.SqlClient.SqlCommand vComm = new System.Data.SqlClient.SqlCommand(ColQuery.ToString(), parCon);
                        vComm.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
                            new System.Data.SqlClient.SqlParameter("TABLENAME", vRow["Name"].ToString()) , 
                            new System.Data.SqlClient.SqlParameter("SCHEMANAME", vRow["Schema"].ToString()) 
                            });

                        pMessage(false, "    " + vRow["NAME"].ToString());

                        // Always schema-qualified, e.g. "dbo.Orders.sql"; File.Create replaces any
                        // existing file.
                        vSQL = System.IO.File.Create(parPath + vRow["Schema"].ToString()+"."+vRow["Name"].ToString() + ".sql");

                        pWriteFile(vSQL, string.Format("CREATE TABLE [{0}].[{1}] (\r\n", vRow["Schema"], vRow["Name"]));

                        vCol = vComm.ExecuteReader();
                        // A comma and line break go before every column except the first, so the
                        // last column line ends bare and the primary key clause can add its own
                        // separator.
                        bool vFirst = true;
                        while (vCol.Read())
                        {
                            if (vFirst)
                                vFirst = false;
                            else
                                pWriteFile(vSQL, ",\r\n");
                            pWriteFile(vSQL, vCol.GetString(0));
                        }
                        // Closed before the index query runs, since the connection holds one open
                        // reader at a time.
                        vCol.Close();
                        vCol.Dispose();
                        vComm.Dispose();

                        vComm = new System.Data.SqlClient.SqlCommand(IndexQuery, parCon);
                        vComm.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
                            new System.Data.SqlClient.SqlParameter("TABLENAME", vRow["Name"].ToString()) , 
                            new System.Data.SqlClient.SqlParameter("SCHEMANAME", vRow["Schema"].ToString()) 
                            });
                        vCol = vComm.ExecuteReader();
                        // True while a PRIMARY KEY column list is open and still needs its closing
                        // parenthesis.
                        bool vIx = false;
                        // Index name of the previous row; a change marks the first column of a new
                        // index.
                        string vCi = "";
                        // Example: rows (PK_T, CLUSTERED, Id, primary) then (IX_T_Name,
                        // NONCLUSTERED, Name) first write ",\r\n    CONSTRAINT [PK_T] PRIMARY KEY
                        // CLUSTERED\r\n    (" and "[Id] ASC". They then close the key list and the
                        // CREATE TABLE, open "CREATE NONCLUSTERED INDEX [IX_T_Name] ON [dbo].[T]"
                        // with "[Name] ASC", and the ")" after the loop closes that index.
                        while (vCol.Read())
                        {
                            if (vCi == vCol.GetString(1))
                                pWriteFile(vSQL, ",");
                            if (vCol.GetSqlBoolean(4).IsTrue)
                            {
                                if (vCi != vCol.GetString(1))
                                {
                                    pWriteFile(vSQL, ",\r\n");
                                    pWriteFile(vSQL, "    CONSTRAINT [" + vCol.GetString(1) + "] PRIMARY KEY " + vCol.GetString(2) + "\r\n");
                                    pWriteFile(vSQL, "    (");
                                    vIx = true;
                                }
                            }
                            else
                            { //index
                                if (vIx)
                                {
                                    vIx = false;
                                    pWriteFile(vSQL, "\r\n    )");
                                }
                                // The first non-PK index closes the CREATE TABLE and starts a
                                // CREATE [UNIQUE] INDEX; type_desc supplies CLUSTERED or NONCLUSTERED.
                                if (vCi != vCol.GetString(1))
                                {
                                    // Closes whatever statement is open: the CREATE TABLE for the
                                    // first such index, or the previous CREATE INDEX after that.
                                    pWriteFile(vSQL, "\r\n)\r\n");
                                    pWriteFile(vSQL, "\r\nCREATE " + (vCol.GetString(7) == "" ? "" : vCol.GetString(7) + " ") + vCol.GetString(2) + " INDEX [" + vCol.GetString(1) + "] ON [" + vRow["Schema"].ToString() + "].[" + vRow["Name"].ToString() + "]\r\n(");
                                }
                            }
                            // Every row, primary key or index, adds its column with ASC or DESC on
                            // a new line.
                            pWriteFile(vSQL, "\r\n    [" + vCol.GetString(3) + "] " + vCol.GetString(5));

                            vCi = vCol.GetString(1);
                        }
                        // If the primary key was the last index read, its column list is still
                        // open here.
                        if (vIx)
                        {
                            pWriteFile(vSQL, "\r\n    )");
                        }

                        vCol.Close();
                        vCol.Dispose();

                        // Closes the last open statement: the CREATE TABLE when there was no other
                        // index, otherwise the last CREATE INDEX.
                        pWriteFile(vSQL, "\r\n)\r\n");
                        vSQL.Flush();
                        vSQL.Close();
                        vComm.Dispose();
                    }
            }
            catch (System.Exception e)
            {
                pMessage(true, e.Message);
            }
            finally
            {
                // After a throw, releases the current table's reader and file. On the normal path
                // both are already closed, and closing them again does nothing.
                if (vCol != null)
                    vCol.Close();
                if (vSQL != null)
                    vSQL.Close();
                vTab.Dispose();
            }
        }
    }
}
