/*
 * Exercises the bundle routines. Each test builds files under its own temporary folder, packs them
 * with Compress, CompressMult or CompressUpdate, and reads them back through DeCompress to check
 * entry names and contents. A bundle is read in one of two ways: from a stream, which gives the
 * list of entries, or from a path, which writes the files into a target folder. xUnit makes a new
 * instance for each test, so the constructor creates a fresh folder and Dispose removes it. The
 * CompressUpdate test changes the static date and exclusion settings and the working directory,
 * and puts them back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Xunit;

namespace PrilaRo.NoCompress.Tests
{
    /// <summary>
    /// One class, so that the static settings and the working directory are never shared by
    /// two tests at once.
    /// </summary>
    public class GZipCompressTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format (32 hex digits, no dashes) keeps the folders of repeated or
        /// parallel runs apart.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "nocompress-" + Guid.NewGuid().ToString("N"));

        public GZipCompressTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            // Recursive is true because a non-recursive Delete throws when the folder still holds
            // files.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Writes a file (and its folder) under the test's folder and returns its full path.
        /// </summary>
        private string Write(string relative, string text)
        {
            string path = Path.Combine(root, relative);
            // Creates any missing parent folders first; for "in\\a.txt" that is root plus "in".
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Entry names without the leading separators, which differ between Windows ("\a.txt")
        /// and Mono ("\/a.txt"), with "\" between folders, mapped to their text.
        /// </summary>
        private static Dictionary<string, string> Entries(List<SerializeFileInfo> list)
        {
            // For example, "\\/a.txt" becomes "a.txt" and "\\sub/page.aspx" becomes
            // "sub\\page.aspx". ToDictionary throws if two entries reduce to the same name. The
            // text is decoded as UTF-8, the encoding File.WriteAllText uses by default.
            return list.ToDictionary(f => f.FileName.TrimStart('\\', '/').Replace('/', '\\'), f => Encoding.UTF8.GetString(f.FileBuffer));
        }

        /// <summary>
        /// There are two .txt files and one .log, so a "*.txt" pattern must leave out c.log.
        /// </summary>
        private string MakeTextFolder()
        {
            Write("in\\a.txt", "alpha");
            Write("in\\b.txt", "beta");
            Write("in\\c.log", "log");
            return Path.Combine(root, "in");
        }

        [Fact]
        public void CompressPacksTheMatchingFilesAndReturnsFailuresAsMessages()
        {
            string bundle = Path.Combine(root, "out.gz");
            // A null result means success. The arguments are the folder, then the bundle path,
            // then the pattern.
            Assert.Null(GZipCompress.Compress(MakeTextFolder(), bundle, "*.txt"));
            using (Stream s = File.OpenRead(bundle))
            {
                Dictionary<string, string> entries = Entries(GZipCompress.DeCompress(s));
                Assert.Equal(new[] { "a.txt", "b.txt" }, entries.Keys.OrderBy(k => k));
                Assert.Equal("alpha", entries["a.txt"]);
                Assert.Equal("beta", entries["b.txt"]);
            }

            // A missing folder raises no exception; it returns a message that starts with the
            // expected prefix.
            string message = GZipCompress.Compress(Path.Combine(root, "missing"), bundle, "*.txt");
            Assert.StartsWith("压缩发生错误:", message);
        }

        [Fact]
        public void CompressMultPacksFilePairsAndFolderPairs()
        {
            string folder = MakeTextFolder();
            string single = Write("single.bin", "one");
            // Arguments come in pairs. A file is paired with the name to store it under, and a
            // folder with a pattern. The single file keeps the given name exactly, while folder
            // files get names relative to their folder.
            MemoryStream ms = GZipCompress.CompressMult(single, "\\Stored\\As\\Given.bin", folder, "*.txt");
            // The returned stream is already rewound, so DeCompress reads it from the start.
            Assert.Equal(0, ms.Position);
            List<SerializeFileInfo> list = GZipCompress.DeCompress(ms);
            Assert.Contains(list, f => f.FileName == "\\Stored\\As\\Given.bin" && Encoding.UTF8.GetString(f.FileBuffer) == "one");
            // Ordinal ordering puts upper-case "S" before lower-case "a".
            Assert.Equal(new[] { "Stored\\As\\Given.bin", "a.txt", "b.txt" }, Entries(list).Keys.OrderBy(k => k, StringComparer.Ordinal));

            // An odd number of arguments throws a plain Exception, and Assert.Throws requires that
            // exact type.
            Assert.Throws<Exception>(() => GZipCompress.CompressMult(single));
            // A missing folder makes CompressMult return null rather than throw.
            Assert.Null(GZipCompress.CompressMult(Path.Combine(root, "missing"), "*.txt"));
        }

        [Fact]
        public void CompressUpdateKeepsOnlyTheSitePages()
        {
            string site = Path.Combine(root, "site");
            // A relative path of nine characters, like the thumbs.db rule's "not found" index.
            Write("site\\home.htm", "home");
            Write("site\\sub\\page.aspx", "sub");
            Write("site\\code.cs", "cs");
            Write("site\\web.config", "config");
            Write("site\\site.csproj", "csproj");
            File.SetLastWriteTime(Write("site\\old-page.aspx", "old"), new DateTime(2010, 1, 1));
            Write("site\\skip\\hidden.aspx", "skip");

            string oldDirectory = Environment.CurrentDirectory;
            // Mono makes the author's fixed build folders, empty, with these very names in the
            // working directory and cannot delete them again, so they stay in the build output.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Only files written after this date are kept, so old-page.aspx, dated 2010, is
            // dropped.
            GZipCompress.minDate = new DateTime(2020, 1, 1);
            // With this entry, skip\\hidden.aspx is left out, as the assertion below expects.
            GZipCompress.excludeFile = new[] { Path.DirectorySeparatorChar + "SKIP" };
            try
            {
                Directory.CreateDirectory("F:\\Exam\\Exam\\binout\\join\\PrilaRoCom_Secure");
                Directory.CreateDirectory("F:\\Exam\\ExamPublic\\js");
                string bundle = Path.Combine(root, "update.gz");
                GZipCompress.CompressUpdate(site, bundle);
                using (Stream s = File.OpenRead(bundle))
                {
                    Dictionary<string, string> entries = Entries(GZipCompress.DeCompress(s));
                    // Only the pages remain: the .cs, .config and .csproj files are not packed,
                    // and neither are the old or excluded pages.
                    Assert.Equal(new[] { "home.htm", "sub\\page.aspx" }, entries.Keys.OrderBy(k => k, StringComparer.Ordinal));
                    Assert.Equal("sub", entries["sub\\page.aspx"]);
                }
            }
            finally
            {
                Environment.CurrentDirectory = oldDirectory;
                // Resets the static settings so that later tests in the same process don't see
                // this test's values.
                GZipCompress.minDate = DateTime.Parse("2000-01-01");
                GZipCompress.excludeFile = null;
            }
        }

        [Fact]
        public void DeCompressWritesEveryEntryOrTheNamedOneAndNothingOutside()
        {
            string bundle = Path.Combine(root, "out.gz");
            GZipCompress.Compress(MakeTextFolder(), bundle, "*.txt");

            string all = Path.Combine(root, "all");
            // An empty name means every entry is written out.
            GZipCompress.DeCompress(bundle, all, "");
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(all, "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(all, "b.txt")));

            string name;
            using (Stream s = File.OpenRead(bundle))
            {
                name = GZipCompress.DeCompress(s).Single(f => f.FileName.EndsWith("b.txt")).FileName;
            }
            string one = Path.Combine(root, "one");
            // The name is matched regardless of case, so the upper-cased name still selects b.txt
            // and nothing else.
            GZipCompress.DeCompress(bundle, one, name.ToUpper());
            Assert.Equal(new[] { Path.Combine(one, "b.txt") }, Directory.GetFiles(one));

            string inner = Path.Combine(root, "inner");
            // This entry's name climbs out with "..", yet no file may appear in root, the parent
            // of the target folder.
            GZipCompress.DeCompress(GZipCompress.CompressMult(Path.Combine(all, "a.txt"), "\\..\\evil.txt"), inner, "");
            Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
        }

        [Fact]
        public void DeCompressRefusesAStreamOfAnotherType()
        {
            MemoryStream ms = new MemoryStream();
            // leaveOpen is true so that disposing the GZipStream writes the gzip trailer while ms
            // stays usable.
            using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                // The payload is a List<string> and not a list of entries, so DeCompress has to
                // reject it.
                new BinaryFormatter().Serialize(gzip, new List<string> { "x" });
            }
            // Rewinds after writing, because DeCompress reads from the current position.
            ms.Position = 0;
            Assert.Throws<SerializationException>(() => GZipCompress.DeCompress(ms));
        }
    }
}
