// Stand-ins for the host (exnServerHost) and its libraries (HostServices, ILVSLib); SQLite stands in for SQL Server.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.Data.Sqlite;
using ILVSLib.Datastores;
using HostServices;

namespace HostServices
{
    public enum ApplicationMode { Task }
}
namespace ILVSLib
{
    public static class ilLIB
    {
        public static void MessageExceptionRsrc(string key) => throw new Exception(key);
    }
}
namespace ILVSLib.Datastores
{
    public class DatastoreSpec
    {
        public string FileName;
    }
    public class Datastore
    {
        private readonly SqliteConnection connection;
        public Datastore(DatastoreSpec spec)
        {
            this.connection = new SqliteConnection("Data Source=" + spec.FileName);
            this.connection.Open();
        }
        private SqliteCommand Command(string sql, object txn) => new SqliteCommand(sql, this.connection, (SqliteTransaction)txn);
        public void ExecScript(string script, object x, object y, object txn) => this.Command(script, txn).ExecuteNonQuery();
        public void ExecMultipleScripts(string script) => this.ExecScript(script, null, null, null);
        public void FillDataTable(object txn, DataTable dt, string sql)
        {
            using SqliteDataReader reader = this.Command(sql, txn).ExecuteReader();
            for (int i = 0; i < reader.FieldCount; i++)
                dt.Columns.Add(reader.GetName(i), reader.GetFieldType(i) == typeof(long) ? typeof(int) : reader.GetFieldType(i));
            while (reader.Read())
                dt.LoadDataRow(Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue).ToArray(), true);
        }
        public string[] GetCommands(DataTable dt, string table, string keyFields, string options, string extra)
        {
            string[] excluded = options.Split("ExcludeFields=")[^1].Split(',');
            string[] columns = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).Where(c => !excluded.Contains(c)).ToArray();
            string where = String.Join(" and ", keyFields.Split(',').Select(k => String.Format("{0} = @{0}", k)));
            return new[]
            {
                String.Format("Insert Into {0} ({1}) Values (@{2})", table, String.Join(",", columns), String.Join(",@", columns)),
                String.Format("Update {0} Set {1} Where {2}", table, String.Join(",", columns.Select(c => String.Format("{0} = @{0}", c))), where),
                String.Format("Delete From {0} Where {1}", table, where)
            };
        }
        public void UpdateDB(DataTable dt, string table, string[] cmds, object txn, Action<RowUpdatingEventArgs, object> rowUpdating, Action<RowUpdatedEventArgs, object> rowUpdated)
        {
            foreach (DataRow row in dt.Rows.Cast<DataRow>().ToArray())
            {
                int kind = Array.IndexOf(new[] { DataRowState.Added, DataRowState.Modified, DataRowState.Deleted }, row.RowState);
                if (kind < 0)
                    continue;
                string text = cmds[kind];
                SqlCommand cmd = new SqlCommand(text);
                rowUpdating(new RowUpdatingEventArgs(row, cmd, (StatementType)(kind + 1), new DataTableMapping()), txn);
                if (text != null)
                {
                    string[] batch = text.Split("; Select ");
                    SqliteCommand statement = this.Command(batch[0], txn);
                    foreach (DataColumn c in dt.Columns)
                        statement.Parameters.AddWithValue("@" + c.ColumnName, row[c, kind == 2 ? DataRowVersion.Original : DataRowVersion.Current]);
                    statement.ExecuteNonQuery();
                    if (batch.Length > 1)
                        cmd.Parameters.Add(new SqlParameter(batch[1].Split(' ')[0], Convert.ToInt32(this.Command("Select last_insert_rowid()", txn).ExecuteScalar())) { Direction = ParameterDirection.Output });
                }
                rowUpdated?.Invoke(new RowUpdatedEventArgs(row, cmd, (StatementType)(kind + 1), new DataTableMapping()), txn);
                row.AcceptChanges();
            }
        }
    }
}
namespace exnServerHost
{
    public abstract class exnServerProjectsHostServices
    {
        protected exnServerProjectsHostServices(DatastoreSpec dsSpec) => this.Datastore = new Datastore(dsSpec);
        protected Datastore Datastore { get; }
        public Guid ProjGID { get; set; }
        protected abstract ApplicationMode AppMode { get; }
        public void CreateDB() => this.DBCreated(this.Datastore);
        protected virtual void DBCreated(Datastore dstr) => dstr.ExecMultipleScripts("Create Table alcPMMeasurements (MSRMNTId integer Primary Key, MSRMNTGID, MSRMNTProjGID, MSRMNTName); Create Table alcTMTrees (ObjId integer Primary Key, ObjGID, ObjTreeRootGID); Create Table alcTMTreesEx (ObjCode)");
        protected string TMTreesExTableFields(object txn)
        {
            DataTable dt = new DataTable();
            this.Datastore.FillDataTable(txn, dt, "Select group_concat(name) From pragma_table_info('alcTMTreesEx')");
            return (string)dt.Rows[0][0];
        }
        protected void RowUpdatingTreeEx(RowUpdatingEventArgs e, object txn) { }
        protected virtual void RowUpdatingMeasurementWPs(RowUpdatingEventArgs e, object txn) { }
        protected virtual void RowUpdatingWBS(RowUpdatingEventArgs e, object txn) { }
        public abstract void SaveMsrmnts(Guid operationId, DataTable dt, object prms, object txn);
        public void SaveMeasurementWPs(Guid operationId, DataTable dt, object prms, object txn) => this.Datastore.UpdateDB(dt, "alcPMMeasurementWPs", new string[3], txn, this.RowUpdatingMeasurementWPs, null);
        public void SaveWBS(Guid operationId, DataTable dt, object prms, object txn) => this.Datastore.UpdateDB(dt, "alcTMTrees", new[] { "Insert Into alcTMTrees (ObjGID,ObjTreeRootGID) Values (@WPGID,@WPProjGID)", null, "Delete From alcTMTrees Where ObjGID = @WPGID and ObjTreeRootGID = @WPProjGID" }, txn, this.RowUpdatingWBS, null);
    }
}
