// Stand-in for the Revit host program: opens one document with the point clouds given on the
// command line, starts the add-ins of a .addin manifest, and shows their ribbon panels (pulldown
// label and image, then each button with its label, image, enabled and visible state) beside the
// document's point clouds. A click runs the button's command; raised external events run on the
// window's thread when it is idle.
//   Revit.exe MANIFEST.addin [POINT_CLOUD.rcs|.rcp ...]
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using RevitStandIn;

namespace Revit
{
    internal class RevitWindow : Form
    {
        private readonly Host host;
        private readonly ListBox pointClouds = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly Timer idle = new Timer { Interval = 200 };
        private Action refresh = () => { };

        private RevitWindow(Host host)
        {
            this.host = host;
            Text = "Revit stand-in - " + host.Document.Title;
            ClientSize = new Size(560, 420);
            var ribbon = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 220, FlowDirection = FlowDirection.TopDown, AutoScroll = true, WrapContents = false };
            foreach (var panel in host.Panels)
            {
                ribbon.Controls.Add(new Label { Text = panel.Name, Font = new Font(Font, FontStyle.Bold), AutoSize = true });
                foreach (var pulldown in host.Items(panel).OfType<PulldownButton>())
                {
                    var header = new Button { Size = new Size(200, 48), ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleRight, FlatStyle = FlatStyle.Flat, TabStop = false };
                    ribbon.Controls.Add(header);
                    refresh += () => Show(header, pulldown);
                    foreach (var item in host.Items(pulldown))
                    {
                        if (item == null)
                        {
                            ribbon.Controls.Add(new Label { AutoSize = false, Size = new Size(200, 2), BorderStyle = BorderStyle.Fixed3D });
                            continue;
                        }
                        var button = new Button { Size = new Size(200, 28), ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleRight, Name = item.Name };
                        button.Click += (s, e) => Run(() => host.Click(item));
                        ribbon.Controls.Add(button);
                        refresh += () => Show(button, item);
                    }
                }
            }
            var document = new GroupBox { Text = "Point clouds of the document", Dock = DockStyle.Fill };
            document.Controls.Add(pointClouds);
            Controls.Add(document);
            Controls.Add(ribbon);
            idle.Tick += (s, e) => Run(OnIdle);
            idle.Start();
            OnIdle();
            FormClosed += (s, e) => host.Shutdown();
        }

        private static void Show(ButtonBase control, RibbonButton item)
        {
            control.Text = item.ItemText;
            control.Enabled = item.Enabled;
            control.Visible = item.Visible;
            control.Image = ((item.LargeImage ?? item.Image) as BitmapSource)?.Bitmap;
        }

        private void OnIdle()
        {
            host.Idle();
            refresh();
            var clouds = host.PointClouds.Select(c => c.Name + "  (" + string.Join(", ", c.GetScans()) + ")").ToArray();
            if (!clouds.SequenceEqual(pointClouds.Items.Cast<string>()))
            {
                pointClouds.Items.Clear();
                pointClouds.Items.AddRange(clouds);
            }
        }

        /// <summary>As Revit does, a command or event that throws is reported and the host goes on.</summary>
        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                idle.Stop();
                MessageBox.Show(ex.ToString(), "External command failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                idle.Start();
            }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Revit.exe MANIFEST.addin [POINT_CLOUD ...]");
                Environment.Exit(2);
            }
            var host = new Host(args.Skip(1));
            host.LoadAddins(args[0]);
            Application.Run(new RevitWindow(host));
        }
    }
}
