using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

public class LauncherTests
{
	static readonly Type Launcher = Type.GetType("AP2ScopedLauncher, AP2ScopedLauncher", true);

	// Starts the built launcher under Mono in a fresh folder, as a user would in the wrong place,
	// and reads the error log that it writes next to itself while its message box stays open.
	[Theory]
	[InlineData(false, "请将启动器放在原游戏目录。")]
	[InlineData(true, "AGEPatch.dll 版本与本补丁不符。")]
	public void WrongFolderIsLogged(bool gameFiles, string message)
	{
		string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		string exe = Path.Combine(dir, "AP2ScopedLauncher.exe"), log = Path.Combine(dir, "AP2启动错误.log");
		File.Copy(Launcher.Assembly.Location, exe);
		if (gameFiles)
		{
			File.WriteAllText(Path.Combine(dir, "AGE_ CHS.exe"), "game");
			File.WriteAllText(Path.Combine(dir, "AGEPatch.dll"), "another build");
		}
		Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = dir });
		try
		{
			string text = "";
			for (int i = 0; i < 300 && !text.Contains(message); i++)
			{
				Thread.Sleep(100);
				if (File.Exists(log)) text = File.ReadAllText(log);
			}
			Assert.Contains(message, text);
		}
		finally
		{
			if (!p.HasExited) p.Kill();
			p.WaitForExit();
			Directory.Delete(dir, true);
		}
	}

	// Runs Stub's own output on a tiny x86 runner, the way SelfTest runs it natively: the name sits
	// NUL-terminated at ebp-0x110, and the value left pushed when the stub leaves is the result.
	[Fact]
	public void StubSelectsExactlyTheFourTargets()
	{
		string[] targets = { "$2$SP0222A", "$2$SP0222B", "$2$SP1253", "$2$SP1256" };
		foreach (string t in targets)
		{
			Assert.Equal(0x22222222u, RunStub(t));
			Assert.Equal(0x22222222u, RunStub(t.ToLowerInvariant()));
		}
		foreach (string t in new[] { "$2$SP0222", "$2$SP0222AX", "$2$SP12530", "$1$SP1256", "SP1256", "" })
			Assert.Equal(0x11111111u, RunStub(t));
	}

	const uint Address = 0x1000, Continuation = 0x3000, Frame = 0x8000, Top = 0xF000;
	static readonly byte[] Code = (byte[])Launcher.GetMethod("Stub", BindingFlags.NonPublic | BindingFlags.Static)
		.Invoke(null, new object[] { Address, 0x11111111u, 0x22222222u, Continuation });

	static uint RunStub(string name)
	{
		byte[] m = new byte[0x10000];
		Code.CopyTo(m, (int)Address);
		for (int i = 0; i < name.Length; i++) m[Frame - 0x110 + i] = (byte)name[i];
		// eax, ecx, edx, ebx, esp, ebp, esi, edi
		uint[] r = { 1, 2, 3, 4, Top, Frame, 7, 8 };
		uint[] before = (uint[])r.Clone();
		uint ip = Address;
		bool zf = false;
		Func<int, uint> d32 = a => BitConverter.ToUInt32(m, a);
		Action<uint> push = v => { r[4] -= 4; BitConverter.GetBytes(v).CopyTo(m, (int)r[4]); };
		Func<uint> pop = () => { uint v = d32((int)r[4]); r[4] += 4; return v; };
		for (int steps = 0; ip != Continuation; steps++)
		{
			Assert.True(steps < 10000 && ip >= Address && ip < Address + Code.Length, "stub left its code at " + ip.ToString("X"));
			int i = (int)ip;
			sbyte s8 = (sbyte)m[i + 2];
			switch (m[i])
			{
				case 0x68: push(d32(i + 1)); ip += 5; break;
				case 0x9c: push(zf ? 0x40u : 0u); ip += 1; break;
				case 0x9d: zf = (pop() & 0x40) != 0; ip += 1; break;
				case 0x60: { uint sp = r[4]; for (int k = 0; k < 8; k++) push(k == 4 ? sp : r[k]); ip += 1; break; }
				case 0x61: for (int k = 7; k >= 0; k--) { uint v = pop(); if (k != 4) r[k] = v; } ip += 1; break;
				case 0x0c: r[0] |= m[i + 1]; ip += 2; break;
				case 0x3c: zf = (byte)r[0] == m[i + 1]; ip += 2; break;
				case 0xe9: ip += 5 + d32(i + 1); break;
				case 0x8d: Assert.Equal(0xb5, m[i + 1]); r[6] = r[5] + d32(i + 2); ip += 6; break;
				case 0x8a: Assert.Equal(0x46, m[i + 1]); r[0] = r[0] & ~0xFFu | m[r[6] + s8]; ip += 3; break;
				case 0x80: Assert.Equal(0x7e, m[i + 1]); zf = m[r[6] + s8] == m[i + 3]; ip += 4; break;
				case 0xc7:
					Assert.True(m[i + 1] == 0x44 && m[i + 2] == 0x24, "mov form");
					BitConverter.GetBytes(d32(i + 4)).CopyTo(m, (int)(r[4] + (sbyte)m[i + 3]));
					ip += 8;
					break;
				case 0x0f: Assert.Equal(0x85, m[i + 1]); ip += 6 + (zf ? 0 : d32(i + 2)); break;
				default: throw new InvalidOperationException("unknown byte " + m[i].ToString("X2") + " at " + ip.ToString("X"));
			}
		}
		before[4] = Top - 4;
		Assert.Equal(before, r);
		return d32((int)r[4]);
	}
}
