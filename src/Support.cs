/*
 * Small support classes the setup pages call. ThemedBox draws modal message boxes in the launcher's
 * colours. AppPaths names the per-user data folder, JSON turns an object into its JSON text, and API
 * holds the host calls of Quick Setup: storage files under AppPaths.ReadRoot, notices, shell opens,
 * the closing announcement and leaving setup through the launcher window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;

namespace ZalleZa
{
    /// <summary>
    /// Alert shows one OK button; Confirm shows two and returns true only when the first one was
    /// clicked, so closing the box by its frame counts as the second.
    /// </summary>
    public static class ThemedBox
    {
        public static void Alert(Window owner, string title, string text) { Show(owner, title, text, "OK", null, false); }

        public static bool Confirm(Window owner, string title, string text, string yes, string no, bool success = false) { return Show(owner, title, text, yes, no, success); }

        static bool Show(Window owner, string title, string text, string yes, string no, bool success)
        {
            bool picked = false;
            var dlg = new Window {
                Title = title, Width = 460, SizeToContent = SizeToContent.Height, Owner = owner,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Background = View.B(View.Night), Foreground = View.B(View.White), ResizeMode = ResizeMode.NoResize
            };
            var ok = View.Btn(yes, delegate { picked = true; dlg.Close(); }, true);
            // success paints the first button green, for answers that go ahead with an install.
            if (success) { ok.Background = View.B("#22C55E"); ok.BorderBrush = View.B("#4ADE80"); }
            var buttons = View.Row(ok);
            if (no != null) buttons.Children.Add(View.Gap(View.Btn(no, delegate { dlg.Close(); }, false), 8));
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            dlg.Content = new System.Windows.Controls.Border { Padding = new Thickness(22), Child = View.Stack(
                View.Txt(title, 18, View.White, true), View.Gap(View.Txt(text, 13, "#C8C7DA"), 0, 10, 0, 18), buttons) };
            dlg.ShowDialog();
            return picked;
        }
    }

    public static class AppPaths
    {
        /// <summary>
        /// The per-user ZalleZa folder under local app data, the same one the launcher keeps its
        /// settings and prefs in.
        /// </summary>
        public static string ReadRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalleZa"); } }
    }

    public static class JSON
    {
        /// <summary>Public fields and properties become JSON keys, as JavaScriptSerializer writes them.</summary>
        public static string Write(object value) { return new JavaScriptSerializer().Serialize(value); }
    }

    public static class API
    {
        /// <summary>
        /// Leaves Quick Setup through FinishSetup of the launcher window: home with a runner set,
        /// otherwise the hint that asks for the folders.
        /// </summary>
        public static void Exit() { var launcher = Application.Current.MainWindow as Launcher; if (launcher != null) launcher.FinishSetup(); }

        /// <summary>The value replaces the file named key under ReadRoot, as UTF-8 without a byte-order mark.</summary>
        public static void PutStorage(string key, string value)
        {
            Directory.CreateDirectory(AppPaths.ReadRoot);
            File.WriteAllText(Path.Combine(AppPaths.ReadRoot, key), value, new UTF8Encoding(false));
        }

        /// <summary>Modal, so a notice asking the user to come back waits until they do.</summary>
        public static void Notify(string text) { ThemedBox.Alert(Application.Current.MainWindow, "ZalleZa", text); }

        /// <summary>Opens a URL or file through the shell's default handler.</summary>
        public static void Process(string url) { System.Diagnostics.Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }

        /// <summary>Tells the user which runner and game the setup just configured.</summary>
        public static void Announce(Vodka v) { Notify("ZalleZa is set up · " + v.BuildFamily.ToUpperInvariant() + " " + v.Version + " with GTA VI " + v.GameVersion + "."); }
    }
}
