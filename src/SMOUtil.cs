/*
 * Generates SQL scripts for every database returned by Common.GetDBNames, writing them under a
 * per-database folder in the temp directory named from the database name and the current
 * timestamp. ScriptDBs writes schema scripts for user tables, stored procedures, views and
 * user-defined functions, with one subfolder per object type under Schema. ScriptTableData writes
 * data scripts for user tables under Data\Tables. Both connect through SMO using the
 * ApplicationServices connection string and skip system objects. Each creates its target folders
 * through CreateTempDir before writing and reports every scripted object through Log.Msg.
 */
using System;
using System.Collections.Specialized; 
using System.Configuration;
using System.Data;
using Microsoft.Data.SqlClient;
using System.IO;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Windows.Forms;
using System.Xml.XPath;
using System.DirectoryServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Security;

namespace BLL
{
    public static class SMOUtil
    {
        public static void ScriptDBs()
        {
            using (DataTable tableDB = Common.GetDBNames())
            {
                foreach (DataRow rowDB in tableDB.Rows)
                {
                    ScriptDB(rowDB[0].ToString()); //Backup/Scripts/DBName_Schema
                }
            }
        }

        public static void ScriptTableData()
        {
            using (DataTable tableDB = Common.GetDBNames())
            {
                foreach (DataRow rowDB in tableDB.Rows)
                {
                    ScriptTables(rowDB[0].ToString()); //Backup/Scripts/DBName_Data
                }
            }
        }

        private static void ScriptDB(string DB)
        {
            // The folder is temp dir + database name + timestamp + "\Schema". For example,
            // database "Sales" with stamp S gives <temp>SalesS\Schema. ScriptTables builds the
            // matching "\Data" path, so schema and data share one parent folder only when both
            // calls see the same timestamp.
            string pathSchema = Common.GetTempDir() + DB + Common.GetTimeStamp() + @"\Schema";
            // The ApplicationServices entry must exist in the application's connection strings;
            // the using block disposes the connection once scripting ends or throws.
            SqlConnection objConn = new SqlConnection(ConfigurationManager.ConnectionStrings["ApplicationServices"].ToString());

            using (objConn)
            {
                Server server = new Server(new ServerConnection(objConn));
                server.ConnectionContext.Connect();

                Database dbSchema = server.Databases[DB];
                ScriptingOptions scriptopt = new ScriptingOptions();
                scriptopt.ScriptDrops = true;
                scriptopt.IncludeIfNotExists = true;

                //Tables
                CreateTempDir(pathSchema, "Tables");                
                // Each user table gets its own file, named from the table object's string form.
                // Every batch returned by t.Script() is appended to it, followed by GO, so the
                // file can be executed batch by batch.
                foreach (Table t in dbSchema.Tables)
                {
                    if (t.IsSystemObject == false)
                    {
                        StringCollection TableSchema = dbSchema.Script(scriptopt);
                        TableSchema = t.Script();
                        foreach (string strTbl in TableSchema)
                        {
                            // The writer opens in append mode and is closed after each batch, so
                            // rerunning with the same timestamp adds to existing files rather than
                            // replacing them.
                            StreamWriter tableWriter = new StreamWriter(string.Format(@"{0}\Tables\{1}.sql", pathSchema, t), true);                            
                            tableWriter.WriteLine(strTbl);
                            tableWriter.WriteLine("GO");
                            tableWriter.Close();
                        }
                        Log.Msg(string.Format("Script Schema Table {0} success", t), false);
                    }
                }

                //Stored Procedures
                CreateTempDir(pathSchema, "StoredProcedures");
                // Stored procedures, views and functions follow the same pattern as tables, each
                // in its own subfolder created just before its loop.
                foreach (StoredProcedure sp in dbSchema.StoredProcedures)
                {
                    if (sp.IsSystemObject == false)
                    {
                        StringCollection spSchema = dbSchema.Script(scriptopt);
                        spSchema = sp.Script();
                        foreach (string strSP in spSchema)
                        {
                            StreamWriter spWriter = new StreamWriter(string.Format(@"{0}\StoredProcedures\{1}.sql", pathSchema, sp), true);
                            spWriter.WriteLine(strSP);
                            spWriter.WriteLine("GO");
                            spWriter.Close();
                        }
                         Log.Msg(string.Format("Script Schema Stored Procedure {0} success", sp), false);
                    }
                }

                //Views
                CreateTempDir(pathSchema, "Views");                
                // View is fully qualified because System.Windows.Forms, also imported here,
                // declares its own View type.
                foreach (Microsoft.SqlServer.Management.Smo.View v in dbSchema.Views)
                {
                    if (v.IsSystemObject == false)
                    {
                        StringCollection viewSchema = dbSchema.Script(scriptopt);
                        viewSchema = v.Script();
                        foreach (string strView in viewSchema)
                        {
                            StreamWriter viewWriter = new StreamWriter(string.Format(@"{0}\Views\{1}.sql", pathSchema, v), true);
                            viewWriter.WriteLine(strView);
                            viewWriter.WriteLine("GO");
                            viewWriter.Close();
                        }
                        Log.Msg(string.Format("Script Schema View {0} success", v), false);
                    }
                }

                //User Defined Functions
                CreateTempDir(pathSchema, "UserDefinedFunctions");
                foreach (UserDefinedFunction udf in dbSchema.UserDefinedFunctions)
                {
                    if (udf.IsSystemObject == false)
                    {
                        StringCollection udfSchema = dbSchema.Script(scriptopt);
                        udfSchema = udf.Script();
                        foreach (string strUDF in udfSchema)
                        {
                            StreamWriter udfWriter = new StreamWriter(string.Format(@"{0}\UserDefinedFunctions\{1}.sql", pathSchema, udf), true);
                            udfWriter.WriteLine(strUDF);
                            udfWriter.WriteLine("GO");
                            udfWriter.Close();
                        }
                        Log.Msg(string.Format("Script Schema User Defined Function {0} success", udf), false);
                    }
                }
                objConn.Close();
            }
        }

        private static void ScriptTables(string DB)
        {
            string pathData = Common.GetTempDir() + DB + Common.GetTimeStamp() + @"\Data";
            CreateTempDir(pathData, "Tables");                       

            SqlConnection objConn = new SqlConnection(ConfigurationManager.ConnectionStrings["ApplicationServices"].ToString());

            using (objConn)
            {
                Server server = new Server(new ServerConnection(objConn));
                server.ConnectionContext.Connect();

                Database dbData = server.Databases[DB];
                ScriptingOptions scriptOpt = new ScriptingOptions();
                // Data is on and schema is off, so the scripts carry the table rows rather than
                // CREATE statements. AppendToFile adds to an existing file instead of overwriting
                // it.
                scriptOpt.ScriptData = true;
                scriptOpt.ScriptDrops = false;
                scriptOpt.EnforceScriptingOptions = true;
                scriptOpt.ScriptSchema = false;
                scriptOpt.IncludeHeaders = true;
                scriptOpt.AppendToFile = true;
                scriptOpt.Indexes = true;
                scriptOpt.WithDependencies = true;

                string fileName = "";
       
                foreach (Table table in dbData.Tables)
                {                    
                    if (table.IsSystemObject == false)
                    {
                        // The one options object is reused across iterations, and FileName is
                        // reset per table, so each table's output goes to its own file.
                        fileName = pathData + @"\\Tables\\" + table + ".sql";
                        scriptOpt.FileName = fileName;
                        table.EnumScript(scriptOpt);
                        Log.Msg(string.Format("Script Data Table {0} success", table), false);
                    }
                }

                objConn.Close();
            }
        }

        /// <summary>
        /// Builds path\DBObject\ and creates it when missing; Directory.CreateDirectory also
        /// creates any missing parent folders, so the timestamped root needs no separate step. A
        /// creation error is logged and not rethrown, so the caller continues and fails later when
        /// it opens a file in that folder.
        /// </summary>
        private static void CreateTempDir(string path, string DBObject)
        {
            if (Directory.Exists(path + @"\" + DBObject + @"\") == false)
            {
                try
                {
                    Directory.CreateDirectory(path + @"\" + DBObject + @"\");
                }
                catch (Exception ex)
                {
                    Log.Msg(ex.ToString(), true);
                }
            }
        }
    }
}
