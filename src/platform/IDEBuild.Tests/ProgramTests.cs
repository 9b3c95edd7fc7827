/*
 * Builds a small fake IDE tree in a temporary folder, runs the compiled IDEBuild program on it as
 * a separate dotnet process, and checks the rewritten files and the resulting zip. Each test
 * writes its inputs through Write, then calls Run, which asserts a zero exit code and returns the
 * path where the archive should appear. One test covers a tree with manifest.json; the other has
 * no manifest and a stale zip that must be replaced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace IDEBuild.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own temporary root;
        /// nothing here deletes it.
        /// </summary>
        string root = Directory.CreateTempSubdirectory("idebuild").FullName;

        string Ide(string name) => Path.Combine(root, "ide", name);

        void Write(string name, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Ide(name)));
            File.WriteAllText(Ide(name), text);
        }

        // Runs the built program as its users do, from a fresh working directory.
        string Run()
        {
            // The zip name is passed as a relative path, yet the archive is expected beside the
            // ide folder and the working directory must stay empty, so the program must not
            // resolve that name against its working directory.
            string work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = work };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "IDEBuild.dll"));
            start.ArgumentList.Add(Path.Combine(root, "ide"));
            start.ArgumentList.Add("ide.zip");
            using var process = Process.Start(start);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            Assert.Empty(Directory.GetFileSystemEntries(work));
            return Path.Combine(root, "ide.zip");
        }

        void WriteIde()
        {
            // The block between the two DSSCRIPTS markers should collapse into one ide.min.js
            // script tag that keeps the marker's tab indent.
            Write("index.html", "<head>\n<link href=\"ide.css\">\n\t<!-- DSSCRIPTS -->\n<script src=\"a.js\"></script>\n"
                + "<script src=\"b.js\"></script>\n\t<!-- DSSCRIPTS -->\n</head>\n");
            Write("browse/index.html", "<link href=\"file-browser.css\"><script src=\"file-browser.js\"></script>");
            Write("js/ide.min.js", "x");
        }

        [Fact]
        public void ChromeExtensionBuildIsRewrittenAndZipped()
        {
            WriteIde();
            Write("manifest.json", "{\n\"background\": \"chrome-ext/background.js\"\n}\n");
            string zip = Run();

            Assert.Equal(new[] { "<head>", "<link href=\"ide.min.css\">",
                "\t<script src=\"ide.min.js\" type=\"text/javascript\" charset=\"utf-8\"></script>", "</head>" },
                File.ReadAllLines(Ide("index.html")));
            Assert.Equal("<link href=\"file-browser.min.css\"><script src=\"file-browser.min.js\"></script>",
                File.ReadAllText(Ide("browse/index.html")));
            Assert.Equal(new[] { "{", "\"background\": \"chrome-ext/background.min.js\"", "}" },
                File.ReadAllLines(Ide("manifest.json")));
            using var archive = ZipFile.OpenRead(zip);
            // Sorting ordinally makes the check independent of the order of entries in the
            // archive.
            Assert.Equal(new[] { "ide/browse/index.html", "ide/index.html", "ide/js/ide.min.js", "ide/manifest.json" },
                archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void WebBuildHasNoManifestAndReplacesAnOldZip()
        {
            WriteIde();
            File.WriteAllText(Path.Combine(root, "ide.zip"), "old");
            string zip = Run();

            Assert.False(File.Exists(Ide("manifest.json")));
            using var archive = ZipFile.OpenRead(zip);
            // The three entries are the two html files and ide.min.js; the old file's content must
            // not survive.
            Assert.Equal(3, archive.Entries.Count);
        }
    }
}
