// Stand-in for the CDN, a static file server: answers on loopback the requests that HttpClient sends
// through a proxy (https_proxy=http://127.0.0.1:PORT). It opens the CONNECT tunnel itself and serves
// TLS with a certificate of its own for the host folders under ROOT, written to CERT as PEM for the
// client to trust (SSL_CERT_FILE=CERT). GET https://HOST/PATH?QUERY gets the bytes of ROOT/HOST/PATH,
// or 404 Not Found.
// dotnet run --project stubs/Cdn -- ROOT PORT CERT
using System;
using System.Buffers;
using System.IO;
using System.IO.Pipelines;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public static class Program
{
    public static void Main(string[] args)
    {
        string root = Path.GetFullPath(args[0]);
        X509Certificate2 certificate = CreateCertificate(root);
        File.WriteAllText(args[2], certificate.ExportCertificatePem());
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, int.Parse(args[1]), listen =>
        {
            listen.Use(next => async connection =>
            {
                PipeReader input = connection.Transport.Input;
                while (true)
                {
                    ReadResult read = await input.ReadAsync();
                    SequencePosition? end = FindHeadEnd(read.Buffer);
                    if (null != end)
                    {
                        input.AdvanceTo(end.Value);
                        break;
                    }
                    if (read.IsCompleted)
                        return;
                    input.AdvanceTo(read.Buffer.Start, read.Buffer.End);
                }
                await connection.Transport.Output.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                await next(connection);
            });
            listen.UseHttps(certificate);
        }));
        WebApplication app = builder.Build();
        app.Run(async context =>
        {
            HttpRequest request = context.Request;
            string path = Path.Combine(root, request.Host.Host, request.Path.Value.TrimStart('/'));
            bool found = File.Exists(path);
            Console.WriteLine("{0} https://{1}{2}{3} {4}", request.Method, request.Host, request.Path, request.QueryString, found ? 200 : 404);
            if (found)
                await context.Response.Body.WriteAsync(File.ReadAllBytes(path));
            else context.Response.StatusCode = 404;
        });
        app.Start();
        Console.WriteLine("CDN stand-in serving {0} on 127.0.0.1:{1}", root, args[1]);
        app.WaitForShutdown();
    }

    // The end of the CONNECT request's head, after its empty line
    private static SequencePosition? FindHeadEnd(ReadOnlySequence<byte> buffer)
    {
        SequenceReader<byte> reader = new SequenceReader<byte>(buffer);
        if (!reader.TryReadTo(out ReadOnlySequence<byte> _, Encoding.ASCII.GetBytes("\r\n\r\n")))
            return null;
        return reader.Position;
    }

    // Self-signed, for each host folder under ROOT
    private static X509Certificate2 CreateCertificate(string root)
    {
        ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        CertificateRequest request = new CertificateRequest("CN=CDN stand-in", key, HashAlgorithmName.SHA256);
        SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
        foreach (string host in Directory.GetDirectories(root))
            names.AddDnsName(Path.GetFileName(host));
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    }
}
