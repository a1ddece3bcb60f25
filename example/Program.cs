/*
 * Runs a demonstration against a throwaway database: it creates the schema, saves two work
 * packages and two measurements, links them, then deletes one work package and one measurement.
 * After each step it prints the alcPMnmtxIds link rows. The helpers build the change-tracked
 * DataTables that the Save methods take, and read results back through fresh Datastore
 * connections.
 */
using System;
using System.Data;
using System.Linq;
using evtaFen;
using ILVSLib.Datastores;

public static class Program
{
    public static void Main()
    {
        DatastoreSpec spec = new DatastoreSpec { FileName = System.IO.Path.GetTempFileName() };
        ralnedexProjectsHostServices host = new ralnedexProjectsHostServices(spec) { ProjGID = Guid.NewGuid() };
        host.CreateDB();
        string proj = host.ProjGID.ToString();
        host.SaveWBS(Guid.Empty, Table("WPGID,WPProjGID", "wp1", proj, "wp2", proj), null, null);
        host.SaveMsrmnts(Guid.Empty, Table("MSRMNTGID,MSRMNTProjGID,ObjCode", "m1", proj, "A1", "m2", proj, "A2"), null, null);
        Console.WriteLine("Saved: " + Links(spec));
        host.SaveMeasurementWPs(Guid.Empty, Table("MSRMNTGID,WPGID", "m1", "wp1", "m1", "wp2", "m2", "wp2"), null, null);
        Console.WriteLine("Assigned: " + Links(spec));
        // The deleted row keeps only its original WPGID and WPProjGID values, which are the values
        // the delete statement binds.
        host.SaveWBS(Guid.Empty, Deleted(Table("WPGID,WPProjGID", "wp2", proj)), null, null);
        Console.WriteLine("wp2 deleted: " + Links(spec));
        // m1 was the first measurement saved into a fresh table, so SQLite's integer key gave it
        // MSRMNTId 1. Loading the stored row supplies that id, which a hand-built table would
        // lack.
        host.SaveMsrmnts(Guid.Empty, Deleted(Query(spec, "Select * From alcPMMeasurements Where MSRMNTId = 1")), null, null);
        Console.WriteLine("m1 deleted: " + Links(spec));
    }
    public static DataTable Table(string columns, params string[] values)
    {
        DataTable dt = new DataTable();
        foreach (string column in columns.Split(','))
            dt.Columns.Add(column);
        // Each row takes the next Columns.Count values. A values array that is not a whole
        // multiple of the column count makes the last range overrun and throw.
        for (int i = 0; i < values.Length; i += dt.Columns.Count)
            dt.Rows.Add(values[i..(i + dt.Columns.Count)]);
        return dt;
    }
    public static DataTable Deleted(DataTable dt)
    {
        // AcceptChanges turns Added rows into Unchanged ones first. Deleting an Added row would
        // drop it from the table instead of leaving a Deleted row whose original values UpdateDB
        // can bind.
        dt.AcceptChanges();
        foreach (DataRow row in dt.Rows)
            row.Delete();
        return dt;
    }
    public static DataTable Query(DatastoreSpec spec, string sql)
    {
        DataTable dt = new DataTable();
        // Each call opens its own connection on the same file, so it sees what the host has
        // written.
        new Datastore(spec).FillDataTable(null, dt, sql);
        return dt;
    }
    /// <summary>
    /// SQLite's || joins each pair as MsrmntId/WPId, giving for example "1/0 1/1". An empty link
    /// table gives an empty string.
    /// </summary>
    public static string Links(DatastoreSpec spec) => String.Join(" ", Query(spec, "Select MsrmntId || '/' || WPId From alcPMnmtxIds Order By MsrmntId, WPId").Rows.Cast<DataRow>().Select(r => r[0]));
}
