using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace MetaMBXCompiler.Windows
{
    public partial class MainWindow : Window
    {
        string? _source;
        string? _tempExtract;
        public MainWindow()
        {
            InitializeComponent();
            Log("Bereit. Ordner oder ZIP hineinziehen.");
        }
        void Window_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }
        void Window_Drop(object sender, DragEventArgs e)
        {
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[] p) || p.Length == 0) return;
            SetSource(p[0]);
        }
        void ChooseFolder_Click(object sender, RoutedEventArgs e)
        {
            using WinForms.FolderBrowserDialog dlg = new WinForms.FolderBrowserDialog
            {
                Description = "Extension-Ordner mit manifest.json wählen"
            };

            if (dlg.ShowDialog() == WinForms.DialogResult.OK)
            {
                SetSource(dlg.SelectedPath);
            }
        }
        void ChooseZip_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog { Filter = "ZIP Archive (*.zip)|*.zip|Alle Dateien (*.*)|*.*" };
            if (dlg.ShowDialog() == true) SetSource(dlg.FileName);

		}
        void ChooseOutput_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog { Filter = "MetaBrowser Extension (*.mbx)|*.mbx", DefaultExt = ".mbx", AddExtension = true, FileName = GuessOutputName() };
            if (dlg.ShowDialog() == true) OutputBox.Text = dlg.FileName;
        }
        void SetSource(string path)
        {
            try
            {
                // The previous temp extraction is removed before resolving the new path. If
                // ResolveSource then throws, _source still points at the old location, which may
                // already be deleted.
                CleanupTemp();
                _source = ResolveSource(path);
                SourceBox.Text = path;
                // The default output sits next to the chosen folder or ZIP. When there is no
                // parent directory, for example a drive root, the desktop is used instead.
                OutputBox.Text = Path.Combine(Path.GetDirectoryName(path) ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetFileNameWithoutExtension(path) + ".mbx");
                Manifest m = LoadManifest(_source); Log($"Quelle erkannt: {m.name} v{m.version} ({m.id})");
            }
            catch (Exception ex) { Log("FEHLER: " + ex.Message); MessageBox.Show(ex.Message, "MetaMBX Compiler", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        string ResolveSource(string path)
        {
            if (Directory.Exists(path))
            {
                if (!File.Exists(Path.Combine(path, "manifest.json"))) throw new InvalidOperationException("Im Ordner fehlt manifest.json.");
                return Path.GetFullPath(path);
            }
            if (!File.Exists(path) || !path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Bitte einen Extension-Ordner oder ein ZIP auswählen.");
            // Each ZIP gets a fresh GUID-named temp folder. It is remembered in _tempExtract, so
            // CleanupTemp can delete it on the next source change or on close.
            _tempExtract = Path.Combine(Path.GetTempPath(), "metambx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_tempExtract);
            System.IO.Compression.ZipFile.ExtractToDirectory(path, _tempExtract, true);
            string[] files = Directory.GetFiles(_tempExtract, "manifest.json", SearchOption.AllDirectories);
            if (files.Length == 0) throw new InvalidOperationException("ZIP enthält keine manifest.json.");
            if (files.Length > 1) throw new InvalidOperationException("ZIP enthält mehrere manifest.json-Dateien. Bitte nur eine Extension pro ZIP verwenden.");
            // Exactly one manifest.json is required anywhere in the extracted tree. Its folder
            // becomes the source root, so a ZIP with one wrapping folder still works.
            return Path.GetDirectoryName(files[0])!;
        }
        async void Compile_Click(object sender, RoutedEventArgs e)
        {
            if (_source == null) { MessageBox.Show("Zuerst einen Extension-Ordner oder ZIP auswählen.", "MetaMBX Compiler"); return; }
            // If the output box is empty, the save dialog is shown once. Cancelling it leaves the
            // box empty and aborts without an error.
            string output = OutputBox.Text.Trim(); if (string.IsNullOrWhiteSpace(output)) { ChooseOutput_Click(sender, e); output = OutputBox.Text.Trim(); if (string.IsNullOrWhiteSpace(output)) return; }
            try
            {
                IsEnabled = false; Log("Kompiliere …");
                // Compile runs off the UI thread. The window is disabled meanwhile, so _source
                // cannot change under it, and finally turns the window back on even after a
                // failure.
                var result = await System.Threading.Tasks.Task.Run(() => Compile(_source!, output));
                Log($"FERTIG: {output}\nDateien: {result.Count}\nMBX SHA-256: {result.Sha256}");
                MessageBox.Show("MBX erfolgreich erstellt und geprüft.", "MetaMBX Compiler", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { Log("FEHLER: " + ex.Message); MessageBox.Show(ex.Message, "MetaMBX Compiler", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { IsEnabled = true; }
        }
        void Verify_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog { Filter = "MetaBrowser Extension (*.mbx)|*.mbx" }; if (dlg.ShowDialog() != true) return;
            try { Verify(dlg.FileName); Log("OK: gültiges MBX-Paket\nSHA-256: " + Sha256File(dlg.FileName)); MessageBox.Show("MBX ist gültig.", "MetaMBX Compiler", MessageBoxButton.OK, MessageBoxImage.Information); }
            catch (Exception ex) { Log("VERIFY FEHLER: " + ex.Message); MessageBox.Show(ex.Message, "MetaMBX Compiler", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        void Starter_Click(object sender, RoutedEventArgs e)
        {
            using WinForms.FolderBrowserDialog dlg = new WinForms.FolderBrowserDialog
            {
                Description = "Leeren Ordner für das Starter-Projekt auswählen"
            };

            if (dlg.ShowDialog() != WinForms.DialogResult.OK)
                return;

            try
            {
                string folder = dlg.SelectedPath;
                string manifestPath = Path.Combine(folder, "manifest.json");
                // An existing manifest.json is never overwritten. Note that index.html is written
                // without this check.
                if (File.Exists(manifestPath)) throw new InvalidOperationException("manifest.json existiert dort bereits.");
                File.WriteAllText(manifestPath, "{\n  \"manifest_version\": 1,\n  \"id\": \"developer.meine-extension\",\n  \"name\": \"Meine Extension\",\n  \"version\": \"1.0.0\",\n  \"type\": \"content\",\n  \"entry\": \"index.html\",\n  \"description\": \"Meine erste MetaBrowser Extension\",\n  \"author\": \"Developer\",\n  \"permissions\": []\n}\n", Encoding.UTF8);
                File.WriteAllText(Path.Combine(folder, "index.html"), "<!doctype html><html><head><meta charset=\"utf-8\"><title>Meine Extension</title></head><body><h1>Hallo MetaBrowser!</h1></body></html>", Encoding.UTF8);
                SetSource(folder); Log("Starter-Projekt erstellt.");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "MetaMBX Compiler", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        static (int Count, string Sha256) Compile(string input, string output)
        {
            Manifest m = LoadManifest(input); ValidateManifest(m, input);
            // Files are ordered by their forward-slash relative path, so entry order in the zip
            // matches the key order of the ordinal hash dictionary and does not depend on the
            // enumeration order of the file system.
            var files = Directory.GetFiles(input, "*", SearchOption.AllDirectories).OrderBy(x => Path.GetRelativePath(input, x).Replace('\\', '/')).ToList();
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
                // Every entry gets the Unix epoch as its timestamp, so two builds of the same
                // input differ only in the "created" field of package.json.
                foreach (string f in files) { string rel=Path.GetRelativePath(input,f).Replace('\\','/'); ZipArchiveEntry entry=zip.CreateEntry(rel, CompressionLevel.SmallestSize); entry.LastWriteTime=DateTimeOffset.UnixEpoch; using FileStream src=File.OpenRead(f); using Stream dst=entry.Open(); src.CopyTo(dst); }
                // The integrity hashes cover only the user files. The META-INF entries themselves
                // are not listed, so package.json can change without breaking verification.
                string manJson=JsonSerializer.Serialize(new { algorithm="SHA-256", files=hashes }, new JsonSerializerOptions{WriteIndented=true}); WriteEntry(zip,"META-INF/integrity.json",manJson+"\n");
                string packJson=JsonSerializer.Serialize(new { format="MBX",format_version=1,compiler="MetaMBX Compiler Windows 1.2.0",builder="WeldaVel",created=DateTimeOffset.UtcNow.ToString("O") }, new JsonSerializerOptions{WriteIndented=true}); WriteEntry(zip,"META-INF/package.json",packJson+"\n");
            }
            // The package is written to a ".tmp" sibling and only moved over the output after the
            // zip is fully closed, so a failed build never leaves a half-written .mbx at the
            // target path. Verify then reopens the finished file, so a bad package still throws
            // after the move.
            File.Move(tmp, output, true); Verify(output); return (files.Count, Sha256File(output));
        }
        static void WriteEntry(ZipArchive zip,string name,string text){ var e=zip.CreateEntry(name,CompressionLevel.SmallestSize); e.LastWriteTime=DateTimeOffset.UnixEpoch; using StreamWriter w=new StreamWriter(e.Open(),new UTF8Encoding(false)); w.Write(text); }
        static void Verify(string mbx)
        {
            using ZipArchive zip=System.IO.Compression.ZipFile.OpenRead(mbx); ZipArchiveEntry? me=zip.GetEntry("manifest.json"); if(me==null) throw new InvalidOperationException("manifest.json fehlt."); ZipArchiveEntry ie=zip.GetEntry("META-INF/integrity.json") ?? throw new InvalidOperationException("META-INF/integrity.json fehlt.");
            // The manifest is validated with a null input, so the entry file is not looked up on
            // disk. Verify never checks that the entry named in the manifest exists in the
            // package.
            Manifest m; using(Stream s=me.Open()) m=JsonSerializer.Deserialize<Manifest>(s,JsonOpts()) ?? throw new InvalidOperationException("Manifest ungültig."); ValidateManifest(m,null);
            Integrity integ; using(Stream s=ie.Open()) integ=JsonSerializer.Deserialize<Integrity>(s,JsonOpts()) ?? throw new InvalidOperationException("Integrität ungültig.");
            if(!string.Equals(integ.algorithm,"SHA-256",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Nicht unterstützter Hash-Algorithmus.");
            // Only the files listed in integrity.json are checked. Extra entries in the zip that
            // are not listed pass unnoticed. An empty file list passes as long as manifest.json
            // exists and validates.
            foreach(var kv in integ.files){ ZipArchiveEntry entry=zip.GetEntry(kv.Key) ?? throw new InvalidOperationException("Datei fehlt: "+kv.Key); using Stream s=entry.Open(); string h=Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant(); if(!h.Equals(kv.Value,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Hash stimmt nicht: "+kv.Key); }
        }
        static Manifest LoadManifest(string input){string p=Path.Combine(input,"manifest.json"); if(!File.Exists(p)) throw new InvalidOperationException("manifest.json fehlt."); return JsonSerializer.Deserialize<Manifest>(File.ReadAllText(p),JsonOpts()) ?? throw new InvalidOperationException("manifest.json ist ungültig.");}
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
        static string Sha256File(string path){using FileStream fs=File.OpenRead(path); byte[] h=SHA256.HashData(fs); return Convert.ToHexString(h).ToLowerInvariant();}
        /// <summary>
        /// Separators are trimmed at the end so that a folder path ending in a slash still yields
        /// its own name instead of an empty file name.
        /// </summary>
        string GuessOutputName()=>_source==null?"extension.mbx":Path.GetFileName(_source.TrimEnd(Path.DirectorySeparatorChar))+".mbx";
        void Log(string text){LogBox.AppendText((LogBox.Text.Length>0?Environment.NewLine:"")+"["+DateTime.Now.ToString("HH:mm:ss")+"] "+text+Environment.NewLine);LogBox.ScrollToEnd();}
        /// <summary>
        /// Delete failures are swallowed on purpose. The field is cleared anyway, so a locked
        /// folder is left behind rather than blocking a new source or closing the window.
        /// </summary>
        void CleanupTemp(){ try{ if(_tempExtract!=null && Directory.Exists(_tempExtract)) Directory.Delete(_tempExtract,true);}catch{} _tempExtract=null;}
        protected override void OnClosed(EventArgs e)
        {
            CleanupTemp();
            base.OnClosed(e);
        }
        sealed class Manifest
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
