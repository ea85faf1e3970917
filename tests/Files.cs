using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

// Config is static and Load reads app.properties from the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace asyncuploader.Tests
{
    /// <summary>
    /// A temp folder with the shipped app.properties, some of its values replaced.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "asyncuploader-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(System.IO.Path.Combine(Path, "in"));
        }

        public string this[string relativePath] => System.IO.Path.Combine(Path, relativePath);

        /// <summary>
        /// The folders are this one's in, processed and downloaded unless values says otherwise; the
        /// last value of a key wins, and null leaves the key out.
        /// </summary>
        public void WriteProperties(IEnumerable<(string key, string value)> values)
        {
            var all = new Dictionary<string, string> { ["input.folder.path"] = this["in"], ["processed.folder.path"] = this["processed"], ["downloaded.folder.path"] = this["downloaded"] };
            foreach (var (key, value) in values)
            {
                all[key] = value;
            }
            var lines = File.ReadAllLines(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.properties")).Select(line =>
            {
                var key = line.Split('=')[0];
                return !all.TryGetValue(key, out var value) ? line : value == null ? "" : key + "=" + value;
            });
            File.WriteAllLines(this["app.properties"], lines);
        }

        public string WritePdf(string relativePath, string title, int paragraphs = 1)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this[relativePath]));
            using (var stream = File.Create(this[relativePath]))
            {
                var document = new Document();
                PdfWriter.GetInstance(document, stream);
                document.AddTitle(title);
                document.Open();
                for (var i = 0; i < paragraphs; i++)
                {
                    document.Add(new Paragraph("Paragraph " + i));
                }
                document.Close();
            }
            return this[relativePath];
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
