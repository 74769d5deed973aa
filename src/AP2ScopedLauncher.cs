using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

// AP2 HS scope override.
//
// The original game selects one global text directory and does not distinguish
// ordinary AP2 text from HS scripts. This launcher preserves CHS/AP2 for every
// other file or request and adds one exact ordered four-name chain that selects
// CHS/APX. Any other filename falls through to the unmodified descriptor, which
// selects CHS/AP2.
internal class AP2ScopedLauncher
{
    private const string SupportedDll = "9C7CCA7A2CD1CD4032CA50C4A3B20EBE8D9AC6C9BDF06AFE13ED79B56407BE5D";
    private static readonly string[] Targets = new string[] { "$2$SP0222A", "$2$SP0222B", "$2$SP1253", "$2$SP1256" };
    private static readonly byte[] AP2 = new byte[] { 65, 80, 50, 92 }, APX = new byte[] { 65, 80, 88, 92 };
    private static readonly byte[] Magic = new byte[] { 65, 80, 50, 72, 83, 118, 50, 0 };
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ReadProcessMemory(IntPtr p, IntPtr a, byte[] b, UIntPtr n, out UIntPtr read);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool WriteProcessMemory(IntPtr p, IntPtr a, byte[] b, UIntPtr n, out UIntPtr written);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr VirtualAllocEx(IntPtr p, IntPtr a, UIntPtr n, uint type, uint protect);
    [DllImport("kernel32.dll")]
    static extern bool VirtualFreeEx(IntPtr p, IntPtr a, UIntPtr n, uint type);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool VirtualProtectEx(IntPtr p, IntPtr a, UIntPtr n, uint protect, out uint old);
    [DllImport("kernel32.dll")]
    static extern bool FlushInstructionCache(IntPtr p, IntPtr a, UIntPtr n);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenThread(uint access, bool inherit, int id);
    [DllImport("kernel32.dll")]
    static extern uint SuspendThread(IntPtr h);
    [DllImport("kernel32.dll")]
    static extern uint ResumeThread(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetThreadContext(IntPtr h, byte[] context);
    [DllImport("kernel32.dll")]
    static extern IntPtr VirtualAlloc(IntPtr a, UIntPtr n, uint type, uint protect);
    [DllImport("kernel32.dll")]
    static extern bool VirtualFree(IntPtr a, UIntPtr n, uint type);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int NativeTest(IntPtr name);
    static uint U(IntPtr p) { return (uint)p.ToInt32(); }
    static IntPtr P(uint p) { return new IntPtr(unchecked((int)p)); }
    static bool StartsWith(byte[] a, byte[] b)
    {
        if (a.Length < b.Length) return false;
        for (int i = 0; i < b.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }
    static string Hash(string p)
    {
        using (FileStream f = File.OpenRead(p))
        using (SHA256 s = SHA256.Create())
            return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "");
    }
    static byte[] Read(IntPtr p, IntPtr a, int n)
    {
        byte[] b = new byte[n];
        UIntPtr r;
        if (!ReadProcessMemory(p, a, b, (UIntPtr)n, out r) || r.ToUInt32() != n) throw new Exception("读取游戏状态失败。");
        return b;
    }
    static void Write(IntPtr p, IntPtr a, byte[] b)
    {
        UIntPtr w;
        if (!WriteProcessMemory(p, a, b, (UIntPtr)b.Length, out w) || w.ToUInt32() != b.Length) throw new Exception("写入补丁状态失败。");
    }
    static byte[] Jump(uint from, uint to)
    {
        byte[] r = new byte[5];
        r[0] = 0xE9;
        Array.Copy(BitConverter.GetBytes(unchecked(to - from - 5)), 0, r, 1, 4);
        return r;
    }
    /// <summary>
    /// Emits one check chain per target: each character is compared case-insensitively and must be
    /// followed by the terminator. A full match stores the replacement descriptor and jumps to the
    /// shared exit. Any mismatch jumps to the next chain, and after the last chain it falls through
    /// to the exit with the original descriptor still pushed.
    /// </summary>
    static byte[] Stub(uint address, uint original, uint replacement, uint continuation)
    {
        List<byte> b = new List<byte>();
        List<int> fails = new List<int>();
        List<int> done = new List<int>();
        // The original descriptor is pushed first, so a name that matches no target leaves it as
        // the result.
        b.Add(0x68); b.AddRange(BitConverter.GetBytes(original));
        b.Add(0x9c); b.Add(0x60); b.AddRange(new byte[] { 0x8d, 0xb5, 0xf0, 0xfe, 0xff, 0xff });
        foreach (string t in Targets)
        {
            fails.Clear();
            for (int i = 0; i < t.Length; i++)
            {
                // The OR with 0x20 folds case on both sides, so "$2$sp1256" matches like
                // "$2$SP1256". The four zero bytes that follow are a failure displacement filled
                // in once this chain's end is known.
                b.AddRange(new byte[] { 0x8a, 0x46, (byte)i, 0x0c, 0x20, 0x3c, (byte)(t[i] | 0x20), 0x0f, 0x85 });
                fails.Add(b.Count); b.AddRange(new byte[4]);
            }
            // The terminator check rejects longer names that share a prefix, such as "$2$SP0222AX"
            // or "$2$SP12530".
            b.AddRange(new byte[] { 0x80, 0x7e, (byte)t.Length, 0, 0x0f, 0x85 });
            fails.Add(b.Count); b.AddRange(new byte[4]);
            b.AddRange(new byte[] { 0xc7, 0x44, 0x24, 0x24 });
            b.AddRange(BitConverter.GetBytes(replacement));
            b.Add(0xe9); done.Add(b.Count); b.AddRange(new byte[4]);
            foreach (int fail in fails)
            {
                // Each failure displacement is relative to the end of its own 4-byte field. It
                // lands at the current end of the buffer, which is the start of the next chain or
                // the common exit.
                byte[] rel = BitConverter.GetBytes(b.Count - fail - 4);
                for (int i = 0; i < 4; i++) b[fail + i] = rel[i];
            }
        }
        // Success jumps are filled in only after every chain is emitted, because the exit offset
        // is unknown until then.
        foreach (int p in done)
        {
            byte[] rel = BitConverter.GetBytes(b.Count - p - 4);
            for (int i = 0; i < 4; i++) b[p + i] = rel[i];
        }
        b.Add(0x61); b.Add(0x9d);
        // The trailing jump is computed from the stub's final address, so the stub must be copied
        // to exactly that address.
        b.AddRange(Jump(address + (uint)b.Count, continuation));
        return b.ToArray();
    }
    /// <summary>
    /// Returns false without running the action if any thread's instruction pointer lies inside the
    /// 5 bytes being overwritten. Rewriting an instruction mid-execution would leave that thread
    /// running torn code. Threads are always resumed, even on exceptions.
    /// </summary>
    static bool PatchWhilePaused(Process game, Action action, uint site)
    {
        List<IntPtr> h = new List<IntPtr>();
        try
        {
            foreach (ProcessThread t in game.Threads)
            {
                IntPtr x = OpenThread(0x0002 | 0x0008 | 0x0040, false, t.Id);
                if (x == IntPtr.Zero) throw new Exception("无法暂停游戏线程，未安装补丁。");
                if (SuspendThread(x) == uint.MaxValue) { CloseHandle(x); throw new Exception("暂停游戏线程失败，未安装补丁。"); }
                h.Add(x);
                // 716 bytes is the size used for a 32-bit thread context. The first field holds
                // the context flags and must be set before the call.
                byte[] c = new byte[716];
                Array.Copy(BitConverter.GetBytes(0x10001), c, 4);
                if (!GetThreadContext(x, c)) throw new Exception("无法校验线程位置，未安装补丁。");
                // The instruction pointer is read from offset 184 of this context buffer.
                uint eip = BitConverter.ToUInt32(c, 184);
                if (eip >= site && eip < site + 5) return false;
            }
            action();
            return true;
        }
        finally
        {
            for (int i = h.Count - 1; i >= 0; i--) { ResumeThread(h[i]); CloseHandle(h[i]); }
        }
    }
    static void Install(Process game, ProcessModule module)
    {
        IntPtr p = OpenProcess(0x0008 | 0x0020 | 0x0400 | 0x0010, false, game.Id);
        if (p == IntPtr.Zero) throw new Exception("无法设置游戏补丁，请保持启动器和游戏使用相同权限。");
        IntPtr mem = IntPtr.Zero;
        bool committed = false;
        try
        {
            uint module_base = U(module.BaseAddress);
            uint site = module_base + 0x204B, descriptor = module_base + 0xA03C;
            byte[] state = Read(p, P(descriptor), 24);
            // The descriptor must already hold the expected length fields and one of the two
            // directory prefixes. Otherwise the module is treated as not yet initialised, and
            // Activate retries on "not-ready".
            if (BitConverter.ToUInt32(state, 16) != 4 || BitConverter.ToUInt32(state, 20) != 15 || (!StartsWith(state, AP2) && !StartsWith(state, APX))) throw new InvalidOperationException("not-ready");
            List<byte> expected = new List<byte>();
            expected.Add(0x68); expected.AddRange(BitConverter.GetBytes(descriptor));
            byte[] current = Read(p, P(site), 5);
            // An existing jump means a redirect is already installed. It counts as ours only if
            // the marker sits 0x100 bytes before the jump target, which matches the payload layout
            // below, so a second launch installs nothing.
            if (current[0] == 0xE9)
            {
                uint owned = site + 5 + BitConverter.ToUInt32(current, 1);
                if (!StartsWith(Read(p, P(owned - 0x100), Magic.Length), Magic)) throw new Exception("AP2 分支已被其他补丁修改。");
                // A redirect combined with a descriptor not pointing at AP2 indicates a mixed
                // state that the launcher refuses to repair in place.
                if (!StartsWith(state, AP2)) throw new Exception("发现新旧目录切换混用，请退出游戏再启动。");
                return;
            }
            // Any byte pattern other than the untouched push of the descriptor is left alone.
            if (!StartsWith(current, expected.ToArray())) throw new InvalidOperationException("not-ready");
            mem = VirtualAllocEx(p, IntPtr.Zero, (UIntPtr)4096, 0x3000, 0x04);
            if (mem == IntPtr.Zero) throw new Exception("分配补丁内存失败。");
            uint owner = U(mem);
            // Payload layout: marker at 0, replacement descriptor at 32 (prefix, plus the length
            // fields at 48 and 52, mirroring offsets 16 and 20 of the original), and stub code at
            // 256.
            byte[] payload = new byte[4096];
            Array.Copy(Magic, payload, Magic.Length);
            Array.Copy(APX, 0, payload, 32, APX.Length);
            Array.Copy(BitConverter.GetBytes(4), 0, payload, 48, 4);
            Array.Copy(BitConverter.GetBytes(15), 0, payload, 52, 4);
            byte[] stub = Stub(owner + 256, descriptor, owner + 32, site + 5);
            Array.Copy(stub, 0, payload, 256, stub.Length);
            Write(p, mem, payload);
            uint old;
            // The page is written while writable and only then switched to executable.
            if (!VirtualProtectEx(p, mem, (UIntPtr)4096, 0x20, out old)) throw new Exception("设置补丁内存权限失败。");
            FlushInstructionCache(p, mem, (UIntPtr)4096);
            byte[] redirect = Jump(site, owner + 256);
            // Up to 100 attempts, 20 ms apart, waiting for no thread to be inside the patch site.
            for (int attempt = 0; attempt < 100; attempt++)
                if (PatchWhilePaused(game, delegate()
                    {
                        uint old2;
                        if (!VirtualProtectEx(p, P(site), (UIntPtr)5, 0x40, out old2)) throw new Exception("设置分支权限失败。");
                        try
                        {
                            Write(p, P(site), redirect);
                            // The global descriptor is forced back to AP2, so only the redirect
                            // selects APX.
                            if (!StartsWith(state, AP2)) Write(p, P(descriptor), AP2);
                            FlushInstructionCache(p, P(site), (UIntPtr)5);
                            if (!StartsWith(Read(p, P(site), redirect.Length), redirect) || !StartsWith(Read(p, P(descriptor), AP2.Length), AP2)) throw new Exception("分支安装校验失败。");
                            committed = true;
                        }
                        catch
                        {
                            // On any failure the original 5 bytes are restored, so the game never
                            // keeps a half-written branch.
                            Write(p, P(site), expected.ToArray());
                            FlushInstructionCache(p, P(site), (UIntPtr)5);
                            throw;
                        }
                        finally { uint ignored; VirtualProtectEx(p, P(site), (UIntPtr)5, old2, out ignored); }
                    }, site))
                    break;
                else Thread.Sleep(20);
            // Unset here means every attempt found a thread at the site.
            if (!committed) throw new Exception("游戏线程正在使用此分支，请退出游戏后再启动。");
        }
        finally { if (mem != IntPtr.Zero && !committed) VirtualFreeEx(p, mem, UIntPtr.Zero, 0x8000); CloseHandle(p); }
    }
    static Process FindRunning(string root)
    {
        foreach (Process p in Process.GetProcessesByName("AGE_ CHS"))
        {
            // Access to another process's main module can throw, for example on a privilege
            // mismatch. Such processes are skipped rather than aborting the search.
            try { if (Path.GetFullPath(p.MainModule.FileName).Equals(Path.Combine(root, "AGE_ CHS.exe"), StringComparison.OrdinalIgnoreCase)) return p; } catch { }
        }
        return null;
    }
    static void Activate(Process game)
    {
        // Polls for up to roughly 60 seconds (600 × 100 ms) until the module is loaded and its
        // descriptor is ready.
        for (int i = 0; i < 600; i++)
        {
            game.Refresh();
            if (game.HasExited) throw new Exception("游戏在补丁就绪前退出。");
            try
            {
                foreach (ProcessModule m in game.Modules)
                    if (m.ModuleName.Equals("AGEPatch.dll", StringComparison.OrdinalIgnoreCase)) { Install(game, m); return; }
            }
            catch (InvalidOperationException e) { if (e.Message != "not-ready") throw; }
            catch (Win32Exception) { }
            Thread.Sleep(100);
        }
        throw new Exception("等待汉化程序初始化超时。");
    }
    static void SelfTest(string root)
    {
        // Self-test builds a host function in the launcher's own process that copies the argument
        // onto its stack at the same frame offset the stub reads. It then runs the real stub with
        // the sentinels 0x11111111 (original) and 0x22222222 (replacement) and returns whichever
        // value was left pushed.
        IntPtr m = VirtualAlloc(IntPtr.Zero, (UIntPtr)4096, 0x3000, 0x40);
        if (m == IntPtr.Zero) throw new Exception("selftest allocation");
        try
        {
            uint owner = U(m), failure = owner + 256;
            List<byte> code = new List<byte>(new byte[] {
                0x55,0x8b,0xec,0x81,0xec,0x20,0x01,0,0,0x56,0x57,0x8d,0xbd,0xf0,0xfe,0xff,0xff,
                0x8b,0x75,8,0xac,0xaa,0x84,0xc0,0x75,0xfa });
            uint jump_site = owner + (uint)code.Count;
            code.AddRange(Jump(jump_site, failure));
            uint exit = owner + (uint)code.Count;
            code.AddRange(new byte[] { 0x58,0x5f,0x5e,0x8b,0xe5,0x5d,0xc2,4,0 });
            byte[] stub = Stub(failure, 0x11111111, 0x22222222, exit);
            Marshal.Copy(code.ToArray(), 0, m, code.Count);
            Marshal.Copy(stub, 0, P(failure), stub.Length);
            NativeTest test = (NativeTest)Marshal.GetDelegateForFunctionPointer(m, typeof(NativeTest));
            int checks = 0;
            List<string> names = new List<string>(); names.AddRange(Targets);
            foreach (string s in Targets) names.Add(s.ToLowerInvariant());
            // Near-misses: wrong prefix, extra suffix, missing letter, extension, and empty name.
            // All of these must yield the original sentinel.
            names.AddRange(new string[] { "$2$SC0220","$2$SC0820","$2$SC1250","$2$SC6230","$2$SPINIT","$2$CNINIT","$2$ITINIT","$2$SKINIT","$2$AUTORUN","$2$SP0222","$2$SP0222AX","$2$SP12530","$2$SP1256.BIN","$1$SP1256","SP1256","" });
            string bin = Path.Combine(root, "original_bin");
            if (Directory.Exists(bin))
                foreach (string f in Directory.GetFiles(bin, "*.BIN"))
                    names.Add(Path.GetFileNameWithoutExtension(f));
            foreach (string name in names)
            {
                bool target = false;
                // Only a case-insensitive exact match against a target is expected to return the
                // replacement.
                foreach (string expected in Targets) if (name.Equals(expected, StringComparison.OrdinalIgnoreCase)) target = true;
                IntPtr s = Marshal.StringToHGlobalAnsi(name);
                try
                {
                    int r = test(s);
                    if (r != (target ? 0x22222222 : 0x11111111)) throw new Exception("Native scope test failed: " + name);
                    checks++;
                }
                finally { Marshal.FreeHGlobal(s); }
            }
            File.WriteAllText(Path.Combine(root, "AP2范围验证.log"), "Native x86 branch tests passed: " + checks + Environment.NewLine +
                "Only four exact filename stems select APX; all other cases select the original AP2 descriptor.");
        }
        finally { VirtualFree(m, UIntPtr.Zero, 0x8000); }
    }
    [STAThread]
    static void Main(string[] args)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        try
        {
            if (args.Length == 1 && args[0] == "--selftest") { SelfTest(root); return; }
            string exe = Path.Combine(root, "AGE_ CHS.exe"), module = Path.Combine(root, "AGEPatch.dll");
            if (!File.Exists(exe) || !File.Exists(module)) throw new Exception("请将启动器放在原游戏目录。");
            // The patch offsets are valid only for this exact module build, identified by its
            // SHA-256 hash.
            if (Hash(module) != SupportedDll) throw new Exception("AGEPatch.dll 版本与本补丁不符。");
            foreach (string t in Targets)
                if (!File.Exists(Path.Combine(root, "CHS", "APX", t + ".BIN"))) throw new Exception("缺少回想脚本：" + t);
            // An already running game from this directory is reused. Install detects an existing
            // redirect and does not apply it twice.
            Process game = FindRunning(root) ?? Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = root, UseShellExecute = false });
            Activate(game);
            File.WriteAllText(Path.Combine(root, "AP2汉化启动.log"), "Scoped AP2 HS override v2 verified\r\n" +
                "Global directory: CHS/AP2/ (unchanged)\r\nOnly four exact HS filenames use CHS/APX/\r\n" +
                "Process ID: " + game.Id + "\r\n" + DateTime.Now.ToString("s"));
        }
        catch (Exception e)
        {
            try { File.WriteAllText(Path.Combine(root, "AP2启动错误.log"), e.ToString()); } catch { }
            MessageBox.Show(e.Message, "AP2 汉化启动", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
