using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using OmapInterface;
using Xunit;
using static OmapInterface.OMapApi;

// Every sending job against the viewer stand-in, checked by what the viewer received.
public class SendTests : IClassFixture<Viewer>
{
    readonly Viewer viewer;
    readonly OMapApiRealize api = new OMapApiRealize();

    public SendTests(Viewer viewer)
    {
        this.viewer = viewer;
    }

    /// <summary>
    /// Fixed-length text fields are sent zero-padded, so this pads the UTF-8 bytes to size; text
    /// longer than size makes GetBytes throw.
    /// </summary>
    static byte[] Text(string s, int size)
    {
        byte[] b = new byte[size];
        Encoding.UTF8.GetBytes(s, 0, s.Length, b, 0);
        return b;
    }

    static double D(byte[] b, int at) { return BitConverter.ToDouble(b, at); }
    static int I(byte[] b, int at) { return BitConverter.ToInt32(b, at); }

    // The 16-byte header: version, type, coordinate type, parent, id, position.
    static void Header(byte[] d, int type, int parent, int id, int position)
    {
        // Expects a ushort 101 at 0, the type byte at 2, and then ints for parent at 4, id at 8
        // and position at 12. Byte 3 is not checked.
        Assert.Equal(new[] { 101, type, parent, id, position },
            new[] { BitConverter.ToUInt16(d, 0), d[2], I(d, 4), I(d, 8), I(d, 12) });
    }

    [Fact]
    public void Connect_registers_the_class_name_and_reads_the_version_before_the_command()
    {
        api.CleanOmapTmpObject();
        // Earlier tests may leave messages unread, so only the last three are checked: register,
        // version and the command.
        Viewer.Msg[] m = viewer.Until(OMAP_WIN_CMD_CLEAN_TMP_OBJ).ToArray();
        m = m.Skip(m.Length - 3).ToArray();
        // No id is held yet, so the register message carries app 0. Its data is the class name in
        // UTF-16 with the terminating zero.
        Assert.Equal(new[] { 0, OMAP_WIN_CMD_REGISTER }, new[] { m[0].App, m[0].Cmd });
        Assert.Equal(Encoding.Unicode.GetBytes(APP_CLASS_NAME + "\0"), m[0].Data);
        Assert.Equal(OMAP_WIN_CMD_GET_VERSION, m[1].Cmd);
        Assert.True(m[1].App > 0 && m[2].App == m[1].App);
        Assert.Empty(m[2].Data);
    }

    [Fact]
    public void No_viewer_gives_minus_1()
    {
        viewer.Stop();
        // With no process to receive it, the call returns -1.
        try { Assert.Equal(-1, api.GetOmapObjectList(0)); }
        finally { viewer.Start(621); }
    }

    [Fact]
    public void A_restarted_viewer_gets_one_reregistration_and_the_command_again()
    {
        new OMapApiRealize().CleanOmapTmpObject(); // so this app's first id is not the restarted viewer's 1
        api.GetOmapObject(5, 0);
        viewer.Until(OMAP_API_CMD_GET_OBJ);
        // The new process starts without registrations, so the id this api holds is stale.
        viewer.Start(621);
        Assert.Equal(0, api.GetOmapObject(5, 2));
        // The first message the new viewer records is the command with the old id, which it
        // refuses. The call still returns 0 because the api registers again and resends.
        byte[] refused = viewer.Next(OMAP_API_CMD_GET_OBJ);
        Viewer.Msg[] m = viewer.Until(OMAP_API_CMD_GET_OBJ).ToArray();
        Assert.Equal(new[] { OMAP_WIN_CMD_REGISTER, OMAP_WIN_CMD_GET_VERSION, OMAP_API_CMD_GET_OBJ }, m.Select(x => x.Cmd));
        // The resent payload matches the refused one byte for byte and carries the same app id as
        // the new version request.
        Assert.Equal(new object[] { refused, m[1].App }, new object[] { m[2].Data, m[2].App });
    }

    [Fact]
    public void A_viewer_older_than_621_gets_no_newer_command()
    {
        viewer.Start(600);
        try
        {
            // Both calls return -3 without being sent: the recorded sequence below holds only the
            // connection and the list request.
            Assert.Equal(-3, api.DelOmapObject(new uint[] { 5 }, 1));
            Assert.Equal(-3, api.GetOmapMapData(1, 2, 3, 4, 5, 6));
            Assert.Equal(0, api.GetOmapObjectList(0));
            Assert.Equal(new[] { OMAP_WIN_CMD_REGISTER, OMAP_WIN_CMD_GET_VERSION, OMAP_API_CMD_GET_OBJ_LIST },
                viewer.Until(OMAP_API_CMD_GET_OBJ_LIST).Select(x => x.Cmd));
        }
        finally { viewer.Start(621); }
    }

    [Fact]
    public void An_unsupported_command_gives_minus_5_from_each_send_form()
    {
        long result = 0;
        Assert.Equal(-5, api.SendMessageToOmap(30000, null, 0));
        Assert.Equal(-5, api.SendMessageToOmap(30000, null, 0, ref result));
        Assert.Equal(-5, result);
        Assert.Equal(-5, api.SendIntptrMessageToOmap(30000, IntPtr.Zero, 0));
        Assert.Equal(-5, api.SendMessagesToOmap(30000, null, 0, 0));
        api.CleanOmapTmpObject();
        // -5 is an interrupt error, so no refusal causes reregistration. The only REGISTER is the
        // one from the first call.
        Assert.Single(viewer.Until(OMAP_WIN_CMD_CLEAN_TMP_OBJ), m => m.Cmd == OMAP_WIN_CMD_REGISTER);
    }

    [Fact]
    public void Temporary_marker_sends_the_point()
    {
        api.SetOmapTmpSign(39.5, 116.25, true);
        byte[] d = viewer.Next(OMAP_WIN_CMD_SET_LATLNG);
        // 17 bytes: the two doubles, then a byte that holds 0 for the true argument.
        Assert.Equal(new[] { 17, 39.5, 116.25, 0 }, new[] { d.Length, D(d, 0), D(d, 8), d[16] });
    }

    [Fact]
    public void Reverse_geocode_sends_the_point()
    {
        api.GeoDecodeLatlng(39.5, 116.25, false);
        byte[] d = viewer.Next(OMAP_WIN_CMD_LATLNG_GEOCODE);
        // The same 17-byte start, with the byte now 1 for false, followed by 1028 more bytes.
        Assert.Equal(new[] { 17 + 4 + 1024, 39.5, 116.25, 1 }, new[] { d.Length, D(d, 0), D(d, 8), d[16] });
    }

    [Fact]
    public void Moving_the_map_sends_level_and_location()
    {
        Assert.Equal(0, api.SetOmapLevelAndLocation(3, 15, 116.25, 39.5));
        byte[] d = viewer.Next(OMAP_WIN_CMD_SET_MAP_LOCATION);
        // The call takes lng before lat, but the payload puts lat at 0 and lng at 8. The first two
        // arguments land as ints at 17 and 21.
        Assert.Equal(new[] { 25, 39.5, 116.25, 3, 15 }, new[] { d.Length, D(d, 0), D(d, 8), I(d, 17), I(d, 21) });
        Assert.Equal(0, api.SetOmapLevelAndLocationExt(3, 15, 116.25, 39.5, 1, 1));
        d = viewer.Next(OMAP_WIN_CMD_SET_MAP_LOCATION_EXT);
        Assert.Equal(new[] { 66, 39.5, 116.25, 1, 3, 15, 1 }, new[] { d.Length, D(d, 0), D(d, 8), d[16], I(d, 17), I(d, 21), d[25] });
    }

    [Fact]
    public void A_group_is_sent_and_decoded_back()
    {
        OMapApiRealize.tagOApiObjGroupV1 g = api.NewOmapGroup();
        g.strName = Text("roads", 100);
        Assert.Equal(0, api.SetOmapObject(0, g, 0, 2));
        byte[] d = viewer.Next(OMAP_API_CMD_SET_OBJ);
        // The arguments are id, object, parent and position. Here id 0, parent 0 and position 2
        // arrive as 0, 1 and 2, so parent 0 is sent as 1.
        Header(d, 30, 1, 0, 2);
        // Offset 111 in the object, after the 16-byte header. NewOmapGroup leaves it at 1.
        Assert.Equal(1, d[16 + 111]); // bAutoLoad
        Assert.Equal(g.strName, api.GetOmapGroupFromBuf(d, d.Length - 16).strName);
    }

    [Fact]
    public void A_sign_is_sent_and_decoded_back()
    {
        OMapApiRealize.tagOApiMapSignV1 s = api.NewOmapSign();
        s.strName = Text("home", 100);
        // Exactly the 9 text bytes with no terminating zero. The comment travels with its length,
        // and the decoder returns it unchanged.
        s.pstrComment = Text("a comment", 9);
        s.lat = 39.5;
        s.lng = 116.25;
        Assert.Equal(0, api.SetOmapObject(9, s, 4, 1));
        byte[] d = viewer.Next(OMAP_API_CMD_SET_OBJ);
        // Parent 4 is not 0, so id 9, parent 4 and position 1 pass unchanged.
        Header(d, 7, 4, 9, 1);
        OMapApiRealize.tagOApiMapSignV1 back = api.GetOmapSignFromBuf(d, d.Length - 16);
        Assert.Equal(new object[] { s.strName, s.pstrComment, 39.5, 116.25 }, new object[] { back.strName, back.pstrComment, back.lat, back.lng });
    }

    static OMapApiRealize.tagOApiMapTrackPointV1[] Points(int n)
    {
        return Enumerable.Range(0, n).Select(i => new OMapApiRealize.tagOApiMapTrackPointV1 { lat = 39.5 + i, lng = 116.25 + i, time = i }).ToArray();
    }

    [Fact]
    public void A_track_and_a_shape_are_sent_with_their_points_and_decoded_back()
    {
        OMapApiRealize.tagOApiMapTrackPointV1[] back;
        OMapApiRealize.tagOApiMapTrackV1 t = api.NewOmapTrack();
        t.strName = Text("walk", 100);
        t.pstrComment = Text("hello", 5);
        t.nMtp = 3;
        Assert.Equal(0, api.SetOmapObject(0, t, 0, 0, Points(3)));
        byte[] d = viewer.Next(OMAP_API_CMD_SET_OBJ);
        Header(d, 8, 1, 0, 0);
        // The object, a 4-byte comment length and the 5 comment bytes, rounded up to a multiple of
        // 8. Each point then takes 44 bytes, so 3 points add 132.
        int aligned = (Marshal.SizeOf(t) + 4 + 5 + 7) / 8 * 8;
        Assert.Equal(16 + aligned + 3 * 44, d.Length);
        OMapApiRealize.tagOApiMapTrackV1 tb = api.GetOmapTrackFromBuf(d, d.Length - 16, out back);
        Assert.Equal(new object[] { t.strName, t.pstrComment, 3 }, new object[] { tb.strName, tb.pstrComment, tb.nMtp });
        Assert.Equal(Points(3), back);
        // With nMtp 0 and no points, the decoder returns an empty array, not null.
        t.nMtp = 0;
        api.SetOmapObject(0, t, 0, 0);
        d = viewer.Next(OMAP_API_CMD_SET_OBJ);
        api.GetOmapTrackFromBuf(d, d.Length - 16, out back);
        Assert.Empty(back);

        OMapApiRealize.tagOApiMapShapeV1 s = api.NewOmapShape();
        s.strName = Text("field", 100);
        s.pstrComment = Text("hi", 2);
        s.nMtp = 4;
        Assert.Equal(0, api.SetOmapObject(0, s, 0, 0, Points(4)));
        d = viewer.Next(OMAP_API_CMD_SET_OBJ);
        Header(d, 13, 1, 0, 0);
        OMapApiRealize.tagOApiMapShapeV1 sb = api.GetOmapShapeFromBuf(d, d.Length - 16, out back);
        Assert.Equal(new object[] { s.strName, s.pstrComment, 4 }, new object[] { sb.strName, sb.pstrComment, sb.nMtp });
        Assert.Equal(Points(4), back);
        s.nMtp = 0;
        api.SetOmapObject(0, s, 0, 0);
        d = viewer.Next(OMAP_API_CMD_SET_OBJ);
        api.GetOmapShapeFromBuf(d, d.Length - 16, out back);
        Assert.Empty(back);
    }

    [Fact]
    public void A_route_is_sent_with_the_callers_units_and_points_and_decoded_back()
    {
        OMapApiRealize.tagOApiMapDirectionsV1 r = api.NewOmapDir();
        r.strName = Text("to work", 100);
        r.nUnit = 11;
        r.dirSrh.mpStart.lat = 39.5;
        r.dirSrh.mpEnd.lng = 116.25;
        OMapApiRealize.tagOApiMapDirectionsUnitV1[] units = new OMapApiRealize.tagOApiMapDirectionsUnitV1[11];
        units[10].strTitle = Text("last", 128);
        units[10].nLl = 2;
        OMapApiRealize.tagOApiLatLngV1[] ll = { new OMapApiRealize.tagOApiLatLngV1 { lat = 1.5 }, new OMapApiRealize.tagOApiLatLngV1 { lng = 2.5 } };
        Assert.Equal(0, api.SetOmapObject(0, r, 0, 0, units, ll));
        byte[] d = viewer.Next(OMAP_API_CMD_SET_OBJ);
        Header(d, 11, 1, 0, 0);
        // With no comment, only the 4-byte length follows the object before the rounding. Then
        // come 11 unit records and two 16-byte lat/lng pairs.
        int aligned = (Marshal.SizeOf(r) + 4 + 7) / 8 * 8;
        int unit = Marshal.SizeOf(typeof(OMapApiRealize.tagOApiMapDirectionsUnitV1));
        Assert.Equal(16 + aligned + 11 * unit + 2 * 16, d.Length);
        Assert.Equal(Text("last", 128), d.Skip(16 + aligned + 10 * unit).Take(128));
        // The first pair's lat is 32 bytes from the end and the second pair's lng fills the last
        // 8, so the pairs follow the units in order.
        Assert.Equal(new[] { 1.5, 2.5 }, new[] { D(d, d.Length - 32), D(d, d.Length - 8) });
        OMapApiRealize.tagOApiMapDirectionsV1 back = api.GetOmapDirFromBuf(d, d.Length - 16);
        Assert.Equal(new object[] { r.strName, 11, 39.5, 116.25 }, new object[] { back.strName, back.nUnit, back.dirSrh.mpStart.lat, back.dirSrh.mpEnd.lng });
    }

    [Fact]
    public void The_type_code_picks_the_object_sent()
    {
        OMapApiRealize.tagOApiMapSignV1 s = api.NewOmapSign();
        s.strName = Text("by code", 100);
        s.lat = 39.5;
        s.lng = 116.25;
        Assert.Equal(0, api.SetOmapObject(0, 7, s, 0, 0));
        byte[] d = viewer.Next(OMAP_API_CMD_SET_OBJ);
        Header(d, 7, 1, 0, 0);
        OMapApiRealize.tagOApiMapSignV1 back = api.GetOmapSignFromBuf(d, d.Length - 16);
        Assert.Equal(new object[] { s.strName, 39.5, 116.25 }, new object[] { back.strName, back.lat, back.lng });

        // Code 99 still returns 0, but no SET_OBJ reaches the viewer before the next clean
        // command.
        Assert.Equal(0, api.SetOmapObject(0, 99, s, 0, 0));
        api.CleanOmapTmpObject();
        Assert.DoesNotContain(viewer.Until(OMAP_WIN_CMD_CLEAN_TMP_OBJ), m => m.Cmd == OMAP_API_CMD_SET_OBJ);
    }

    [Fact]
    public void Object_queries_send_their_header_and_arguments()
    {
        Assert.Equal(0, api.GetOmapObjectList(0));
        Header(viewer.Next(OMAP_API_CMD_GET_OBJ_LIST), 0, 0, 1, 0);
        Assert.Equal(0, api.GetOmapObject(5, 2));
        byte[] d = viewer.Next(OMAP_API_CMD_GET_OBJ);
        // Id 5 goes to offset 8, and the second argument goes to byte 3.
        Assert.Equal(new[] { 5, 2 }, new[] { I(d, 8), d[3] });
        Assert.Equal(0, api.GetOmapSelectList(55));
        d = viewer.Next(OMAP_API_CMD_GET_SEL_LIST);
        Assert.Equal(new[] { 20, 55 }, new[] { d.Length, I(d, 16) });
        Assert.Equal(0, api.SrhOmapObject(Encoding.UTF8.GetBytes("home"), 3, 7));
        d = viewer.Next(OMAP_API_CMD_SRH_OBJ);
        // Type 7 and parent 3 come from the last two arguments. The name follows the header,
        // zero-padded to 100 bytes.
        Header(d, 7, 3, 0, 0);
        Assert.Equal(Text("home", 100), d.Skip(16));
    }

    [Fact]
    public void Delete_sends_the_ids()
    {
        Assert.Equal(0, api.DelOmapObject(new uint[] { 4, 9, 7 }, 2));
        byte[] d = viewer.Next(OMAP_API_CMD_DEL_OBJ);
        // The count 2 limits the ids sent: 4 and 9 give 16 + 2 × 4 = 24 bytes, and 7 is left out.
        Assert.Equal(new[] { 24, 4, 9 }, new[] { d.Length, I(d, 16), I(d, 20) });
    }

    [Fact]
    public void A_button_is_sent_with_its_tip()
    {
        Assert.Equal(0, api.SetOmapButton(1, Encoding.UTF8.GetBytes("Go")));
        byte[] d = viewer.Next(OMAP_API_CMD_SET_BTN);
        // The first argument is an int at 20, and the tip is zero-padded to 256 bytes at 24.
        Assert.Equal(new[] { 16 + 304, 1 }, new[] { d.Length, I(d, 20) });
        Assert.Equal(Text("Go", 256), d.Skip(24).Take(256));
    }

    [Fact]
    public void Status_info_returns_the_viewers_answer()
    {
        int first = api.GetOmapStatusInfo();
        Assert.True(first > 0);
        Assert.Equal(first + 1, api.GetOmapStatusInfo());
    }

    [Fact]
    public void Map_data_request_sends_the_area()
    {
        Assert.Equal(0, api.GetOmapMapData(116.1, 39.9, 116.2, 39.8, 4096, 17));
        byte[] d = viewer.Next(OMAP_API_CMD_GET_MAP_DATA);
        // The four doubles fill 16 to 47, then come a byte 2 at 48, the long 4096 at 49 and the
        // int 17 at 57.
        Assert.Equal(new[] { 16 + 85, 116.1, 39.9, 116.2, 39.8, 2, 4096, 17 },
            new[] { d.Length, D(d, 16), D(d, 24), D(d, 32), D(d, 40), d[48], BitConverter.ToInt64(d, 49), I(d, 57) });
    }

    [Fact]
    public void System_coordinates_are_sent_and_asked_for()
    {
        OMapApiRealize.tagOApiRelatePointV1[] p = new OMapApiRealize.tagOApiRelatePointV1[2];
        p[1].lng = 116.25;
        p[1].y = 7.5;
        Assert.Equal(0, api.SetSysCoorPoint(3, p, 2));
        byte[] d = viewer.Next(OMAP_API_CMD_SET_SYS_COOR_POINT);
        // The 3 sits at 16, and two 80-byte point records start at 56. In the second record, lng
        // is at 0 and y at 32.
        Assert.Equal(new[] { 16 + 40 + 160, 3, 116.25, 7.5 }, new[] { d.Length, I(d, 16), D(d, 56 + 80), D(d, 56 + 80 + 32) });
        api.GetSysCoorInfo();
        Assert.Empty(viewer.Next(OMAP_API_CMD_GET_SYS_COOR_INFO));
    }

    [Fact]
    public void Photo_records_travel_back_to_back()
    {
        OMapApiRealize.tagOPhotoMapPic[] pics = new OMapApiRealize.tagOPhotoMapPic[2];
        pics[0].idPic = 11;
        pics[1].lat = 39.5;
        pics[1].iAction = 2;
        // The third argument is the total, 72 bytes, for two back-to-back 36-byte records. idPic
        // takes 8 bytes at 0, and lat and iAction sit at 12 and 28 in each record.
        api.SendMessagesToOmap(30001, pics, 72, 2);
        byte[] d = viewer.Next(30001);
        Assert.Equal(new[] { 72, 11, 39.5, 2 }, new[] { d.Length, BitConverter.ToInt64(d, 0), D(d, 36 + 12), I(d, 36 + 28) });
    }

    [Fact]
    public void Raw_sends_carry_their_bytes()
    {
        OMapApiRealize.tagOApiLatLngV1 ll = new OMapApiRealize.tagOApiLatLngV1 { lat = 1.5, lng = 2.5 };
        Assert.Equal(0, api.SendMessageToOmap(OMAP_WIN_CMD_SET_LATLNG, ll, 16));
        byte[] d = viewer.Next(OMAP_WIN_CMD_SET_LATLNG);
        Assert.Equal(new[] { 1.5, 2.5 }, new[] { D(d, 0), D(d, 8) });
        IntPtr p = Marshal.AllocHGlobal(3);
        Marshal.Copy(new byte[] { 1, 2, 3 }, 0, p, 3);
        // Exactly the 3 bytes at p are sent. The block is freed only after the send has returned.
        Assert.Equal(0, api.SendIntptrMessageToOmap(OMAP_WIN_CMD_SET_LATLNG, p, 3));
        Marshal.FreeHGlobal(p);
        Assert.Equal(new byte[] { 1, 2, 3 }, viewer.Next(OMAP_WIN_CMD_SET_LATLNG));
    }

    [Fact]
    public void OMapApi_resets_the_registration()
    {
        api.CleanOmapTmpObject();
        viewer.Until(OMAP_WIN_CMD_CLEAN_TMP_OBJ);
        // OMapApi() drops the held registration, so the next send starts again with REGISTER.
        api.OMapApi();
        api.CleanOmapTmpObject();
        Assert.Equal(OMAP_WIN_CMD_REGISTER, viewer.Until(OMAP_WIN_CMD_CLEAN_TMP_OBJ)[0].Cmd);
    }
}
