/*
 * Tests build throwaway extension folders on disk, compile them with MbxPackage.Compile and check
 * the result: the entry order and returned hash, the exact message for each kind of invalid
 * manifest, the META-INF and 25 MB rules, and that Verify accepts a fresh package but refuses
 * copies altered in four different ways.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using MetaMBXCompiler.Windows;
using Xunit;

namespace MetaMBXCompiler.Tests
{
    public class MbxPackageTests
    {
        /// <summary>
        /// Every field passes ValidateManifest; the theory breaks one field at a time by plain text
        /// Replace on this string, so each search text must appear in it exactly as written.
        /// </summary>
        const string Valid = "{\"manifest_version\":1,\"id\":\"developer.test\",\"name\":\"Test\",\"type\":\"content\",\"version\":\"1.0.0\",\"entry\":\"index.html\"}";

        /// <summary>
        /// Writes the manifest and index.html, the entry it names, so a default folder compiles to
        /// two files.
        /// </summary>
        static string Ext(string manifest = Valid)
        {
            string dir = Directory.CreateTempSubdirectory("mbx-test-").FullName;
            File.WriteAllText(Path.Combine(dir, "manifest.json"), manifest);
            File.WriteAllText(Path.Combine(dir, "index.html"), "<h1>Hallo</h1>");
            return dir;
        }

        /// <summary>
        /// Each call makes a new directory, so the returned path never exists yet; File.Copy below
        /// relies on that because it does not overwrite.
        /// </summary>
        static string Out() => Path.Combine(Directory.CreateTempSubdirectory("mbx-out-").FullName, "test.mbx");

        [Fact]
        public void Compile_WritesFilesInOrdinalOrderWithMetaInfAndVerifies()
        {
            string dir = Ext(), output = Out();
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "app.js"), "1");
            File.WriteAllText(Path.Combine(dir, "B.txt"), "b");
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");

            var result = MbxPackage.Compile(dir, output);

            // Five source files: manifest.json, index.html, sub/app.js, B.txt and a.txt; the two
            // META-INF entries are not counted.
            Assert.Equal(5, result.Count);
            Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(output))).ToLowerInvariant(), result.Sha256);
            // Ordinal order puts "B.txt" (0x42) before "a.txt" (0x61), and the META-INF entries
            // come last because they are written after all source files.
            using (ZipArchive zip = ZipFile.OpenRead(output))
                Assert.Equal(new[] { "B.txt", "a.txt", "index.html", "manifest.json", "sub/app.js", "META-INF/integrity.json", "META-INF/package.json" }, zip.Entries.Select(e => e.FullName));
            MbxPackage.Verify(output);
        }

        [Theory]
        [InlineData("\"manifest_version\":1", "\"manifest_version\":2", "Nur manifest_version 1 wird unterstützt.")]
        [InlineData("\"id\":\"developer.test\"", "\"id\":\"Developer Test\"", "Ungültige Extension-ID.")]
        [InlineData("\"name\":\"Test\"", "\"name\":\"\"", "name fehlt.")]
        [InlineData("\"type\":\"content\"", "\"type\":\" \"", "type fehlt.")]
        [InlineData("\"version\":\"1.0.0\"", "\"version\":\"1.0\"", "Version muss SemVer sein, z. B. 1.0.0.")]
        [InlineData("\"entry\":\"index.html\"", "\"entry\":\"start.html\"", "entry-Datei wurde nicht gefunden: start.html")]
        public void Compile_RefusesInvalidManifest(string field, string bad, string message)
        {
            // The start.html case fails only because Compile passes a real input folder, so the
            // entry file is looked up on disk.
            var ex = Assert.Throws<InvalidOperationException>(() => MbxPackage.Compile(Ext(Valid.Replace(field, bad)), Out()));
            Assert.Equal(message, ex.Message);
        }

        [Fact]
        public void Compile_RefusesMetaInfFolderAndFileOver25MB()
        {
            string dir = Ext();
            Directory.CreateDirectory(Path.Combine(dir, "META-INF"));
            File.WriteAllText(Path.Combine(dir, "META-INF", "package.json"), "{}");
            Assert.Equal("META-INF ist für MetaBrowser reserviert: META-INF/package.json", Assert.Throws<InvalidOperationException>(() => MbxPackage.Compile(dir, Out())).Message);

            dir = Ext();
            // One byte over the per-file limit trips the 25 MB check before the 50 MB total check
            // can.
            using (FileStream fs = File.Create(Path.Combine(dir, "big.bin"))) fs.SetLength(25L * 1024 * 1024 + 1);
            Assert.Equal("Datei größer als 25 MB: big.bin", Assert.Throws<InvalidOperationException>(() => MbxPackage.Compile(dir, Out())).Message);
        }

        [Fact]
        public void Verify_AcceptsCompiledPackageAndRefusesTamperedOnes()
        {
            string dir = Ext(), output = Out();
            File.WriteAllText(Path.Combine(dir, "app.js"), "1");
            MbxPackage.Compile(dir, output);
            MbxPackage.Verify(output);

            // Each tamper hits a different check in Verify: changed content fails the hash, a
            // deleted listed file is missing, an unlisted file is extra, and removing index.html
            // with its listing leaves the entry unlisted.
            Action<ZipArchive>[] tampers =
            {
                zip => { zip.GetEntry("app.js")!.Delete(); Write(zip, "app.js", "2"); },
                zip => zip.GetEntry("app.js")!.Delete(),
                zip => Write(zip, "extra.js", "3"),
                zip =>
                {
                    zip.GetEntry("index.html")!.Delete();
                    ZipArchiveEntry ie = zip.GetEntry("META-INF/integrity.json")!;
                    JsonNode integrity; using (Stream s = ie.Open()) integrity = JsonNode.Parse(s)!;
                    integrity["files"]!.AsObject().Remove("index.html"); ie.Delete();
                    Write(zip, "META-INF/integrity.json", integrity.ToJsonString());
                },
            };
            foreach (var tamper in tampers)
            {
                // A fresh copy per tamper keeps every case starting from the verified package.
                string copy = Out(); File.Copy(output, copy);
                using (ZipArchive zip = ZipFile.Open(copy, ZipArchiveMode.Update)) tamper(zip);
                Assert.Throws<InvalidOperationException>(() => MbxPackage.Verify(copy));
            }
        }

        static void Write(ZipArchive zip, string name, string text)
        {
            using StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(text);
        }
    }
}
