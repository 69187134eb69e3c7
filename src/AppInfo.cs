/*
 * Holds the application's fixed identity strings, web addresses and shared colors, plus properties
 * that load embedded resources and locate a per-user data folder. The update address can be
 * overridden by an environment variable. The resource and folder getters do their work again on
 * every read, so each read of AppIcon or Logo returns a new object that the caller owns and
 * disposes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace FileRenamer {
    static class AppInfo {
        public const string Name = "Kestrel File Renamer";
        public const string OldName = "Kestrel's File Renamer";
        public const string Id = "renamer";
        public const string Version = "1.0.3.0";
        public const bool Store = false;
        public const string HomeUrl = "https://kestrel-apps.example";
        public const string VersionUrl = "https://kestrel-apps.example/renamer/version.json";
        public const string VersionUrlFallback = "https://kestrel-apps.example/pdftojpg/version.json";
        public const string ReportUrlDefault = "https://kestrel-contact.example/report";
        public const string PageUrl = "https://kestrel-apps.example/apps/renamer/";
        public const string HowtoUrl = "https://kestrel-apps.example/apps/renamer/#howto";
        public const string QnaUrl = "https://kestrel-apps.example/qna/?cat=renamer";

        public static string VersionText { get { return "V" + Version; } }

        public static string UpdateUrl {
            // The ?? operator only replaces null, so a variable that is set, even to an empty
            // string, replaces VersionUrl.
            get { return Environment.GetEnvironmentVariable("KESTREL_UPDATE_URL") ?? VersionUrl; }
        }

        public static string ExePath { get { return Assembly.GetExecutingAssembly().Location; } }

        public static Icon AppIcon {
            get {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("FileRenamer.app.ico"))
                    return new Icon(s);
            }
        }

        public static Image Logo {
            get {
                // Image.FromStream needs its stream to stay open for the image's lifetime, so the
                // image is copied into a new Bitmap before both the stream and the image are
                // disposed.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("FileRenamer.logo.png"))
                using (Image im = Image.FromStream(s))
                    return new Bitmap(im);
            }
        }

        public static string DataDir {
            get {
                // Directory.CreateDirectory does nothing when the folder already exists, so every
                // read makes sure the folder exists before returning it.
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KestrelApps", Id);
                Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>
        /// Shared palette used by the dialogs for accent buttons, notice boxes, grey secondary text
        /// and the form background.
        /// </summary>
        public static readonly Color Accent = Color.FromArgb(196, 86, 18);
        public static readonly Color AccentDark = Color.FromArgb(156, 68, 14);
        public static readonly Color Ok = Color.FromArgb(29, 122, 51);
        public static readonly Color Bad = Color.FromArgb(179, 38, 30);
        public static readonly Color Dim = Color.FromArgb(120, 120, 120);
        public static readonly Color Back = Color.FromArgb(243, 243, 243);
    }
}
