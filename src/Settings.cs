using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace FileRenamer
{
    // ---- 설정: 다음에 켤 때도 그대로 ----
    class Settings
    {
        public RuleSet Rules = new RuleSet();
        public int Sort;                                  // Doc.Sort
        public float Scale = 1f;                          // 창 크기 고르기 (Ui.Scale)
        public bool Sub;                                  // 하위 폴더 안 파일도 넣기
        public string ReportUrl = AppInfo.ReportUrlDefault;
        public string Mail = "";                          // 실패 알림의 답장 받을 메일

        private static string FilePath => Path.Combine(AppInfo.DataDir, "settings.txt");

        /// <summary>
        /// A missing or unreadable file, or a bad line, leaves the defaults for what can't be read.
        /// </summary>
        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    try { if (eq > 0) s.Set(line.Substring(0, eq), line.Substring(eq + 1)); } catch { }
                }
            }
            catch { }
            return s;
        }

        private void Set(string k, string v)
        {
            switch (k)
            {
                case "sort": Sort = int.Parse(v); break;
                case "scale": Scale = float.Parse(v, CultureInfo.InvariantCulture); break;
                case "sub": Sub = v == "1"; break;
                case "reporturl": ReportUrl = v; break;
                case "mail": Mail = v; break;
                default: Rules.Set(k, v); break;
            }
        }

        private IEnumerable<string> Lines() => new[] { "sort=" + Sort, "scale=" + Scale.ToString(CultureInfo.InvariantCulture),
            "sub=" + (Sub ? 1 : 0), "reporturl=" + ReportUrl, "mail=" + Mail }.Concat(Rules.Lines());

        public void Save() => File.WriteAllLines(FilePath, Lines(), new UTF8Encoding(false));

        public string Summary() => string.Join(" ", Lines());
    }
}
