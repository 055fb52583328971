using System;
using System.Linq;

public class MultipartParser
{
    public MultipartParser(System.IO.Stream stream, string boundary)
    {
        try
        {
            Success = false;
            Boundary = "--" + boundary;
            System.IO.StreamReader reader = new System.IO.StreamReader(stream, System.Text.Encoding.Latin1);

            // Skips the boundary line and the Content-Disposition line, so the part header layout
            // must match exactly or the Split below throws.
            reader.ReadLine();
            reader.ReadLine();
            //key <input key=value>
            Key = reader.ReadLine().Split(' ')[1].Replace("\"", "");
            //filename <form filename=value>
            Filename = reader.ReadLine().Split(' ')[1].Replace("\"", "");
            //empty
            reader.ReadLine();
            //File/image contents:
            System.IO.MemoryStream memstream = new System.IO.MemoryStream();
            char[] buffer = new char[4096];
            int count;

            //contents, through the reader so nothing it buffered is lost; Latin1 keeps each byte as it is
            while ((count = reader.Read(buffer, 0, buffer.Length)) != 0)
            {
                memstream.Write(System.Text.Encoding.Latin1.GetBytes(buffer, 0, count));
            }
            FileContents = memstream.ToArray();
            //the contents end where the next boundary line starts, if one is sent
            int end = FileContents.AsSpan().IndexOf(System.Text.Encoding.Latin1.GetBytes("\r\n" + Boundary));
            if (end != -1) FileContents = FileContents[..end];
            Success = true;

        }
        catch
        {
            // Any failure, such as a short header line, leaves Success false instead of throwing.
            Success = false;
        }
    }
    public bool Success { get; private set; }
    public string Boundary { get; private set; }
    public string Key { get; private set; }
    public string Filename { get; private set; }
    public byte[] FileContents { get; private set; }
}
