/*
 * Serves HTTP requests one at a time, forever, on the prefix from the first argument or a
 * localhost default. Each body is buffered and decoded as UTF-8. Text in which StringUtility finds
 * JSON takes the event path. Anything else is rewound and parsed as multipart from the raw bytes,
 * and a parsed upload is saved to a file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mime;

namespace httpListener
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://localhost:8080/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix);

            while (true)
            {
                // Blocks until a request arrives, so the next request waits until this one is
                // closed.
                HttpListenerContext context = listener.GetContext();
                try
                {
                    MemoryStream body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    string text = System.Text.Encoding.UTF8.GetString(body.ToArray());

                    if (StringUtility.ExtractJsonFromRequest(text) != null)
                    {
                        // Its result is unused, and a throw here still reaches the catch and
                        // yields 400.
                        StringUtility.ExtractImageLenghtFromRequest(text);
                        context.Response.StatusCode = 200;
                    }
                    else
                    {
                        // CopyTo left the position at the end, so without this rewind the parser
                        // would read nothing.
                        body.Position = 0;
                        // A missing or malformed Content-Type makes the ContentType constructor
                        // throw, which becomes a 400.
                        MultipartParser parser = new MultipartParser(body, new ContentType(context.Request.ContentType).Boundary);
                        if (parser.Success)
                        {
                            File.WriteAllBytes(parser.Filename, parser.FileContents);
                            Console.WriteLine("Saved " + parser.Key + " as " + parser.Filename + ", " + parser.FileContents.Length + " bytes");
                        }
                        context.Response.StatusCode = parser.Success ? 200 : 400;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }
    }
}
