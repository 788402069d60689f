/*
 * Reads or writes a single UTF-8 line of a file and swallows any I/O error.
 */
using System.IO;
using System.Text;

namespace Calmelia.CanSnifferModel
{
    public static class FirstLineStringWriter
    {
        public static bool ReadFile(string fileName, out string firstLine)
        {
            firstLine = string.Empty;
            try
            {
                using (var reader = new StreamReader(fileName, Encoding.UTF8))
                {
                    firstLine = reader.ReadLine();
                }
                // An empty file makes ReadLine return null, so the result is false. After an
                // exception, firstLine stays empty.
                return firstLine!=null;
            }
            catch
            {
                return false;
            }
            
        }

        public static void WriteFile(string fileName, string firstLine)
        {
            try
            {
                // Passing false overwrites the file instead of appending. Errors are ignored, so
                // callers cannot tell whether the write succeeded.
                using (var writer = new StreamWriter(fileName, false, Encoding.UTF8))
                {
                    writer.WriteLine(firstLine);
                }
            }
            catch
            {
            }
        }
    }
}
