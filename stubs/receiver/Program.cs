// Stand-in for a Discord webhook (Discord can't be reached here): listens on 127.0.0.1 at the
// port given on the command line, prints each request's body and answers 204 No Content.
// Start: dotnet run --project stubs/receiver -- 5099
using System;
using System.IO;
using System.Net;

int port = args.Length > 0 ? int.Parse(args[0]) : 5099;
HttpListener listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
listener.Start();
Console.WriteLine("Webhook receiver on http://127.0.0.1:" + port + "/");
while (true)
{
    HttpListenerContext ctx = listener.GetContext();
    using (StreamReader r = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding))
        Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + "\n" + r.ReadToEnd());
    ctx.Response.StatusCode = 204;
    ctx.Response.Close();
}
