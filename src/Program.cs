/*
 * Shrinks an Office Open XML package (a zip with ppt/ or word/ parts) in place, then copies the
 * result to a second path. Main takes an input path, an output path and a quality number, and
 * edits the archive one entry at a time through SharpZipLib update sessions. It re-encodes each
 * entry ending in lowercase .png, .jpg or .jpeg with Magick.NET at that quality. When none of the
 * probed image1 media names exist, XML entries other than [Content_Types].xml are rewritten
 * through cleanStringEmpty instead. All temporary files share the input's base name in the system
 * temp folder, so each one is written, added and deleted before the next entry is handled.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using ImageMagick;

namespace pptxml
{
    class Program
    {
        public const Int32 CompressionLevelMin = 0;
        public const Int32 CompressionLevelMax = 9;
        /// <summary>
        /// Feeds a string to ZipFile.Add as entry content. Each GetSource call builds a new
        /// MemoryStream over the UTF-8 bytes, and a null source yields a null stream rather than an
        /// empty one.
        /// </summary>
        private class StringDataSource : IStaticDataSource
        {
            private string source;
            public StringDataSource(string source)
            {
                this.source = source;
            }
            public Stream GetSource()
            {
                if (source == null)
                {
                    return null;
                }
                return new MemoryStream(Encoding.UTF8.GetBytes(source));
            }
        }
        /// <summary>
        /// Splits the text on the literal "&lt;/p&gt;&lt;p&gt;", trims whitespace from each piece
        /// and joins the pieces with nothing between, so the delimiter itself disappears. For
        /// example, "&lt;a&gt; &lt;/p&gt;&lt;p&gt;  &lt;b&gt;" becomes "&lt;a&gt;&lt;b&gt;".
        /// RemoveEmptyEntries drops empty pieces. Null or empty input returns null, and input made
        /// only of delimiters returns an empty string.
        /// </summary>
        static string cleanStringEmpty(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                StringBuilder sb = new StringBuilder();
                string[] split = { "</p><p>" };
                string[] res = str.Split(split, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < res.Length; i++)
                {
                    sb.Append(res[i].Trim());
                }
                return sb.ToString();
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Expects at least three arguments: input path, output path and quality, for example
        /// "in.pptx out.pptx 75". With fewer arguments or a missing input file it does nothing and
        /// the exit code stays 0. The input archive itself is modified, and args[1] only receives a
        /// copy once every step has succeeded.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length > 2 && File.Exists(args[0]))
            {
                string tempPath = Path.GetTempPath();
                //insert temp text
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(args[0]);
                // An empty text file named after the input is added to the archive below and
                // deleted at the end.
                if (!File.Exists(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".txt"))
                {
                    // Close releases the handle that File.Create returns, so the archive update
                    // below can read the file.
                    File.Create(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".txt").Close();
                }
                // Set once, before the loop. When true, the XML cleanup is skipped for every
                // entry, whether or not that entry is an image.
                Boolean isImageFind = false;
                // This is parsed outside the try, so a non-numeric value is not caught below.
                uint imageQuality = UInt32.Parse(args[2]);
                try
                {
                    // Opening ZipFile on a path lets BeginUpdate/CommitUpdate write back to that
                    // same file, which is how every edit below lands in args[0].
                    using (ZipFile zipFile = new ZipFile(args[0]))
                    {
                        // Only the "image1" names are probed. A match on any of these six decides
                        // whether XML parts are cleaned below.
                        int pptJpegIndex = zipFile.FindEntry(@"ppt/media/image1.jpeg", false);
                        int pptJpgIndex = zipFile.FindEntry(@"ppt/media/image1.jpg", false);
                        int wordPngIndex = zipFile.FindEntry(@"word/media/image1.png", false);
                        int wordJpegIndex = zipFile.FindEntry(@"word/media/image1.jpeg", false);
                        int wordJpgIndex = zipFile.FindEntry(@"word/media/image1.jpg", false);
                        if (zipFile.FindEntry(@"ppt/media/image1.png", false) != -1 || pptJpegIndex != -1 || pptJpgIndex != -1 || wordPngIndex != -1 || wordJpegIndex != -1 || wordJpgIndex != -1)
                        {
                            isImageFind = true;
                        }
                        // The marker file is added in its own session and committed before any
                        // entry is read.
                        zipFile.BeginUpdate();
                        zipFile.Add(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".txt");
                        zipFile.CommitUpdate();
                        foreach (ZipEntry item in zipFile)
                        {
                            string strName = item.Name;
                            // [Content_Types].xml is never touched, either as an image or by the
                            // XML cleanup.
                            if (strName != "[Content_Types].xml")
                            {
                                // Extension matching is case-sensitive: image cases match only
                                // lowercase, and XML cleanup accepts only ".xml" or ".XML".
                                string strExtension = Path.GetExtension(strName);
                                // Looks the entry up again by name. A null result skips the entry
                                // entirely.
                                ZipEntry entry = zipFile.GetEntry(strName);
                                
                                if (entry != null)
                                {
                                    switch (strExtension)
                                    {
                                        case ".png":
                                            {
                                                //compress image .png .jpg .jpeg
                                                using (Stream stream = zipFile.GetInputStream(entry))
                                                {
                                                    // The PNG goes through System.Drawing into a temp
                                                    // file before Magick reads it. That file is
                                                    // overwritten by the Magick output.
                                                    Image img = Image.FromStream(stream);
                                                    // Magick reads this branch's input from the temp
                                                    // path rather than from the entry stream.
                                                    img.Save(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".png");
                                                    img.Dispose();
                                                    //converts image with given quality level
                                                    using (var image = new MagickImage(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".png"))
                                                    {
                                                        // Strip: removes all EXIF profiles, IPTC profiles, ICC color profiles and text attributes
                                                        image.Strip();

                                                        // The same parsed args[2] value is applied to all
                                                        // three formats.
                                                        image.Quality = imageQuality;
                                                        // Write the optimized image to a file
                                                        image.Write(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".png", MagickFormat.Png);
                                                        image.Dispose();
                                                        zipFile.BeginUpdate();
                                                        // Adding under strName keeps the entry at its
                                                        // original path. CommitUpdate reads the temp file,
                                                        // so the delete must come after it.
                                                        zipFile.Add(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".png", strName);
                                                        zipFile.CommitUpdate();
                                                        // Deleting here frees the shared temp name for the
                                                        // next image.
                                                        File.Delete(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".png");
                                                    }
                                                }
                                                break;
                                            }
                                        case ".jpg":
                                            {
                                                //compress image .png .jpg .jpeg
                                                using (Stream jpgStream = zipFile.GetInputStream(entry))
                                                {
                                                    // JPEG data is read straight from the entry stream,
                                                    // with no System.Drawing step.
                                                    using (var image = new MagickImage(jpgStream))
                                                    {
                                                        //converts image with given quality level

                                                        // Strip: removes all EXIF profiles, IPTC profiles, ICC color profiles and text attributes
                                                        image.Strip();

                                                        image.Quality = imageQuality;
                                                        // Write the optimized image to a file
                                                        image.Write(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".jpg", MagickFormat.Jpg);
                                                        image.Dispose();
                                                        // Each replaced image gets its own
                                                        // BeginUpdate/CommitUpdate pair, so every changed
                                                        // entry is a separate commit to args[0].
                                                        zipFile.BeginUpdate();
                                                        zipFile.Add(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".jpg", strName);
                                                        zipFile.CommitUpdate();
                                                        File.Delete(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".jpg");
                                                    }
                                                }
                                                break;
                                            }
                                        case ".jpeg":
                                            {
                                                //compress image .png .jpg .jpeg
                                                using (Stream stream = zipFile.GetInputStream(entry))
                                                {
                                                    //converts image with given quality level
                                                    using (var image = new MagickImage(stream))
                                                    {
                                                        // Strip: removes all EXIF profiles, IPTC profiles, ICC color profiles and text attributes
                                                        image.Strip();

                                                        image.Quality = imageQuality;
                                                        // Write the optimized image to a file
                                                        image.Write(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".jpeg", MagickFormat.Jpeg);
                                                        image.Dispose();
                                                        zipFile.BeginUpdate();
                                                        zipFile.Add(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".jpeg", strName);
                                                        zipFile.CommitUpdate();
                                                        File.Delete(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".jpeg");
                                                    }
                                                }
                                                break;
                                            }
                                    }
                                    // Runs after the switch for every entry, but only entries with
                                    // an XML extension pass the check below.
                                    if (!isImageFind)
                                    {
                                        if (strExtension == ".xml" || strExtension == ".XML")
                                        {

                                            string strText;
                                            using (Stream stream = zipFile.GetInputStream(entry))
                                            {
                                                using (StreamReader sr = new StreamReader(stream))
                                                {
                                                    // StreamReader detects a byte order mark here. The
                                                    // rewrite below is UTF-8 without one.
                                                    strText = sr.ReadToEnd();
                                                }
                                            }
                                            // Entries with no text are left as they are. Any other
                                            // XML entry is replaced as a whole by the cleaned
                                            // text.
                                            if (String.Empty != strText)
                                            {
                                                zipFile.BeginUpdate();
                                                // strText is non-empty here, so cleanStringEmpty
                                                // returns a string and the data source does not
                                                // yield a null stream on this path.
                                                zipFile.Add(new StringDataSource(cleanStringEmpty(strText)), strName);
                                                zipFile.CommitUpdate();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure stops further edits, is reported and skips the copy below; args[0]
                    // keeps whatever state it has reached.
                    Console.Error.WriteLine(ex.Message);
                    // ExitCode serves as the success flag checked below. It starts at 0 and is set
                    // only here.
                    Environment.ExitCode = 1;
                }
                //output file
                if (Environment.ExitCode == 0)
                {
                    // Overwrites args[1] if it exists. The copy is the archive as edited in place,
                    // including the marker entry.
                    System.IO.File.Copy(args[0], args[1], true);
                }
                // Removes the marker file created above.
                if (File.Exists(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".txt"))
                {
                    File.Delete(Path.GetFullPath(tempPath) + fileNameWithoutExtension + ".txt");
                }
            }
        }
    }
}
