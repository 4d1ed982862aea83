/*
 * Starts an authenticating server and logs a test client into it with the fixed user and a chosen
 * password. It then returns the server-side connection for the new session.
 */
using System.Collections.Concurrent;
using Xunit;

namespace TCPServerClient.Tests;

static class Login
{
    public const string User = "alice";
    public const string Password = "secret";

    /// <summary>Starts the server accepting User/Password, logs the client in, and returns the server's connection.</summary>
    public static ClientConnection Connect(AESTCPServer server, AESTCPClient client, string password = Password)
    {
        var connections = new ConcurrentQueue<ClientConnection>();
        // Both handlers are attached before Start and Connect so the first connection and the
        // credential check are not missed.
        server.NewClientConnection += (s, c) => connections.Enqueue(c);
        server.Authentication = (s, c, user, pass) => user == User && pass == Password;
        server.Start();
        bool? result = null;
        client.Authenticated += (c, ok) => result = ok;
        client.User = User;
        client.Password = password;
        client.Connect(Loopback.Host, server.Port);
        Assert.True(Loopback.Until(() => result != null));
        // Passing any other password turns this into a check that the login is refused.
        Assert.Equal(password == Password, result);
        return connections.Single();
    }
}
