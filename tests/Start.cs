using System.Diagnostics;
using DantesPatcher.Platforma;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DantesPatcher.Tests;

// Runs the program's own start, Program.Main, on a thread of its own, with the console's input
// and output redirected and HOME pointed at a folder of the test's.
internal sealed class Start
{
	private readonly StringWriter _wyjscie = new();
	private readonly Thread _watek;
	private int _kod = -1;

	public Start(TextReader wejscie, string home)
	{
		Environment.SetEnvironmentVariable("HOME", home);
		Console.SetIn(wejscie);
		Console.SetOut(_wyjscie);
		_watek = new Thread(() => _kod = Program.Main(Array.Empty<string>()));
		_watek.Start();
	}

	public static (int Kod, string Wyjscie) Uruchom(string home, params string[] linie)
	{
		return new Start(new StringReader(string.Join("\n", linie) + "\n"), home).Zakoncz();
	}

	public (int Kod, string Wyjscie) Zakoncz()
	{
		bool zakonczony = _watek.Join(TimeSpan.FromSeconds(60));
		Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
		Assert.True(zakonczony, "Program nie zakończył się: " + _wyjscie);
		return (_kod, _wyjscie.ToString());
	}
}

// Two game files with their translation patches, made with xdelta3 and put where the program
// reads them; a patch can be made against other content so that it does not fit.
internal sealed class Gra : IDisposable
{
	public static readonly string[] Pliki = { "BIGFILE0.VIV", "BIGFILE1.VIV" };

	private readonly string _katalog = Directory.CreateTempSubdirectory("gra").FullName;

	public Gra(string? usrdir = null, bool pasujacaLatka = true)
	{
		Home = Path.Combine(_katalog, "home");
		Usrdir = usrdir is null ? Path.Combine(_katalog, "USRDIR") : Path.Combine(Home, usrdir);
		Directory.CreateDirectory(Home);
		Directory.CreateDirectory(Usrdir);
		Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "pl-patch"));

		for (int i = 0; i < Pliki.Length; i++)
		{
			var oryginal = new byte[200_000 + i * 1000];
			Random.Shared.NextBytes(oryginal);
			var zrodloLatki = (byte[])oryginal.Clone();
			if (!pasujacaLatka)
			{
				// A patch made for another version of the file.
				"INNA WERSJA GRY"u8.CopyTo(zrodloLatki.AsSpan(100));
			}

			// The translated file swaps the halves, so a patch applied to it again does not fit.
			var spolszczony = zrodloLatki[(zrodloLatki.Length / 2)..].Concat(zrodloLatki[..(zrodloLatki.Length / 2)]).ToArray();
			"POLSKI"u8.CopyTo(spolszczony.AsSpan(1000));
			File.WriteAllBytes(Path.Combine(Usrdir, Pliki[i]), oryginal);
			Oryginaly.Add(oryginal);
			Spolszczone.Add(spolszczony);

			string zrodlo = Path.Combine(_katalog, $"zrodlo{i}");
			string cel = Path.Combine(_katalog, $"cel{i}");
			File.WriteAllBytes(zrodlo, zrodloLatki);
			File.WriteAllBytes(cel, spolszczony);
			Xdelta("-e", "-f", "-s", zrodlo, cel, Latka(i));
		}
	}

	public string Home { get; }

	public string Usrdir { get; }

	public List<byte[]> Oryginaly { get; } = new();

	public List<byte[]> Spolszczone { get; } = new();

	public byte[] Plik(string nazwa) => File.ReadAllBytes(Path.Combine(Usrdir, nazwa));

	public void Dispose()
	{
		Directory.Delete(_katalog, true);

		for (int i = 0; i < Pliki.Length; i++)
		{
			File.Delete(Latka(i));
		}
	}

	private static string Latka(int i) =>
		Path.Combine(AppContext.BaseDirectory, "pl-patch", $"patch{i}.xdelta");

	private static void Xdelta(params string[] argumenty)
	{
		using var proces = Process.Start("xdelta3", argumenty);
		proces.WaitForExit();
		Assert.Equal(0, proces.ExitCode);
	}
}
