/*
 * Runs the whole program against a generated game folder and checks installing: patched files with
 * the originals kept as .bak, a detected emulator folder, a cancelled picker, a patch that does
 * not fit, a second install and a missing game file.
 */
namespace DantesPatcher.Tests;

public class InstalacjaTesty
{
	/// <summary>
	/// This is relative to HOME; Gra puts Usrdir here so the game can be detected there.
	/// </summary>
	private const string FolderEmulatora = "Desktop/RPCS3/dev_hdd0/game/BLES00714/USRDIR";

	[Fact]
	public void InstalacjaPatchujePlikiIZostawiaOryginalyWBak()
	{
		using var gra = new Gra();

		var (kod, wyjscie) = Start.Uruchom(gra.Home, "zainstaluj", "ok", "ok", gra.Usrdir, "ok");

		Assert.Equal(0, kod);
		Assert.Contains("100%", wyjscie);
		Assert.Contains("SPOLSZCZENIE ZAINSTALOWANE", wyjscie);
		SprawdzZainstalowane(gra);
	}

	[Fact]
	public void WykrytyFolderEmulatoraPrzyjety()
	{
		using var gra = new Gra(FolderEmulatora);

		// Tak accepts the detected folder, so no path line is needed.
		var (_, wyjscie) = Start.Uruchom(gra.Home, "zainstaluj", "ok", "tak");

		Assert.Contains("[?] Wykryto grę!", wyjscie);
		SprawdzZainstalowane(gra);
	}

	[Fact]
	public void BezWybranegoFolderuNicSieNieZmienia()
	{
		using var gra = new Gra();

		// Empty lines answer every prompt; the one that reaches the folder picker cancels it.
		var (kod, wyjscie) = Start.Uruchom(gra.Home, "zainstaluj", "", "", "");

		Assert.Equal(0, kod);
		Assert.Contains("NIE WYBRANO FOLDERU", wyjscie);
		Assert.Equal(gra.Oryginaly[0], gra.Plik("BIGFILE0.VIV"));
		Assert.Empty(Directory.GetFiles(gra.Usrdir, "*.bak"));
	}

	[Fact]
	public void NiepasujacaLatkaZostawiaPlikGryBezZmian()
	{
		using var gra = new Gra(pasujacaLatka: false);

		// Input ends after the path, so any later prompt gets an empty answer.
		var (kod, wyjscie) = Start.Uruchom(gra.Home, "zainstaluj", "ok", "ok", gra.Usrdir);

		Assert.Equal(0, kod);
		int diagnostyka = wyjscie.IndexOf("[?] Diagnostyka xDelta");
		Assert.InRange(diagnostyka, 0, wyjscie.IndexOf("BŁĄD PATCHOWANIA"));
		Assert.Equal(gra.Oryginaly[0], gra.Plik("BIGFILE0.VIV"));
		Assert.Empty(Directory.GetFiles(gra.Usrdir, "*.tmp*"));
	}

	[Fact]
	public void PonownaInstalacjaPatchujeBakZamiastSpolszczonegoPliku()
	{
		using var gra = new Gra();
		string[] instalacja = { "zainstaluj", "ok", "ok", gra.Usrdir, "ok" };

		// The translated file no longer fits the patch, so a clean second install shows that it
		// patched the .bak.
		var (_, wyjscie) = Start.Uruchom(gra.Home, instalacja.Concat(instalacja).ToArray());

		Assert.Equal(2, wyjscie.Split("SPOLSZCZENIE ZAINSTALOWANE").Length - 1);
		Assert.DoesNotContain("BŁĄD", wyjscie);
		SprawdzZainstalowane(gra);
	}

	[Fact]
	public void BezPlikowGryIBackupuInstalacjaStaje()
	{
		using var gra = new Gra();
		// With no .bak either, there is nothing to patch from, and no backup may be made of the
		// other file.
		File.Delete(Path.Combine(gra.Usrdir, "BIGFILE0.VIV"));

		var (_, wyjscie) = Start.Uruchom(gra.Home, "zainstaluj", "ok", "ok", gra.Usrdir);

		Assert.Contains("BRAK PLIKÓW GRY", wyjscie);
		Assert.Empty(Directory.GetFiles(gra.Usrdir, "*.bak"));
	}

	internal static void SprawdzZainstalowane(Gra gra)
	{
		for (int i = 0; i < Gra.Pliki.Length; i++)
		{
			Assert.Equal(gra.Spolszczone[i], gra.Plik(Gra.Pliki[i]));
			Assert.Equal(gra.Oryginaly[i], gra.Plik(Gra.Pliki[i] + ".bak"));
		}
	}
}
