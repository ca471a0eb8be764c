using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MetaMBXCompiler.Windows
{
    static class MbxPackage
    {
        internal static (int Count, string Sha256) Compile(string input, string output)
        {
            Manifest m = LoadManifest(input); ValidateManifest(m, input);
            // Files are ordered ordinally by their forward-slash relative path, so entry order in the zip
            // matches the key order of the ordinal hash dictionary and does not depend on the
            // enumeration order of the file system.
            var files = Directory.GetFiles(input, "*", SearchOption.AllDirectories).OrderBy(x => Path.GetRelativePath(input, x).Replace('\\', '/'), StringComparer.Ordinal).ToList();
            var hashes = new SortedDictionary<string,string>(StringComparer.Ordinal); long total = 0;
            foreach (string f in files) {
                string rel = Path.GetRelativePath(input, f).Replace('\\','/');
                // META-INF is rejected before packing because integrity.json and package.json are
                // written there. A user file with the same name would give a duplicate entry, and
                // GetEntry in Verify would then find only one of them.
                if (rel.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("META-INF ist für MetaBrowser reserviert: " + rel);
                // Each file may be at most 25 MB (26,214,400 bytes), and the running total at most
                // 50 MB. The total is checked after adding, so two files of exactly 25 MB pass,
                // but one more byte throws.
                long sz = new FileInfo(f).Length; if (sz > 25L*1024*1024) throw new InvalidOperationException("Datei größer als 25 MB: " + rel); total += sz; if (total > 50L*1024*1024) throw new InvalidOperationException("Extension überschreitet 50 MB unkomprimiert."); hashes[rel]=Sha256File(f);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
            string tmp = output + ".tmp"; if (File.Exists(tmp)) File.Delete(tmp);
            using (FileStream fs = File.Create(tmp)) using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create)) {
                // Every entry gets 1980-01-01, the earliest time a zip can hold, so two builds of the same
                // input differ only in the "created" field of package.json.
                foreach (string f in files) { string rel=Path.GetRelativePath(input,f).Replace('\\','/'); ZipArchiveEntry entry=zip.CreateEntry(rel, CompressionLevel.SmallestSize); entry.LastWriteTime=new DateTimeOffset(1980,1,1,0,0,0,TimeSpan.Zero); using FileStream src=File.OpenRead(f); using Stream dst=entry.Open(); src.CopyTo(dst); }
                // The integrity hashes cover only the user files. The META-INF entries themselves
                // are not listed, so package.json can change without breaking verification.
                string integrityJson=JsonSerializer.Serialize(new { algorithm="SHA-256", files=hashes }, new JsonSerializerOptions{WriteIndented=true}); WriteEntry(zip,"META-INF/integrity.json",integrityJson+"\n");
                string packJson=JsonSerializer.Serialize(new { format="MBX",format_version=1,compiler="MetaMBX Compiler Windows 1.2.0",builder="WeldaVel",created=DateTimeOffset.UtcNow.ToString("O") }, new JsonSerializerOptions{WriteIndented=true}); WriteEntry(zip,"META-INF/package.json",packJson+"\n");
            }
            // The package is written to a ".tmp" sibling and only moved over the output after the
            // zip is fully closed and Verify has passed on it, so a failed build never leaves a
            // half-written or invalid .mbx at the target path.
            Verify(tmp); File.Move(tmp, output, true); return (files.Count, Sha256File(output));
        }
        static void WriteEntry(ZipArchive zip,string name,string text){ var e=zip.CreateEntry(name,CompressionLevel.SmallestSize); e.LastWriteTime=new DateTimeOffset(1980,1,1,0,0,0,TimeSpan.Zero); using StreamWriter w=new StreamWriter(e.Open(),new UTF8Encoding(false)); w.Write(text); }
        internal static void Verify(string mbx)
        {
            using ZipArchive zip=System.IO.Compression.ZipFile.OpenRead(mbx); ZipArchiveEntry? me=zip.GetEntry("manifest.json"); if(me==null) throw new InvalidOperationException("manifest.json fehlt."); ZipArchiveEntry ie=zip.GetEntry("META-INF/integrity.json") ?? throw new InvalidOperationException("META-INF/integrity.json fehlt.");
            // The manifest is validated with a null input, so the entry file is not looked up on
            // disk; it must be listed in integrity.json instead, and so be in the package.
            Manifest m; using(Stream s=me.Open()) m=JsonSerializer.Deserialize<Manifest>(s,JsonOpts()) ?? throw new InvalidOperationException("Manifest ungültig."); ValidateManifest(m,null);
            Integrity integ; using(Stream s=ie.Open()) integ=JsonSerializer.Deserialize<Integrity>(s,JsonOpts()) ?? throw new InvalidOperationException("Integrität ungültig.");
            if(!string.Equals(integ.algorithm,"SHA-256",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Nicht unterstützter Hash-Algorithmus.");
            // Every file listed in integrity.json must match its hash, and every entry outside
            // META-INF/ must be listed.
            if(!integ.files.ContainsKey(m.entry)) throw new InvalidOperationException("entry-Datei wurde nicht gefunden: "+m.entry);
            ZipArchiveEntry? extra=zip.Entries.FirstOrDefault(x=>!x.FullName.StartsWith("META-INF/",StringComparison.Ordinal) && !integ.files.ContainsKey(x.FullName)); if(extra!=null) throw new InvalidOperationException("Datei nicht in integrity.json: "+extra.FullName);
            foreach(var kv in integ.files){ ZipArchiveEntry entry=zip.GetEntry(kv.Key) ?? throw new InvalidOperationException("Datei fehlt: "+kv.Key); using Stream s=entry.Open(); string h=Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant(); if(!h.Equals(kv.Value,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Hash stimmt nicht: "+kv.Key); }
        }
        internal static Manifest LoadManifest(string input){string p=Path.Combine(input,"manifest.json"); if(!File.Exists(p)) throw new InvalidOperationException("manifest.json fehlt."); return JsonSerializer.Deserialize<Manifest>(File.ReadAllText(p),JsonOpts()) ?? throw new InvalidOperationException("manifest.json ist ungültig.");}
        static void ValidateManifest(Manifest m,string? input){
            if(m.manifest_version!=1) throw new InvalidOperationException("Nur manifest_version 1 wird unterstützt.");
            // The id must be 3 to 64 characters of lowercase letters, digits, '.', '_' or '-', and
            // must start with a letter or digit. For example, "developer.meine-extension" is
            // accepted.
            if(string.IsNullOrWhiteSpace(m.id)||!Regex.IsMatch(m.id,"^[a-z0-9][a-z0-9._-]{2,63}$")) throw new InvalidOperationException("Ungültige Extension-ID.");
            if(string.IsNullOrWhiteSpace(m.name)) throw new InvalidOperationException("name fehlt.");
            // The version needs three numeric parts with an optional single suffix led by '-' or
            // '+'. For example, "1.0.0-beta.1" is accepted, but "1.0" is rejected.
            if(string.IsNullOrWhiteSpace(m.type)) throw new InvalidOperationException("type fehlt."); if(string.IsNullOrWhiteSpace(m.version)||!Regex.IsMatch(m.version,"^[0-9]+\\.[0-9]+\\.[0-9]+(?:[-+][A-Za-z0-9.-]+)?$")) throw new InvalidOperationException("Version muss SemVer sein, z. B. 1.0.0.");
            if(string.IsNullOrWhiteSpace(m.entry)) throw new InvalidOperationException("entry fehlt.");
            if(input!=null && !File.Exists(Path.Combine(input,m.entry))) throw new InvalidOperationException("entry-Datei wurde nicht gefunden: "+m.entry);
        }
        /// <summary>
        /// Matching is case-insensitive, so manifest keys like "Name" or "ID" still bind to the
        /// lowercase properties.
        /// </summary>
        static JsonSerializerOptions JsonOpts()=>new JsonSerializerOptions{ PropertyNameCaseInsensitive=true };
        internal static string Sha256File(string path){using FileStream fs=File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();}
        internal sealed class Manifest
        {
            public int manifest_version{get;set;}
            public string id{get;set;}=""; public string name{get;set;}=""; public string version{get;set;}=""; public string type{get;set;}=""; public string entry{get;set;}="";
        }
        sealed class Integrity
        {
            public string algorithm{get;set;}=""; public Dictionary<string,string> files{get;set;}=new Dictionary<string, string>();
        }
    }
}
