/*
 * Shared fixtures for the tests. SandboxTest gives each test a fresh data folder and an emptied
 * AddIns folder. CatalogServer serves in-memory files over HTTP at the catalog address while it is
 * alive. Ui walks a control tree, finds controls by caption and raises clicks. Tests derive from
 * SandboxTest and wrap each CatalogServer in a using block that spans the code's fetches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AddInManager.Classes;
using Xunit;

// The tests share the AddIns folder beside the test assembly and the host's data folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AddInManager.Tests
{
    /// <summary>
    /// Gives each test an empty host data folder (ApplicationData is read from XDG_CONFIG_HOME
    /// under Mono) and an empty AddIns folder beside the test assembly.
    /// </summary>
    public abstract class SandboxTest : IDisposable
    {
        /// <summary>
        /// A GUID-named folder per instance; xUnit creates a new instance for each test, so no two
        /// tests share it.
        /// </summary>
        protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "amtest-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The AddIns folder as the code computes it, so every test uses the same folder and it is
        /// emptied both here and in Dispose.
        /// </summary>
        protected readonly string AddInsFolder = AddInListBuilder.GetAddInsFolder();

        protected SandboxTest()
        {
            Directory.CreateDirectory(DataFolder);
            // Process-wide and set before any code under test reads its data folder; the next
            // test's constructor overwrites it.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataFolder);
            // Also emptied at the start, so files left by a test that failed before Dispose can't
            // leak in.
            if (Directory.Exists(AddInsFolder))
                Directory.Delete(AddInsFolder, true);
        }

        public virtual void Dispose()
        {
            Directory.Delete(DataFolder, true);
            if (Directory.Exists(AddInsFolder))
                Directory.Delete(AddInsFolder, true);
        }

        /// <summary>
        /// Creates any subfolders in the relative path; the content is a short text, not a real
        /// assembly.
        /// </summary>
        protected void PutLocalFile(string relativePath, string text = "dll")
        {
            string path = Path.Combine(AddInsFolder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
    }

    /// <summary>
    /// Serves files on the catalog address of App.config (127.0.0.1:18765) until disposed.
    /// </summary>
    public sealed class CatalogServer : IDisposable
    {
        public const string Root = "http://127.0.0.1:18765/";
        /// <summary>
        /// Keys are URL paths without the leading slash, matched ignoring case; tests may replace
        /// entries while the server runs.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly HttpListener mListener = new HttpListener();

        public CatalogServer(string catalogXml = null)
        {
            if (catalogXml != null)
                Files["addincatalog.xml"] = Encoding.UTF8.GetBytes(catalogXml);
            mListener.Prefixes.Add(Root);
            mListener.Start();
            // A background thread, so a server that is not disposed doesn't keep the process
            // alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static string Catalog(params string[] entries)
        {
            return "<AddInCatalog>" + string.Concat(entries) + "</AddInCatalog>";
        }

        /// <summary>
        /// isPublic is concatenated as "True" or "False", and extra is inserted raw before the
        /// closing tag for optional elements such as PrcMinVersion.
        /// </summary>
        public static string Entry(string id, string title, string addInName, bool isPublic = true, string updateDate = "01.12.2026", string extra = "")
        {
            return "<AddIn><ID>" + id + "</ID><Titel>" + title + "</Titel><AddInName>" + addInName + "</AddInName><Public>" + isPublic +
                   "</Public><Description>Beschreibung " + title + "</Description><Update_Date>" + updateDate + "</Update_Date>" + extra + "</AddIn>";
        }

        /// <summary>
        /// Each entry keeps the given name, including subfolders or "../", and holds "content of "
        /// plus that name.
        /// </summary>
        public static byte[] Zip(params string[] entryNames)
        {
            using (var stream = new MemoryStream())
            {
                // The archive is disposed before ToArray so its central directory is written;
                // reading the stream inside this block would give an incomplete zip.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (string name in entryNames)
                    {
                        using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                            writer.Write("content of " + name);
                    }
                }

                return stream.ToArray();
            }
        }

        private void Serve()
        {
            // The loop ends when Dispose closes the listener: GetContext then throws and the
            // thread returns.
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                byte[] body;
                // An unknown path gets a 404 with an empty body.
                if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body))
                    context.Response.OutputStream.Write(body, 0, body.Length);
                else
                    context.Response.StatusCode = 404;
                // Close sends the response and frees the connection for the next request.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            mListener.Close();
        }
    }

    public static class Ui
    {
        /// <summary>
        /// Depth-first in pre-order, the root itself excluded; the walk is lazy, so it sees the
        /// controls present when it is enumerated.
        /// </summary>
        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child))
                    yield return inner;
            }
        }

        /// <summary>
        /// Raises Click as a mouse click does, also on a hidden control or a label.
        /// </summary>
        public static void RaiseClick(Control control)
        {
            // Invoked through reflection because OnClick is protected.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            // Returns the first match in pre-order; First throws InvalidOperationException when no
            // control has the text.
            return All(root).OfType<T>().First(control => control.Text == text);
        }
    }
}
