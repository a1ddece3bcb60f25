/*
 * Keeps the link table alcPMnmtxIds, which pairs measurement ids with work package ids, in step
 * with changes to measurements and work packages. On database creation it also runs an extra
 * script taken from the assembly's resources. SaveMsrmnts writes measurement rows through
 * UpdateDB, and its RowUpdatedMeasurements callback adds or removes link rows for each inserted or
 * deleted measurement. RowUpdatingMeasurementWPs turns row GIDs into integer ids within the
 * current project and adds or removes the matching pair. Every query here gets the caller's txn.
 */
using HostServices;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Resources;
using System.Reflection;
using ILVSLib.Datastores;
using ILVSLib;
using exnServerHost;

namespace evtaFen
{
    public class ralnedexProjectsHostServices : exnServerProjectsHostServices
    {
        public ralnedexProjectsHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }
        protected override ApplicationMode AppMode => ApplicationMode.Task;
        protected override void DBCreated(Datastore dstr)
        {
            base.DBCreated(dstr);
            // Runs after base.DBCreated, so the resource script can use whatever the base step has
            // created.
            ResourceManager rm = new ResourceManager("evtaFen.ralnedexResources", Assembly.GetExecutingAssembly());
            dstr.ExecMultipleScripts((string)rm.GetObject("RalnedexProjectsDB"));
        }
        /// <summary>
        /// Doubles single quotes so a value can sit inside a '...' SQL literal; for example a'b
        /// becomes a''b.
        /// </summary>
        private static string SqlQuote(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }
        protected override void RowUpdatingMeasurementWPs(System.Data.Common.RowUpdatingEventArgs e, object txn)
        {
            base.RowUpdatingMeasurementWPs(e, txn);
            if ((e.StatementType == StatementType.Insert) || (e.StatementType == StatementType.Delete))
            {
                // Inserted rows hold their values as current and deleted rows only original ones, so
                // the version follows the statement type.
                DataRowVersion rowVer = (e.StatementType == StatementType.Insert) ? DataRowVersion.Current : DataRowVersion.Original;
                DataTable dt = new DataTable("temp");
                this.Datastore.FillDataTable(txn, dt, String.Format("Select MSRMNTId From alcPMMeasurements Where (MSRMNTGID = '{0}') and (MSRMNTProjGID = '{1}')", SqlQuote(e.Row["MSRMNTGID", rowVer]), SqlQuote(this.ProjGID)));
                // If the measurement GID matches no row or several rows in this project, no link
                // row is changed.
                if (dt.Rows.Count == 1)
                {
                    int msrmntId = (int)dt.Rows[0]["MSRMNTId"];
                    dt = new DataTable("temp");
                    this.Datastore.FillDataTable(txn, dt, String.Format("Select ObjId From alcTMTrees Where (ObjGID = '{0}') and (ObjTreeRootGID = '{1}')", SqlQuote(e.Row["WPGID", rowVer]), SqlQuote(this.ProjGID)));
                    // The work package GID must match exactly one tree node under this project's
                    // root.
                    if (dt.Rows.Count != 1)
                        ilLIB.MessageExceptionRsrc("MeasurementWorkItemNotFound");
                    int wpId = (int)dt.Rows[0]["ObjId"];
                    string cmd;
                    if (e.StatementType == StatementType.Insert)
                        cmd = String.Format("Insert Into alcPMnmtxIds (MsrmntId,WPId) Values ({0},{1}) ", msrmntId, wpId);
                    else
                        cmd = String.Format("Delete From alcPMnmtxIds Where (WPId = {0}) and (MsrmntId = {1})", wpId, msrmntId);
                    this.Datastore.ExecScript(cmd, null, null, txn);
                }
            }
        }
        protected override void RowUpdatingWBS(System.Data.Common.RowUpdatingEventArgs e, object txn)
        {
            // Link rows are removed before the base handler runs; those of a work package not found
            // exactly once in this project are left alone.
            if (e.StatementType == StatementType.Delete)
            {
                DataTable dt = new DataTable("temp");
                this.Datastore.FillDataTable(txn, dt, String.Format("Select ObjId From alcTMTrees Where (ObjGID = '{0}') and (ObjTreeRootGID = '{1}')", SqlQuote(e.Row["WPGID", DataRowVersion.Original]), SqlQuote(this.ProjGID)));
                if (dt.Rows.Count == 1)
                {
                    // Removes the work package's links to all measurements, not just one.
                    string cmd = String.Format("Delete From alcPMnmtxIds Where WPId = {0}", dt.Rows[0]["ObjId"]);
                    this.Datastore.ExecScript(cmd, null, null, txn);
                }
            }
            base.RowUpdatingWBS(e, txn);
        }
        protected void RowUpdatedMeasurements(System.Data.Common.RowUpdatedEventArgs e, object txn)
        {
            if (e.StatementType == StatementType.Insert)
            {
                // Reads the new identity that SaveMsrmnts has the first command store through
                // SCOPE_IDENTITY.
                int msrmntId = (int)((SqlCommand)e.Command).Parameters["@MSRMNTId_Out"].Value;
                // The row gets WPId 0; the delete branch below removes all rows of the
                // measurement, this one included.
                string cmd = String.Format("Insert Into alcPMnmtxIds (MsrmntId,WPId) Values ({0},0) ", msrmntId);
                this.Datastore.ExecScript(cmd, null, null, txn);
            }
            else if (e.StatementType == StatementType.Delete)
            {
                // Deleted rows keep only original values, so the id is read from that version.
                string cmd = String.Format("Delete From alcPMnmtxIds Where MsrmntId = {0}", e.Row["MSRMNTId", DataRowVersion.Original]);
                this.Datastore.ExecScript(cmd, null, null, txn);
            }
        }
        public override void SaveMsrmnts(Guid operationId, DataTable dt, object prms, object txn)
        {
            string[] cmds = this.Datastore.GetCommands(dt, "alcPMMeasurements", "MSRMNTGID,MSRMNTProjGID", "ExcludeFields=" + this.TMTreesExTableFields(txn), "");
            // The appended select fills @MSRMNTId_Out, which RowUpdatedMeasurements reads after
            // each insert; without it, that read has no new id.
            cmds[0] = cmds[0] + "; Select @MSRMNTId_Out = SCOPE_IDENTITY()";
            this.Datastore.UpdateDB(dt, "alcPMMeasurements", cmds, txn, this.RowUpdatingTreeEx, this.RowUpdatedMeasurements);
        }
    }
}
