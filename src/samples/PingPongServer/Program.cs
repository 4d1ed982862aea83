/*
 * Accepts only clients whose user and password match and answers each "ping" with a "pong"
 * carrying the same count. It runs until Enter or Ctrl+C sets a shared event, then ends the
 * server.
 */
using TCPServerClient;

// PingPongServer [port] [user] [password]
// ユーザーとパスワードが合うクライアントだけを受け付け、"ping"に"pong"を返す。
int port = args.Length > 0 ? int.Parse(args[0]) : TCPServer.DefaultPort;
string user = args.Length > 1 ? args[1] : "guest";
string password = args.Length > 2 ? args[2] : "guest";

var server = new AESProtocolServer(port);
server.Authentication = (s, cc, u, p) =>
{
    bool accepted = u == user && p == password;
    Console.WriteLine($"login '{u}' from {cc.IP}: {(accepted ? "accepted" : "refused")}");
    return accepted;
};
server.ReceivedAPacket = (s, cc, packet) =>
{
    if (packet.Name != "ping") return false;
    Console.WriteLine($"ping {packet.GetShort("count")} from {cc.IP}");
    // The pong reuses the ping's packetId.
    var pong = new APacket("pong", true, packet.GetShort("packetId")!.Value);
    pong.SetObject("count", packet.GetShort("count"));
    cc.Write(pong);
    return true;
};
server.Start();
Console.WriteLine($"PingPongServer is listening on port {port}. Enter or Ctrl+C stops it.");

using var stop = new ManualResetEventSlim();
// Cancelling the key press keeps the process alive so server.End still runs.
Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
// ReadLine returns null at end of input, so closed stdin does not stop the server.
new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
stop.Wait();
server.End();
