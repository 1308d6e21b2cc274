using System;
using System.Globalization;
using System.Text;
using OmapInterface;

// Example.exe NAME LAT LNG: puts a temporary marker at the point, moves the map there and places
// a sign with that name there, printing what each call returns.
class Program
{
    static void Main(string[] args)
    {
        double lat = double.Parse(args[1], CultureInfo.InvariantCulture);
        double lng = double.Parse(args[2], CultureInfo.InvariantCulture);
        OMapApiRealize api = new OMapApiRealize();

        api.SetOmapTmpSign(lat, lng, false);
        Console.WriteLine("SetOmapTmpSign: sent (returns nothing)");
        Console.WriteLine("SetOmapLevelAndLocation: " + api.SetOmapLevelAndLocation(0, 15, lng, lat));

        OMapApiRealize.tagOApiMapSignV1 sign = api.NewOmapSign();
        byte[] name = Encoding.UTF8.GetBytes(args[0]);
        sign.strName = new byte[100];
        Array.Copy(name, sign.strName, Math.Min(name.Length, 99));
        sign.lat = lat;
        sign.lng = lng;
        Console.WriteLine("SetOmapObject (sign): " + api.SetOmapObject(0, sign, 0, 0));
    }
}
