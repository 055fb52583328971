/*
 * Starts the server in-process on a free loopback port for each test and captures console output.
 * Tests then post raw multipart bodies with HttpClient and check the status codes and the printed
 * text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ProgramTests
{
    const string Json = "{\"eventType\":\"AccessControllerEvent\"}";
    /// <summary>
    /// The picture part carries only seven bytes yet declares content-length 2048, so expecting
    /// 2048 in the output shows that the declared header value is what gets printed.
    /// </summary>
    const string EventBody = "--MIME_boundary\r\nContent-Disposition: form-data; name=\"event_log\"\r\n\r\n" + Json +
        "\r\n--MIME_boundary\r\nContent-Disposition: form-data; name=\"Picture\"; filename=\"Picture.jpg\"\r\n" +
        "Content-Type: image/jpeg\r\ncontent-length: 2048\r\nContent-ID: pictureImage\r\n\r\npicture\r\n--MIME_boundary--\r\n";

    readonly StringWriter output = new StringWriter();
    readonly HttpClient client = new HttpClient();
    readonly string prefix;

    public ProgramTests()
    {
        // Port 0 lets the OS pick a free port, and the probe is stopped so that HttpListener can
        // bind it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        prefix = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        Console.SetOut(output);
        // Main never returns, so it runs on a pool thread while the constructor polls the captured
        // output for the listening line.
        Task.Run(() => httpListener.Program.Main(new[] { prefix }));
        while (!Output().Contains("Listening")) Thread.Sleep(10);
    }

    // Console.Out is the synchronized writer around output, and it locks itself while it writes.
    string Output()
    {
        lock (Console.Out) return output.ToString();
    }

    HttpStatusCode Post(byte[] body, string boundary)
    {
        ByteArrayContent content = new ByteArrayContent(body);
        // The server takes the boundary from Content-Type, not from the body.
        content.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary);
        return client.PostAsync(prefix, content).Result.StatusCode;
    }

    [Fact]
    public void EventIsPrintedAndAnswered()
    {
        Assert.Equal(HttpStatusCode.OK, Post(Encoding.UTF8.GetBytes(EventBody), "MIME_boundary"));
        Assert.Contains(Json, Output());
        Assert.Contains(" 2048", Output());
        // Output accumulates across posts, so only a fresh 4096 proves that the differently cased
        // header was read.
        Assert.Equal(HttpStatusCode.OK, Post(Encoding.UTF8.GetBytes(EventBody.Replace("content-length: 2048", "Content-Length: 4096")), "MIME_boundary"));
        Assert.Contains(" 4096", Output());
    }

    [Fact]
    public void UploadIsSavedWhole()
    {
        byte[] file = new byte[3000];
        // Seed 1 keeps the data repeatable. Random bytes are unlikely to be valid UTF-8, so an
        // exact match shows the file came from the raw stream.
        new Random(1).NextBytes(file);
        byte[] header = Encoding.ASCII.GetBytes("--XYZ\r\nContent-Disposition: form-data\r\nkey \"photo\"\r\nfilename \"photo.bin\"\r\n\r\n");

        Assert.Equal(HttpStatusCode.OK, Post(header.Concat(file).Concat(Encoding.ASCII.GetBytes("\r\n--XYZ--\r\n")).ToArray(), "XYZ"));
        Assert.Equal(file, File.ReadAllBytes("photo.bin"));
        File.Delete("photo.bin");
    }

    [Fact]
    public void BadBodiesAreRefusedAndListeningGoesOn()
    {
        // These are a cut-off boundary, a header without quoted key and filename, and a
        // non-numeric content-length.
        string[] bodies =
        {
            "--MIME_bound",
            "--XYZ\r\nContent-Disposition: form-data\r\nphoto\r\nphoto.bin\r\n\r\nbytes",
            EventBody.Replace("2048", "many"),
        };
        foreach (string body in bodies)
            Assert.Equal(HttpStatusCode.BadRequest, Post(Encoding.UTF8.GetBytes(body), "MIME_boundary"));
        // A good event afterwards shows that the catch kept the loop running.
        Assert.Equal(HttpStatusCode.OK, Post(Encoding.UTF8.GetBytes(EventBody), "MIME_boundary"));
    }
}
