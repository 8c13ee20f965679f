/*
 * Checks the pptxml program end to end. Each test builds an Office-style zip in a temporary
 * folder, runs the built program on it as a child process through Run, and reads the written
 * archive back with ReadZip to compare entries. The folder is created with each instance and
 * deleted recursively in Dispose, so every file a test writes there is removed afterwards. The
 * program takes an input path, an output path and a number, and the tests check its exit code and
 * output contents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ImageMagick;
using Xunit;

namespace pptxml.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh folder.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("pptxml-tests").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        // Runs the built program as its users do, from the test's output folder.
        private static int Run(params string[] args)
        {
            // The working folder lets the relative pptxml.dll resolve, and ArgumentList passes
            // each argument separately, so paths with spaces arrive intact.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory };
            start.ArgumentList.Add("pptxml.dll");
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // Only the exit code is returned, because the output streams are not redirected.
                return process.ExitCode;
            }
        }

        private string MakeZip(string name, Dictionary<string, byte[]> entries)
        {
            string path = Path.Combine(dir, name);
            // Each dictionary key becomes an entry path, such as ppt/media/image1.png.
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var pair in entries)
                {
                    using (Stream stream = zip.CreateEntry(pair.Key).Open())
                    {
                        stream.Write(pair.Value);
                    }
                }
            }
            return path;
        }

        private static Dictionary<string, byte[]> ReadZip(string path)
        {
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                // ToDictionary keys on FullName, so a repeated entry name in the output would
                // throw.
                return zip.Entries.ToDictionary(e => e.FullName, e =>
                {
                    // Each entry is copied into memory before the archive is disposed, so the
                    // returned arrays remain usable afterwards.
                    using (var memory = new MemoryStream())
                    {
                        using (Stream stream = e.Open())
                        {
                            stream.CopyTo(memory);
                        }
                        return memory.ToArray();
                    }
                });
            }
        }

        private static byte[] MakeImage(MagickFormat format)
        {
            // A 64×48 gradient with a 4000-character comment at quality 100 leaves metadata to
            // strip and room to shrink.
            using (var image = new MagickImage("gradient:red-blue", new MagickReadSettings { Width = 64, Height = 48 }))
            {
                image.Comment = new string('c', 4000);
                image.Quality = 100;
                return image.ToByteArray(format);
            }
        }

        [Fact]
        public void ImagesAreReencodedStrippedAndSmaller()
        {
            byte[] xml = Encoding.UTF8.GetBytes("<p:sld>a </p><p> b</p:sld>");
            var before = new Dictionary<string, byte[]>
            {
                ["ppt/media/image1.png"] = MakeImage(MagickFormat.Png),
                ["ppt/media/image2.jpg"] = MakeImage(MagickFormat.Jpg),
                ["ppt/media/image3.jpeg"] = MakeImage(MagickFormat.Jpeg),
                ["ppt/slides/slide1.xml"] = xml,
            };
            string output = Path.Combine(dir, "images-out.pptx");

            Assert.Equal(0, Run(MakeZip("images.pptx", before), output, "50"));

            Dictionary<string, byte[]> after = ReadZip(output);
            // Only media entries are checked as images: each must keep 64×48, lose its comment and
            // come out with fewer bytes.
            foreach (string name in before.Keys.Where(n => n.Contains("/media/")))
            {
                using (var image = new MagickImage(after[name]))
                {
                    Assert.Equal((64u, 48u), (image.Width, image.Height));
                    Assert.Null(image.Comment);
                }
                Assert.True(after[name].Length < before[name].Length, name);
            }
            // The slide must come back byte for byte even though it contains </p><p>, unlike the
            // next test, whose archive has no image1.
            Assert.Equal(xml, after["ppt/slides/slide1.xml"]);
        }

        [Fact]
        public void XmlPartsAreCleanedWhenNoImage1IsFound()
        {
            byte[] types = Encoding.UTF8.GetBytes("<Types>a </p><p> b</Types>");
            string input = MakeZip("text.docx", new Dictionary<string, byte[]>
            {
                ["[Content_Types].xml"] = types,
                ["word/document.xml"] = Encoding.UTF8.GetBytes("<w:document>  Hello </p><p> world  </p><p></w:document>"),
                ["word/empty.xml"] = new byte[0],
            });
            string output = Path.Combine(dir, "text-out.docx");

            Assert.Equal(0, Run(input, output, "75"));

            Dictionary<string, byte[]> after = ReadZip(output);
            // Each </p><p> is removed with the spaces next to it, so '  Hello </p><p> world
            // </p><p>' becomes '  Helloworld', and the leading spaces stay.
            Assert.Equal("<w:document>  Helloworld</w:document>", Encoding.UTF8.GetString(after["word/document.xml"]));
            // [Content_Types].xml holds the same pattern but must stay unchanged, and a
            // zero-length part must stay empty.
            Assert.Equal(types, after["[Content_Types].xml"]);
            Assert.Empty(after["word/empty.xml"]);
        }

        [Fact]
        public void MissingInputOrArgumentsWriteNothingAndANonZipFails()
        {
            string missingOutput = Path.Combine(dir, "missing-out.pptx");
            // A missing input still exits with 0 and must produce no output file.
            Assert.Equal(0, Run(Path.Combine(dir, "missing.pptx"), missingOutput, "75"));
            Assert.False(File.Exists(missingOutput));

            string input = Path.Combine(dir, "plain-" + Guid.NewGuid() + ".pptx");
            File.WriteAllText(input, "not a zip archive");
            // With one argument the program exits with 0 and must leave no .txt named after the
            // input in the system temp folder. The Guid keeps that name unique.
            Assert.Equal(0, Run(input));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(input) + ".txt")));

            string output = Path.Combine(dir, "plain-out.pptx");
            // With all three arguments, an input that is not a zip gives exit code 1 and no output
            // file.
            Assert.Equal(1, Run(input, output, "75"));
            Assert.False(File.Exists(output));
        }
    }
}
