using System;
using System.IO;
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
    const string Json = "{\"eventType\":\"AccessControllerEvent\",\"AccessControllerEvent\":{\"name\":\"Ana\",\"cardNo\":\"1768\"}}";
    const string EventBody = "--MIME_boundary\r\nContent-Disposition: form-data; name=\"event_log\"\r\n\r\n" + Json +
        "\r\n--MIME_boundary\r\nContent-Disposition: form-data; name=\"Picture\"; filename=\"Picture.jpg\"\r\n" +
        "Content-Type: image/jpeg\r\ncontent-length: 2048\r\nContent-ID: pictureImage\r\n\r\npicture\r\n--MIME_boundary--\r\n";

    readonly StringWriter output = new StringWriter();
    readonly HttpClient client = new HttpClient();
    readonly string prefix;

    public ProgramTests()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        prefix = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        Console.SetOut(output);
        Task.Run(() => httpListener.Program.Main(new[] { prefix }));
        while (!output.ToString().Contains("Listening")) Thread.Sleep(10);
    }

    HttpStatusCode Post(byte[] body, string boundary)
    {
        ByteArrayContent content = new ByteArrayContent(body);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary);
        return client.PostAsync(prefix, content).Result.StatusCode;
    }

    [Fact]
    public void EventIsPrintedAndAnswered()
    {
        Assert.Equal(HttpStatusCode.OK, Post(Encoding.UTF8.GetBytes(EventBody), "MIME_boundary"));
        Assert.Contains(Json, output.ToString());
        Assert.Contains(" 2048", output.ToString());
    }

    [Fact]
    public void UploadIsSavedWhole()
    {
        byte[] file = new byte[3000];
        new Random(1).NextBytes(file);
        byte[] header = Encoding.ASCII.GetBytes("--XYZ\r\nContent-Disposition: form-data\r\nkey \"photo\"\r\nfilename \"photo.bin\"\r\n\r\n");
        byte[] body = new byte[header.Length + file.Length];
        header.CopyTo(body, 0);
        file.CopyTo(body, header.Length);

        Assert.Equal(HttpStatusCode.OK, Post(body, "XYZ"));
        Assert.Equal(file, File.ReadAllBytes("photo.bin"));
        File.Delete("photo.bin");
    }

    [Fact]
    public void BadBodiesAreRefusedAndListeningGoesOn()
    {
        string[] bodies =
        {
            "--MIME_bound",
            "--XYZ\r\nContent-Disposition: form-data\r\nphoto\r\nphoto.bin\r\n\r\nbytes",
            EventBody.Replace("2048", "many"),
        };
        foreach (string body in bodies)
            Assert.Equal(HttpStatusCode.BadRequest, Post(Encoding.UTF8.GetBytes(body), "MIME_boundary"));
        Assert.Equal(HttpStatusCode.OK, Post(Encoding.UTF8.GetBytes(EventBody), "MIME_boundary"));
    }
}
