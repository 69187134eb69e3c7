using System;
using System.IO;
using System.Text;

namespace FileRenamer
{
    // 시작 메뉴 바로 가기. Mono에는 COM(IShellLink)이 없어 Shell Link 이진 형식([MS-SHLLINK])을 직접 쓰고 읽음.
    static class StartMenu
    {
        static string Dir
        {
            get
            {
                string p = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                // Mono는 Programs를 ""로 줌: 윈도우와 같은 자리를 ApplicationData 아래에 만듦
                return p != "" ? p : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
            }
        }
        public static string LinkPath => Path.Combine(Dir, AppInfo.Name + ".lnk");
        static string OldPath => Path.Combine(Dir, AppInfo.OldName + ".lnk");

        public static void Register()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllBytes(LinkPath, Link(AppInfo.ExePath));
            Delete(OldPath);
        }

        public static void Unregister() { Delete(LinkPath); Delete(OldPath); }

        static void Delete(string p) { if (File.Exists(p)) File.Delete(p); }

        // 시작할 때마다 부름: 바로 가기가 다른 exe를 가리키면(프로그램을 옮김) 다시 씀. 실패해도 시작은 계속.
        public static void FixIfMoved()
        {
            try
            {
                if (File.Exists(LinkPath) && !string.Equals(RegisteredExe(), AppInfo.ExePath, StringComparison.OrdinalIgnoreCase)) Register();
            }
            catch { }
        }

        public static string RegisteredExe()
        {
            try
            {
                byte[] b = File.ReadAllBytes(LinkPath);
                int flags = BitConverter.ToInt32(b, 0x14), at = 0x4C;
                if ((flags & 2) == 0) return null;   // HasLinkInfo 없음
                if ((flags & 1) != 0) at += 2 + BitConverter.ToUInt16(b, at);   // LinkTargetIDList 건너뜀
                int I(int o) => BitConverter.ToInt32(b, at + o);
                // LocalBasePath + CommonPathSuffix, 헤더가 0x24 이상이면 유니코드 쪽
                return I(4) >= 0x24 ? Str(b, at + I(28), true) + Str(b, at + I(32), true) : Str(b, at + I(16), false) + Str(b, at + I(24), false);
            }
            catch { return null; }
        }

        static string Str(byte[] b, int at, bool uni)
        {
            int end = at;
            while (b[end] != 0 || uni && b[end + 1] != 0) end += uni ? 2 : 1;
            return (uni ? Encoding.Unicode : Encoding.Default).GetString(b, at, end - at);
        }

        static byte[] Link(string target)
        {
            byte[] ansi = Encoding.Default.GetBytes(target + "\0"), uni = Encoding.Unicode.GetBytes(target + "\0");
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            // ShellLinkHeader (76바이트): 크기, LinkCLSID, LinkFlags = HasLinkInfo | IsUnicode, 속성 = 보관,
            // 시각 셋·크기·아이콘 번호 0, ShowCommand = SW_SHOWNORMAL, 단축키·예약 0
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(0x82); w.Write(0x20); w.Write(new byte[32]); w.Write(1); w.Write(new byte[12]);
            // LinkInfo: 헤더 0x24(유니코드 오프셋 포함), VolumeIDAndLocalBasePath, VolumeID(고정 디스크, 빈 이름),
            // LocalBasePath(ANSI), 빈 CommonPathSuffix, LocalBasePathUnicode(한글 경로용), 빈 CommonPathSuffixUnicode
            int vol = 0x24, path = vol + 0x11, suffix = path + ansi.Length, pathU = suffix + 1, suffixU = pathU + uni.Length;
            foreach (int v in new[] { suffixU + 2, 0x24, 1, vol, path, 0, suffix, pathU, suffixU, 0x11, 3, 0, 0x10 }) w.Write(v);
            w.Write((byte)0); w.Write(ansi); w.Write((byte)0); w.Write(uni); w.Write((short)0);
            w.Write(0);   // ExtraData의 TerminalBlock
            return m.ToArray();
        }
    }
}
