/*
 * Checks how the host keeps the alcPMnmtxIds link rows in step as measurements, work packages and
 * their assignments are saved and deleted. xUnit builds a new instance for each test, so the
 * constructor gives every test its own temporary database and project GUID, holding one work
 * package "wp" and one measurement "m". Expected links are compared as MsrmntId/WPId strings from
 * Program's Links helper.
 */
using System;
using evtaFen;
using ILVSLib.Datastores;
using Xunit;
using static Program;

public class HostServicesTests
{
    private readonly DatastoreSpec spec = new DatastoreSpec { FileName = System.IO.Path.GetTempFileName() };
    private readonly ralnedexProjectsHostServices host;
    private readonly string proj = Guid.NewGuid().ToString();
    public HostServicesTests()
    {
        this.host = new ralnedexProjectsHostServices(this.spec) { ProjGID = Guid.Parse(this.proj) };
        this.host.CreateDB();
        this.host.SaveWBS(Guid.Empty, Table("WPGID,WPProjGID", "wp", this.proj), null, null);
        this.host.SaveMsrmnts(Guid.Empty, Table("MSRMNTGID,MSRMNTProjGID,ObjCode", "m", this.proj, "A1"), null, null);
    }
    private void Assign(string msrmnt, string wp) => this.host.SaveMeasurementWPs(Guid.Empty, Table("MSRMNTGID,WPGID", msrmnt, wp), null, null);
    [Fact]
    public void SaveMsrmntsLinksNewAndUnlinksDeleted()
    {
        // Before any assignment, the saved measurement (MSRMNTId 1) already has a link row with
        // WPId 0.
        Assert.Equal("1/0", Links(this.spec));
        this.host.SaveMsrmnts(Guid.Empty, Deleted(Query(this.spec, "Select * From alcPMMeasurements")), null, null);
        Assert.Equal("", Links(this.spec));
    }
    [Fact]
    public void SaveMeasurementWPsLinksAddedAndUnlinksRemoved()
    {
        this.Assign("m", "wp");
        // "wp" was the first alcTMTrees row, and its link appears as WPId 1 beside the 0 row.
        Assert.Equal("1/0 1/1", Links(this.spec));
        this.host.SaveMeasurementWPs(Guid.Empty, Deleted(Table("MSRMNTGID,WPGID", "m", "wp")), null, null);
        Assert.Equal("1/0", Links(this.spec));
    }
    [Fact]
    public void SaveWBSUnlinksDeletedAndLeavesUnknown()
    {
        this.Assign("m", "wp");
        // "other" was never saved, so its delete matches nothing. The test expects no error, and
        // only the wp link to go.
        this.host.SaveWBS(Guid.Empty, Deleted(Table("WPGID,WPProjGID", "other", this.proj, "wp", this.proj)), null, null);
        Assert.Equal("1/0", Links(this.spec));
    }
    [Fact]
    public void UnknownWorkPackageRaisesAndUnknownMeasurementIsSkipped()
    {
        // Assert.Throws matches the exact type, and the stub's MessageExceptionRsrc throws a plain
        // Exception whose message is the resource key.
        Assert.Equal("MeasurementWorkItemNotFound", Assert.Throws<Exception>(() => this.Assign("m", "other")).Message);
        // An unknown measurement is passed over: there is no exception and no new link row.
        this.Assign("other", "other");
        Assert.Equal("1/0", Links(this.spec));
    }
}
