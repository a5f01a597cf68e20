// A stand-in for the push-notification service that FireBase.cs sends to: starts PushServer on
// 127.0.0.1 and runs until Ctrl+C.
//   dotnet run --project stubs/PushService -- [--port 5102] [--key "<FCM_SERVER_KEY>"] [--tokens push-tokens.txt] [--log push-received.jsonl]
namespace PushServiceStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using var server = PushServer.Start(args);
            Console.WriteLine($"push service stand-in on http://127.0.0.1:{server.Port}; registered tokens in {server.TokensFile}, " +
                              $"messages received written to {server.LogFile}; Ctrl+C stops it");
            server.WaitForShutdown();
        }
    }
}
