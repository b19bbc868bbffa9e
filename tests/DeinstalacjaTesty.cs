/*
 * Tests uninstalling through the whole program, and drives PiekielnyAlert directly by clicking its
 * buttons to check its results, labels and icons.
 */
namespace DantesPatcher.Tests;

public class DeinstalacjaTesty
{
	[Fact]
	public void DeinstalacjaPrzywracaOryginalyAPotemNieMaCzegoPrzywracac()
	{
		using var gra = new Gra();
		// Puts each file in the installed state: the original becomes the .bak and the translated
		// bytes take its name.
		for (int i = 0; i < Gra.Pliki.Length; i++)
		{
			File.Move(Path.Combine(gra.Usrdir, Gra.Pliki[i]), Path.Combine(gra.Usrdir, Gra.Pliki[i] + ".bak"));
			File.WriteAllBytes(Path.Combine(gra.Usrdir, Gra.Pliki[i]), gra.Spolszczone[i]);
		}

		// The first line taps the element labelled odinstaluj; the later lines answer the prompts
		// in order, with Usrdir going to the folder picker.
		string[] deinstalacja = { "odinstaluj", "ok", gra.Usrdir, "ok" };
		var (kod, wyjscie) = Start.Uruchom(gra.Home, deinstalacja.Concat(deinstalacja).ToArray());

		Assert.Equal(0, kod);
		// IndexOf gives -1 for missing text, so this needs both messages, with SUKCES before
		// INFORMACJA.
		Assert.InRange(wyjscie.IndexOf("[✦] SUKCES"), 0, wyjscie.IndexOf("[✦] INFORMACJA"));
		Assert.Empty(Directory.GetFiles(gra.Usrdir, "*.bak"));
		for (int i = 0; i < Gra.Pliki.Length; i++)
		{
			Assert.Equal(gra.Oryginaly[i], gra.Plik(Gra.Pliki[i]));
		}
	}
}

public class PiekielnyAlertTesty
{
	[Fact]
	public async Task PotwierdzAsyncDajeTakLubNieIJednoPytanieNaRaz()
	{
		var alert = new PiekielnyAlert();
		var tak = alert.FindByName<Button>("PrzyciskTak");
		var nie = alert.FindByName<Button>("PrzyciskNie");

		var pierwsze = alert.PotwierdzAsync("PYTANIE", "Czy na pewno?");
		Assert.True(tak.IsVisible);
		Assert.Equal("NIE", nie.Text);
		// While a question is open, a second one is refused rather than queued.
		await Assert.ThrowsAsync<InvalidOperationException>(() => alert.PokazAsync("DRUGI", "Treść"));
		tak.SendClicked();
		Assert.True(await pierwsze);

		var drugie = alert.PotwierdzAsync("PYTANIE", "Czy na pewno?");
		nie.SendClicked();
		Assert.False(await drugie);
		Assert.False(alert.IsVisible);
	}

	[Fact]
	public async Task PokazAsyncMaJedenPrzyciskOkIIkoneWedlugTypu()
	{
		var alert = new PiekielnyAlert();
		var nie = alert.FindByName<Button>("PrzyciskNie");

		// The type names differ in case, and an unknown type falls back to ✦.
		foreach (var (typ, ikona) in new[] { ("error", "✕"), ("WARNING", "⚠"), ("cokolwiek", "✦") })
		{
			var komunikat = alert.PokazAsync("KOMUNIKAT", "Treść", typ);
			Assert.False(alert.FindByName<Button>("PrzyciskTak").IsVisible);
			Assert.Equal("OK", nie.Text);
			Assert.Equal(ikona, alert.FindByName<Label>("Ikona").Text);
			nie.SendClicked();
			await komunikat;
		}
	}
}
