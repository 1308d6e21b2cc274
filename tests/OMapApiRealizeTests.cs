using System.Linq;
using System.Runtime.InteropServices;
using OmapInterface;
using Xunit;

// What OMapApiRealize does without a viewer: refusals before sending, decoding and text helpers.
public class OMapApiRealizeTests
{
    readonly OMapApiRealize api = new OMapApiRealize();

    [Fact]
    public void Calls_without_ids_or_points_are_refused_before_sending()
    {
        Assert.Equal(-4, api.DelOmapObject(new uint[0], 0));
        Assert.Equal(-1, api.SetSysCoorPoint(1, new OMapApiRealize.tagOApiRelatePointV1[0], 0));
    }

    [Fact]
    public void A_size_that_does_not_fit_gives_the_defaults()
    {
        byte[] buf = new byte[2048];
        Assert.Equal(1, api.GetOmapGroupFromBuf(buf, 10).bAutoLoad);
        Assert.Null(api.GetOmapSignFromBuf(buf, 10).strName);
        OMapApiRealize.tagOApiMapTrackPointV1[] points;
        // Colours go as 0xBBGGRR: red is 0x0000FF, blue 0xFF0000.
        OMapApiRealize.tagOApiMapTrackV1 t = api.GetOmapTrackFromBuf(buf, 10, out points);
        Assert.Equal(new object[] { 3, (byte)50, 0x0000FFu, null }, new object[] { t.mtd.iLineWidth, t.mtd.iLineAlpha, t.mtd.dwLineClr, points });
        OMapApiRealize.tagOApiMapShapeV1 s = api.GetOmapShapeFromBuf(buf, 10, out points);
        Assert.Equal(new object[] { (byte)1, (byte)50, (byte)50, 0xFF0000u }, new object[] { s.iLineWidth, s.iLineAlpha, s.iAreaAlpha, s.dwAreaClr });
        OMapApiRealize.tagOApiMapDirectionsV1 d = api.GetOmapDirFromBuf(buf, 10);
        Assert.Equal(new object[] { (byte)7, (byte)60, 0x0000FFu }, new object[] { d.iLineWidth, d.iLineAlpha, d.dwLineClr });
        // A sign whose comment length does not match the size it came with.
        int len = Marshal.SizeOf(typeof(OMapApiRealize.tagOApiMapSignV1));
        buf[16 + len] = 5;
        Assert.Null(api.GetOmapSignFromBuf(buf, len + 4 + 4).strName);
    }

    [Fact]
    public void Utf8_text_becomes_utf16_units()
    {
        int[] n = new int[1];
        Assert.Equal(new ushort[] { 0x61, 0x4E2D, 0 }, api.OApiUtf8ToUtf16("a中", null, n).Take(3));
        Assert.Equal(2, n[0]);
        // Two-byte sequences give one unit; four-byte sequences are skipped.
        Assert.Equal(new ushort[] { 0xE9, 0x62, 0 }, api.OApiUtf8ToUtf16("é😀b", new ushort[3], n));
        Assert.Equal(new byte[] { 0x61, 0, 0x62, 0, 0, 0 }, OMapApiRealize.setByte2("ab", 6));
    }
}
