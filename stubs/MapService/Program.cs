// A stand-in for the map web service that GeolocationController calls: starts MapServer on
// 127.0.0.1 and runs until Ctrl+C.
//   dotnet run --project stubs/MapService -- [--port 5101] [--key standin-map-key]
namespace MapServiceStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using var server = MapServer.Start(args);
            Console.WriteLine($"map service stand-in on http://127.0.0.1:{server.Port} (key \"{server.Key}\"); Ctrl+C stops it");
            server.WaitForShutdown();
        }
    }
}
