using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ProcessingService;
using RevitStandIn;
using TorveNor.Commands;
using TorveNor.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorveNor.Tests
{
    /// <summary>
    /// One Revit session: a fresh credential store and folder, the add-in started from its
    /// manifest in the Revit stand-in, and the dialogs it opens answered.
    /// </summary>
    public sealed class Revit : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "torvenor-test-" + Guid.NewGuid().ToString("N"));
        public readonly Dialogs Dialogs = new Dialogs();
        public Host Host;

        public const string Email = "ann@example.com";
        public const string Password = "secret";
        public Service Service;
        private HttpListener front;
        private readonly List<string> garbled = new List<string>();

        public Revit()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("ADVAPI32_CREDENTIAL_STORE", Path.Combine(Folder, "credentials"));
        }

        /// <summary>
        /// Starts the service stand-in with the account Email/Password and points the add-in's
        /// service address at it.
        /// </summary>
        public Service StartService(int steps = 0)
        {
            var port = FreePort();
            Service = new Service($"http://127.0.0.1:{port}/", new Dictionary<string, string> { [Email] = Password }, steps);
            Service.Start();
            Properties.Settings.Default["RendazoHost"] = $"http://127.0.0.1:{port}";
            return Service;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The next request to path gets "[]", JSON that is no object, from a server put in front
        /// of the service that passes every other request on.
        /// </summary>
        public void GarbleNext(string path)
        {
            lock (garbled)
                garbled.Add(path);
            if (front != null)
                return;
            var service = Properties.Settings.Default.RendazoHost;
            var port = FreePort();
            front = new HttpListener();
            front.Prefixes.Add($"http://127.0.0.1:{port}/");
            front.Start();
            new Thread(() =>
            {
                while (front.IsListening)
                {
                    try
                    {
                        var context = front.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => PassOn(context, service));
                    }
                    catch (Exception) when (!front.IsListening)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            Properties.Settings.Default["RendazoHost"] = $"http://127.0.0.1:{port}";
        }

        private void PassOn(HttpListenerContext context, string service)
        {
            var request = context.Request;
            var content = new MemoryStream();
            request.InputStream.CopyTo(content);
            bool garble;
            lock (garbled)
                garble = garbled.Remove(request.Url.AbsolutePath);
            var body = Encoding.UTF8.GetBytes("[]");
            if (!garble)
            {
                var message = new HttpRequestMessage(new HttpMethod(request.HttpMethod), service + request.Url.PathAndQuery);
                message.Headers.TryAddWithoutValidation("Authorization", request.Headers["Authorization"]);
                if (request.HasEntityBody)
                {
                    message.Content = new ByteArrayContent(content.ToArray());
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
                }
                using (var client = new HttpClient())
                    body = client.SendAsync(message).Result.Content.ReadAsByteArrayAsync().Result;
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>Stores the account as the Options dialog does, results going under Folder.</summary>
        public void StoreAccount()
        {
            CredentialManagement.Save(Email, Password, "{\"outputFolder\": \"" + Path.Combine(Folder, "results") + "\"}");
        }

        /// <summary>
        /// Writes site.rcp (its scans s1 and s2 in "site Support") and scan_a.rcs, whose contents
        /// differ in their first bytes; returns [scan_a.rcs, site.rcp].
        /// </summary>
        public string[] MakePointClouds(int scanLength = 1000)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "site Support"));
            foreach (var scan in new[] { "scan_a.rcs", "site Support/s1.rcs", "site Support/s2.rcs" })
                File.WriteAllText(Path.Combine(Folder, scan), string.Concat(Enumerable.Repeat(scan, 200)).Substring(0, scanLength));
            var rcp = Path.Combine(Folder, "site.rcp");
            using (var zip = ZipFile.Open(rcp, ZipArchiveMode.Create))
            using (var metadata = new StreamWriter(zip.CreateEntry("metadata.xml").Open()))
                metadata.Write("<Scans><Path Value=\"site Support\\s1.rcs\"/><Path Value=\"site Support\\s2.rcs\"/></Scans>");
            return new[] { Path.Combine(Folder, "scan_a.rcs"), rcp };
        }

        /// <summary>
        /// Puts an xdg-open first on the PATH that records what it is asked to open; returns the
        /// file it records to.
        /// </summary>
        public string RecordOpened()
        {
            var bin = Path.Combine(Folder, "bin");
            Directory.CreateDirectory(bin);
            var opened = Path.Combine(Folder, "opened");
            // Written aside, then moved, so that the file is whole once it exists.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\nprintf '%s' \"$1\" > '" + opened + ".part' && mv '" + opened + ".part' '" + opened + "'\n");
            Process.Start("chmod", "+x " + bin + "/xdg-open").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            return opened;
        }

        /// <summary>Opens a document with these point clouds and loads the add-in.</summary>
        public Host Start(params string[] pointClouds)
        {
            // What a new Revit process starts with: the add-in's statics as the code initializes them.
            typeof(Main).TypeInitializer.Invoke(null, null);
            typeof(Viewer).TypeInitializer.Invoke(null, null);
            Host = new Host(pointClouds);
            Host.LoadAddins(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TorveNor.addin"));
            return Host;
        }

        /// <summary>Waits for the processing task, then lets the host run the raised events.</summary>
        public void WaitForTask()
        {
            try
            {
                Main.ProcessingTask?.Wait(TimeSpan.FromMinutes(1));
            }
            catch (AggregateException)
            {
            }
            Host.Idle();
        }

        public static void WaitUntil(Func<bool> condition)
        {
            for (var i = 0; i < 600 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        public void Dispose()
        {
            Dialogs.Dispose();
            Host?.Shutdown();
            Service?.Dispose();
            front?.Close();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Answers the forms that the add-in opens, on whatever thread: a form with an answer
    /// registered for its type gets it, any other (such as a message box) is closed. The text of
    /// each is recorded.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        private readonly Dictionary<Type, Action<Form>> answers = new Dictionary<Type, Action<Form>>();
        private readonly HashSet<Form> handled = new HashSet<Form>();
        private readonly System.Threading.Timer timer;

        public Dialogs()
        {
            timer = new System.Threading.Timer(_ => Poll(), null, 100, 100);
        }

        public List<string> Seen { get; } = new List<string>();

        public void Answer<T>(Action<T> answer) where T : Form => answers[typeof(T)] = form => answer((T)form);

        public static Control Find(Form form, string name) => form.Controls.Find(name, true).Single();

        public static void Click(Form form, string name) => ((Button)Find(form, name)).PerformClick();

        private void Poll()
        {
            Form[] forms;
            try
            {
                forms = Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (InvalidOperationException)
            {
                return;
            }
            foreach (var form in forms.Where(f => f.Visible && f.IsHandleCreated && handled.Add(f)))
            {
                form.BeginInvoke((Action)(() =>
                {
                    // A message box keeps its text in a field, a dialog in its labels.
                    var texts = form.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(form))
                        .Concat(form.Controls.OfType<Label>().Select(l => l.Text));
                    lock (Seen)
                        Seen.Add(form.Text + ": " + string.Join(" ", texts));
                    if (answers.TryGetValue(form.GetType(), out var answer))
                        answer(form);
                    else
                        form.Close();
                }));
            }
        }

        public void Dispose() => timer.Dispose();
    }
}
