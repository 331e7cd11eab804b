/*
 * Starts headless Chromium with a fresh temporary profile and a fixed debugging port, then polls
 * the DevTools target list until a page target appears and opens a WebSocket to it. The
 * constructor enables the network domain and sets a Basic Authorization header for the given user
 * with the password "weather", so every request the page makes is signed in. Call sends one
 * numbered command and blocks until the reply with that number arrives. Eval and Until build on
 * Call, and Dispose kills the browser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

// Debian's headless Chromium, driven over its DevTools protocol and signed in as a user of the example site.
sealed class Browser : IDisposable
{
    readonly Process process;
    readonly ClientWebSocket socket = new ClientWebSocket();
    /// <summary>
    /// Last command number sent; Call increments it so each reply can be matched to its own
    /// command.
    /// </summary>
    int id;

    public Browser(string user)
    {
        string profile = Directory.CreateTempSubdirectory("chromium").FullName;
        process = Process.Start(new ProcessStartInfo("/usr/bin/chromium", "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking"
            + " --disable-component-update --disable-sync --remote-debugging-address=127.0.0.1 --remote-debugging-port=9333 --user-data-dir=" + profile + " about:blank")
            { RedirectStandardError = true, RedirectStandardOutput = true });
        HttpClient client = new HttpClient();
        string target = null;
        // Up to 100 tries: while nothing listens on the port, GetStringAsync fails, .Result wraps
        // that in an AggregateException, and the loop waits 200 ms before trying again.
        for (int i = 0; i < 100 && target == null; i++)
        {
            try
            {
                foreach (JsonElement page in JsonDocument.Parse(client.GetStringAsync("http://127.0.0.1:9333/json/list").Result).RootElement.EnumerateArray())
                    if (page.GetProperty("type").GetString() == "page") target = page.GetProperty("webSocketDebuggerUrl").GetString();
            }
            catch (AggregateException)
            {
                Thread.Sleep(200);
            }
        }
        socket.ConnectAsync(new Uri(target), CancellationToken.None).Wait();
        Call("Network.enable");
        // The header value is the Base64 of "user:weather", for example "CONTOSO\alice:weather".
        Call("Network.setExtraHTTPHeaders", new { headers = new { Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":weather")) } });
    }

    JsonElement Call(string method, object parameters = null)
    {
        int call = ++id;
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { id = call, method, @params = parameters ?? new { } }), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        // Replies larger than this 64 KiB buffer arrive in several frames, and the do-while loop
        // appends them until EndOfMessage.
        byte[] buffer = new byte[1 << 16];
        while (true)
        {
            MemoryStream message = new MemoryStream();
            WebSocketReceiveResult received;
            do
            {
                received = socket.ReceiveAsync(buffer, CancellationToken.None).Result;
                message.Write(buffer, 0, received.Count);
            } while (!received.EndOfMessage);
            JsonElement answer = JsonDocument.Parse(message.ToArray()).RootElement;
            // Events enabled by Network.enable carry no id and are dropped, as are replies to
            // other ids; only the reply to this call ends the loop.
            if (answer.TryGetProperty("id", out JsonElement got) && got.GetInt32() == call) return answer;
        }
    }

    public void Open(string url)
    {
        Call("Page.navigate", new { url = Site.Root + url });
    }

    public string Eval(string expression)
    {
        // The first "result" is the DevTools reply body and the second is the remote object;
        // returnByValue puts the value under "value", and a JSON true prints as "True", which
        // Until compares against.
        JsonElement result = Call("Runtime.evaluate", new { expression, returnByValue = true }).GetProperty("result").GetProperty("result");
        // An expression that yields undefined has no "value" property, so Eval gives null.
        return result.TryGetProperty("value", out JsonElement value) ? value.ToString() : null;
    }

    // waits until the expression is true
    public void Until(string expression)
    {
        // 100 tries 200 ms apart, about 20 seconds plus the time each Eval takes, before the test
        // fails.
        for (int i = 0; i < 100; i++)
        {
            if (Eval(expression) == "True") return;
            Thread.Sleep(200);
        }
        Assert.Fail("never came true: " + expression);
    }

    public void Dispose()
    {
        socket.Dispose();
        // Kill(true) ends the whole process tree, including the child processes Chromium starts.
        process.Kill(true);
        process.WaitForExit();
    }
}
