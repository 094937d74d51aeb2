/*
 * Tests how security posture sections are built from raw system values. Values or rows that cannot
 * be read are dropped, or they turn a section into a failed or unsupported outcome instead of
 * throwing.
 */
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Tests.Shared;

public class SecurityPostureTests
{
    [Fact]
    public void AntivirusRowsWithoutStateAreDroppedNotFatal()
    {
        // Sixteen rows: one complete, one with a name but no state, one with a state but no name,
        // one empty, and twelve long names with leading spaces. Rows without a state are dropped,
        // a missing name becomes empty, names are trimmed and capped at MaxProductNameLength,
        // input order is kept, and the list holds MaxProducts entries.
        var rows = new (string?, int?)[] { ("Defender", 397568), ("Half-registered AV", null), (null, 266240), (null, null) }
            .Concat(Enumerable.Range(0, 12).Select(i => ((string?)("  AV " + i + new string('x', 200)), (int?)i)));

        var posture = SecurityPostures.AntivirusProducts(rows);

        Assert.Equal("ok", posture.Outcome);
        Assert.Equal(SecurityPostures.MaxProducts, posture.Products.Count);
        Assert.Equal(new AntivirusProduct("Defender", 397568), posture.Products[0]);
        Assert.Equal(new AntivirusProduct("", 266240), posture.Products[1]);
        Assert.All(posture.Products, p => Assert.True(p.Name.Length <= SecurityPostures.MaxProductNameLength));
        Assert.StartsWith("AV 0", posture.Products[2].Name);
    }

    [Theory]
    [InlineData(unchecked((int)0x8004100E), "unsupported")]
    [InlineData(unchecked((int)0x80070005), "failed")]
    public void ReadFailuresAreUnsupportedOnlyForAbsentFeatures(int code, string outcome)
    {
        // Only the first code counts as an absent feature and the other as a failure; both keep
        // the code formatted as hex.
        var failure = SecurityPostures.DefenderFailure(code);
        Assert.Equal(outcome, failure.Outcome);
        Assert.Equal(WindowsUpdatesReports.FormatHResult(code), failure.ErrorCode);
    }

    [Fact]
    public void SectionsFailOrDegradeOnUnreadableValues()
    {
        // The build must parse as an integer after trimming, so " 19045 " works and "19,045"
        // fails; the UBR must be a non-negative whole number, so -1 and 2.5 fail.
        Assert.Equal(("ok", (int?)19045, (int?)3803), Os(" 19045 ", 3803L));
        Assert.Equal("failed", Os("19,045", 1).Outcome);
        Assert.Equal("failed", Os("19045", -1L).Outcome);
        Assert.Equal("failed", Os("19045", 2.5).Outcome);
        // A BitLocker status given as a string is unsupported, while an unsigned number is read as
        // the protection value.
        Assert.Equal("unsupported", SecurityPostures.BitLocker("C:", "1").Outcome);
        Assert.Equal(1, SecurityPostures.BitLocker("C:", 1u).Protection);
        // A signature update time equal to the FILETIME epoch is treated as no time at all.
        Assert.Null(SecurityPostures.Defender(true, true, true, "Normal", new DateTime(1601, 1, 1), "4.18").SignaturesUpdatedAt);
        Assert.Equal("0x80070005", WindowsUpdatesReports.FormatHResult(unchecked((int)0x80070005)));
    }

    static (string Outcome, int? Build, int? Ubr) Os(string build, object ubr)
    {
        var os = SecurityPostures.Os(build, ubr, "22H2", "Enterprise", null, "Client");
        return (os.Outcome, os.Build, os.Ubr);
    }
}
