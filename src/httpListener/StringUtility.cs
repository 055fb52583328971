/*
 * Pulls values out of raw multipart request text by plain substring search. One method returns the
 * text between the event_log part's disposition header and the first boundary marker. The other
 * parses the number between a content-length header and a later Content-ID header.
 */
using System;

namespace httpListener
{
    public static class StringUtility
    {
        public static string ExtractJsonFromRequest(string originalString)
        {

            // The first 15 characters are skipped before searching, so a shorter string throws
            // here.
            originalString = originalString.Substring(15);

            string startString = "Content-Disposition: form-data; name=\"event_log\"";
            string endString = "--MIME_boundary"; 

            int startIndex = originalString.IndexOf(startString);
            // This is the first boundary anywhere in the text, so a boundary before the header
            // yields null.
            int endIndex = originalString.IndexOf(endString);


            if (startIndex != -1 && endIndex != -1 && endIndex > startIndex)
            {
                // For example, a header at 10 and a boundary at 100 give the 43 characters from
                // index 57.
                string extractedString = originalString.Substring(startIndex + startString.Length, endIndex - startIndex - startString.Length);
                Console.WriteLine("Extracted substring: " + extractedString); 
                return extractedString;
            }
            else
            {
                return null;
            }


        }

        public static int ExtractImageLenghtFromRequest(string originalString)
        {
            string startString = "content-length:";
            string endString = "Content-ID:";

            // Only this header match ignores case; Content-ID must match exactly.
            int startIndex = originalString.IndexOf(startString, StringComparison.OrdinalIgnoreCase);
            int endIndex = originalString.IndexOf(endString);


            if (startIndex != -1 && endIndex != -1 && endIndex > startIndex)
            {
                string result = originalString.Substring(startIndex + startString.Length, endIndex - startIndex - startString.Length);
                Console.WriteLine("Extracted substring: " + result); 
                // Whitespace around the number is trimmed, but any other text between the headers
                // makes Parse throw.
                return Int32.Parse(result.Trim());
            }
            else
            {
                return 0;
            }

        }
    }
}
