/*
 * Lets the user pick an extension source, either a folder or a ZIP by drag-and-drop or dialog, and
 * turn it into a .mbx package; it can also check an existing .mbx or scaffold a starter project. A
 * ZIP is extracted to a temp folder first, so every path ends at a folder holding manifest.json.
 * SetSource is the single place that sets the shared _source and _tempExtract fields, and it must
 * succeed before Compile_Click will run. Packaging and checking go through the statically imported
 * Compile, Verify, LoadManifest and Sha256File. The temp folder is deleted on each new selection
 * and when the window closes.
 */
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
using static MetaMBXCompiler.Windows.MbxPackage;

namespace MetaMBXCompiler.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Full path of the folder that directly contains manifest.json, or null while nothing is
        /// selected; Compile_Click refuses to run while it is null.
        /// </summary>
        string? _source;
        /// <summary>
        /// Temp folder that a ZIP was extracted into, owned by this window; null for folder
        /// sources.
        /// </summary>
        string? _tempExtract;
        public MainWindow()
        {
            InitializeComponent();
            Log("Bereit. Ordner oder ZIP hineinziehen.");
        }
        void Window_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops get the copy cursor; any other dragged data is refused.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }
        void Window_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped path is used and the rest are ignored.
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
                // The previous temp extraction is removed, and the source cleared with it, before
                // resolving the new path, so a choice that fails leaves no source behind.
                CleanupTemp();
                // Clearing _source before ResolveSource means that if ResolveSource throws,
                // _source stays null and compiling is blocked.
                _source = null; SourceBox.Text = "";
                _source = ResolveSource(path);
                SourceBox.Text = path;
                // Default output sits beside the chosen path with its base name, e.g.
                // C:\ext\demo.zip or the folder C:\ext\demo both give C:\ext\demo.mbx; the Desktop
                // is used when GetDirectoryName returns null, as for a drive root.
                OutputBox.Text = Path.Combine(Path.GetDirectoryName(path) ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetFileNameWithoutExtension(path) + ".mbx");
                Manifest m = LoadManifest(_source); Log($"Quelle erkannt: {m.name} v{m.version} ({m.id})");
            }
            catch (Exception ex) { Log("FEHLER: " + ex.Message); MessageBox.Show(ex.Message, "MetaMBX Compiler", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        /// <summary>
        /// A folder is accepted only if manifest.json sits directly in it; a ZIP may nest its one
        /// manifest.json at any depth.
        /// </summary>
        string ResolveSource(string path)
        {
            if (Directory.Exists(path))
            {
                if (!File.Exists(Path.Combine(path, "manifest.json"))) throw new InvalidOperationException("Im Ordner fehlt manifest.json.");
                return Path.GetFullPath(path);
            }
            if (!File.Exists(path) || !path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Bitte einen Extension-Ordner oder ein ZIP auswählen.");
            // GUID format "N" gives 32 hex digits without hyphens, so each extraction gets its own
            // folder.
            _tempExtract = Path.Combine(Path.GetTempPath(), "metambx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_tempExtract);
            System.IO.Compression.ZipFile.ExtractToDirectory(path, _tempExtract, true);
            string[] files = Directory.GetFiles(_tempExtract, "manifest.json", SearchOption.AllDirectories);
            if (files.Length == 0) throw new InvalidOperationException("ZIP enthält keine manifest.json.");
            if (files.Length > 1) throw new InvalidOperationException("ZIP enthält mehrere manifest.json-Dateien. Bitte nur eine Extension pro ZIP verwenden.");
            // Returns the manifest's own directory, e.g. <temp>\myext\manifest.json gives
            // <temp>\myext, so a ZIP wrapping one top-level folder still works.
            return Path.GetDirectoryName(files[0])!;
        }
        /// <summary>
        /// async void is needed for an event handler, so every exception must be caught here or it
        /// would escape to the dispatcher.
        /// </summary>
        async void Compile_Click(object sender, RoutedEventArgs e)
        {
            if (_source == null) { MessageBox.Show("Zuerst einen Extension-Ordner oder ZIP auswählen.", "MetaMBX Compiler"); return; }
            // An empty output box opens the save dialog; cancelling it aborts the compile.
            string output = OutputBox.Text.Trim(); if (string.IsNullOrWhiteSpace(output)) { ChooseOutput_Click(sender, e); output = OutputBox.Text.Trim(); if (string.IsNullOrWhiteSpace(output)) return; }
            try
            {
                // Disabling the whole window blocks re-entry and any source change while the
                // background compile runs.
                IsEnabled = false; Log("Kompiliere …");
                // Compile runs on the thread pool to keep the UI responsive; its result supplies
                // the file count and the package SHA-256.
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
            // Verify throws on an invalid package, so the hash is logged only after the check
            // passes.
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
                // An existing manifest.json or index.html is never overwritten.
                if (File.Exists(manifestPath) || File.Exists(Path.Combine(folder, "index.html"))) throw new InvalidOperationException("manifest.json oder index.html existiert dort bereits.");
                // Writes a minimal manifest whose entry points at index.html; SetSource below then
                // loads it as the current source.
                File.WriteAllText(manifestPath, "{\n  \"manifest_version\": 1,\n  \"id\": \"developer.meine-extension\",\n  \"name\": \"Meine Extension\",\n  \"version\": \"1.0.0\",\n  \"type\": \"content\",\n  \"entry\": \"index.html\",\n  \"description\": \"Meine erste MetaBrowser Extension\",\n  \"author\": \"Developer\",\n  \"permissions\": []\n}\n", Encoding.UTF8);
                File.WriteAllText(Path.Combine(folder, "index.html"), "<!doctype html><html><head><meta charset=\"utf-8\"><title>Meine Extension</title></head><body><h1>Hallo MetaBrowser!</h1></body></html>", Encoding.UTF8);
                SetSource(folder); Log("Starter-Projekt erstellt.");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "MetaMBX Compiler", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        /// <summary>
        /// TrimEnd drops a trailing separator so C:\ext\demo\ yields demo.mbx rather than just
        /// .mbx.
        /// </summary>
        string GuessOutputName()=>_source==null?"extension.mbx":Path.GetFileName(_source.TrimEnd(Path.DirectorySeparatorChar))+".mbx";
        /// <summary>
        /// The 24-hour HH:mm:ss timestamp is added, and a newline before non-first entries plus one
        /// after each leaves a blank line between entries.
        /// </summary>
        void Log(string text){LogBox.AppendText((LogBox.Text.Length>0?Environment.NewLine:"")+"["+DateTime.Now.ToString("HH:mm:ss")+"] "+text+Environment.NewLine);LogBox.ScrollToEnd();}
        /// <summary>
        /// Deletion errors such as locked files are swallowed, and _tempExtract is reset either
        /// way, so a folder can remain on disk.
        /// </summary>
        void CleanupTemp(){ try{ if(_tempExtract!=null && Directory.Exists(_tempExtract)) Directory.Delete(_tempExtract,true);}catch{} _tempExtract=null;}
        protected override void OnClosed(EventArgs e)
        {
            CleanupTemp();
            base.OnClosed(e);
        }
    }
}
