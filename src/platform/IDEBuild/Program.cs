/*
 * Rewrites a built web app folder so its pages and manifest point at minified assets, then zips
 * the folder. Main takes the folder as args[0] and the archive name as args[1]. It edits
 * index.html, then browse/index.html, then manifest.json if one exists. Last, it zips the folder
 * into its parent directory. Main and updateManifest both use a file named "temp" in the working
 * directory, which is safe only because they run one after the other.
 */
using System;
using System.IO;
using System.Text;
using System.IO.Compression;

namespace IDEBuild
{
    class Program
    {
        static string IndexHTMLFilename = "index.html";
        /// <summary>
        /// A line starting with this marker, after trimming, toggles script skipping: the first
        /// marker opens a block and the second closes it.
        /// </summary>
        static string DSScriptMarker = "<!-- DSSCRIPTS";
        static string DSScriptReplace = "\t<script src=\"ide.min.js\" type=\"text/javascript\" charset=\"utf-8\"></script>";
        static string ManifestFilename = "manifest.json";
        static string BackgroundJS = @"chrome-ext/background.js";
        static string BackgroundMinJS = @"chrome-ext/background.min.js";
        static string IdeCSS = @"ide.css";
        static string IdeMinCSS = @"ide.min.css";
        static string BrowseCSS = @"file-browser.css";
        static string BrowseMinCSS = @"file-browser.min.css";
        static string BrowseJS = @"file-browser.js";
        static string BrowseMinJS = @"file-browser.min.js";

        /// <summary>
        /// Turns backslashes into forward slashes for strings encoded through this GetBytes
        /// overload, so zip entry names built with Windows separators use '/'.
        /// </summary>
        private class PathEncoder : UTF8Encoding
        {
            public PathEncoder() { }

            public override byte[] GetBytes(string s)
            {
                s = s.Replace(@"\", "/");
                return base.GetBytes(s);
            }
        }

        static void Main(string[] args)
        {
            //minify index
            string indexFilename = args[0] + Path.DirectorySeparatorChar + IndexHTMLFilename;

            string[] lines = File.ReadAllLines(indexFilename);

            bool skipScripts = false;
            using (StreamWriter writer = new StreamWriter("temp"))
            {
                foreach (var line in lines)
                {
                    // Example: lines A, marker, s1, s2, marker, B become A, the ide.min.js tag, B.
                    // A marker with no closing partner drops every line after it.
                    if (line.Trim().StartsWith(DSScriptMarker))
                    {
                        if (!skipScripts)
                        {
                            writer.WriteLine(DSScriptReplace);
                        }
                        skipScripts = !skipScripts;
                    }
                    else
                    {
                        if (!skipScripts)
                        {
                            // Replaces the stylesheet name wherever it appears in a line outside a
                            // skipped block.
                            if (line.IndexOf(IdeCSS) >= 0)
                            {
                                writer.WriteLine(line.Replace(IdeCSS, IdeMinCSS));
                            }
                            else
                            {
                                writer.WriteLine(line);
                            }
                        }
                    }
                }
            }

            File.Copy("temp", indexFilename, true);
            File.Delete("temp");

            updateBrowse(args[0]);
            updateManifest(args[0]);

            //zip
            DirectoryInfo parent = Directory.GetParent(args[0]);
            // The archive goes in the parent directory, outside the folder being zipped.
            string zipFilename = parent.FullName + Path.DirectorySeparatorChar + args[1];

            // Removes any earlier archive before the new one is built.
            File.Delete(zipFilename);
            // Passing true adds the folder's own name as the first part of every entry path.
            ZipFile.CreateFromDirectory(args[0], "temp.zip", CompressionLevel.Fastest, true, new PathEncoder());
            File.Copy("temp.zip", zipFilename, true);
            File.Delete("temp.zip");
        }

        static void updateBrowse(string rootDir)
        {
            string browseFilename = rootDir + Path.DirectorySeparatorChar + @"browse"
                + Path.DirectorySeparatorChar + IndexHTMLFilename;

            string text = File.ReadAllText(browseFilename);
            // Replaces every occurrence in the whole text, and browse/index.html must exist.
            text = text.Replace(BrowseCSS, BrowseMinCSS);
            text = text.Replace(BrowseJS, BrowseMinJS);

            File.WriteAllText(browseFilename, text);
        }

        static void updateManifest(string rootDir)
        {
            string manifestFile = rootDir + Path.DirectorySeparatorChar + ManifestFilename;
            // A missing manifest is skipped without error.
            if (File.Exists(manifestFile))
            {
                string[] lines = File.ReadAllLines(manifestFile);
                using (StreamWriter writer = new StreamWriter("temp"))
                {
                    foreach (var line in lines)
                    {
                        if (line.IndexOf(BackgroundJS) >= 0)
                        {
                            writer.WriteLine(line.Replace(BackgroundJS, BackgroundMinJS));
                        }
                        else
                        {
                            writer.WriteLine(line);
                        }
                    }
                }

                File.Copy("temp", manifestFile, true);
                File.Delete("temp");
            }
        }
    }
}
