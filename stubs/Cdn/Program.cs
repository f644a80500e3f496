// Stand-in for the CDN, a static file server: answers on loopback the requests that HttpClient sends
// through a proxy (http_proxy=http://127.0.0.1:PORT). GET http://HOST/PATH?QUERY gets the bytes of
// ROOT/HOST/PATH, or 404 Not Found.
// dotnet run --project stubs/Cdn -- ROOT PORT
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public static class Program
{
    public static void Main(string[] args)
    {
        string root = Path.GetFullPath(args[0]);
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        WebApplication app = builder.Build();
        app.Urls.Add("http://127.0.0.1:" + args[1]);
        app.Run(async context =>
        {
            HttpRequest request = context.Request;
            string path = Path.Combine(root, request.Host.Host, request.Path.Value.TrimStart('/'));
            bool found = File.Exists(path);
            Console.WriteLine("{0} http://{1}{2}{3} {4}", request.Method, request.Host, request.Path, request.QueryString, found ? 200 : 404);
            if (found)
                await context.Response.Body.WriteAsync(File.ReadAllBytes(path));
            else context.Response.StatusCode = 404;
        });
        app.Start();
        Console.WriteLine("CDN stand-in serving {0} on 127.0.0.1:{1}", root, args[1]);
        app.WaitForShutdown();
    }
}
