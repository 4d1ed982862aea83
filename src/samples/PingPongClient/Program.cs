/*
 * Logs in with a user and password, sends count "ping" packets numbered 1 to count, and prints
 * each "pong" or a no-reply line. Login events feed a TaskCompletionSource so the main flow can
 * block on the result for up to 30 seconds. A CountdownEvent then keeps the program open until
 * every ping's callback has run, and only then is the client closed.
 */
using TCPServerClient;

// PingPongClient [host] [port] [user] [password] [count]
// ログインしてcount回"ping"を送り、返ってきた"pong"を表示する。
string host = args.Length > 0 ? args[0] : "127.0.0.1";
int port = args.Length > 1 ? int.Parse(args[1]) : TCPClient.DefaultPort;
string user = args.Length > 2 ? args[2] : "guest";
string password = args.Length > 3 ? args[3] : "guest";
short count = args.Length > 4 ? short.Parse(args[4]) : (short)5;

var client = new AESProtocolClient(port) { User = user, Password = password };
var login = new TaskCompletionSource<bool>();
// TrySet calls let the first event decide the login and ignore any later ones.
client.Authenticated += (c, accepted) => login.TrySetResult(accepted);
client.NetworkError += (c, e) => login.TrySetException(e);
client.Connect(host, port);
try
{
    // A timeout and a refused login both take this branch, while a network error is rethrown by
    // Wait as an AggregateException.
    if (!login.Task.Wait(TimeSpan.FromSeconds(30)) || !login.Task.Result)
    {
        Console.WriteLine($"login '{user}' to {host}:{port} refused");
        return 1;
    }
}
catch (AggregateException e)
{
    Console.WriteLine($"cannot connect to {host}:{port}: {e.InnerException!.Message}");
    return 1;
}
Console.WriteLine($"logged in to {host}:{port} as '{user}'");

using var replies = new CountdownEvent(count);
for (short i = 1; i <= count; i++)
{
    var ping = new APacket("ping");
    ping.SetObject("count", i);
    client.WriteForReplying(ping, (pong, original) =>
    {
        Console.WriteLine(pong != null ? $"pong {pong.GetShort("count")}" : $"ping {original.GetShort("count")}: no reply");
        // Each callback signals once, so Wait below returns after all count replies or failures.
        replies.Signal();
    });
}
replies.Wait();
client.Close();
return 0;
