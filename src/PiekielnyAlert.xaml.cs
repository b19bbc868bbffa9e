/*
 * An in-page overlay that shows one message or yes/no question at a time and lets callers await
 * the user's answer. Both public methods go through PrzygotujAsync, which fills the labels, picks
 * icon and colours by type, shows the view and creates a TaskCompletionSource. The button handlers
 * call Zakoncz, which hides the view and completes that source. Opening a second message before
 * the first is answered throws.
 */
namespace DantesPatcher;

public partial class PiekielnyAlert : ContentView
{
	/// <summary>
	/// Non-null exactly while a message is shown, so it doubles as the busy flag checked in
	/// PrzygotujAsync.
	/// </summary>
	private TaskCompletionSource<bool>? _oczekiwanie;
	private bool _potwierdzenie;

	public PiekielnyAlert()
	{
		InitializeComponent();
	}

	public Task PokazAsync(string tytul, string wiadomosc, string typ = "info")
	{
		return PokazWewnetrznieAsync(tytul, wiadomosc, typ, false);
	}

	public Task<bool> PotwierdzAsync(string tytul, string wiadomosc)
	{
		return PotwierdzWewnetrznieAsync(tytul, wiadomosc);
	}

	private async Task PokazWewnetrznieAsync(
		string tytul,
		string wiadomosc,
		string typ,
		bool potwierdzenie)
	{
		await PrzygotujAsync(tytul, wiadomosc, typ, potwierdzenie);
		await _oczekiwanie!.Task;
	}

	private async Task<bool> PotwierdzWewnetrznieAsync(
		string tytul,
		string wiadomosc)
	{
		await PrzygotujAsync(tytul, wiadomosc, "warning", true);
		return await _oczekiwanie!.Task;
	}

	private Task PrzygotujAsync(
		string tytul,
		string wiadomosc,
		string typ,
		bool potwierdzenie)
	{
		if (_oczekiwanie is not null)
		{
			throw new InvalidOperationException(
				"Komunikat jest już wyświetlany.");
		}

		_potwierdzenie = potwierdzenie;
		// Asynchronous continuations keep awaiting code from resuming inside the button click
		// handler.
		_oczekiwanie = new TaskCompletionSource<bool>(
			TaskCreationOptions.RunContinuationsAsynchronously);

		Tytul.Text = tytul;
		Wiadomosc.Text = wiadomosc;

		// Any unrecognised type, "info" included, gets the default style.
		switch (typ.ToLowerInvariant())
		{
			case "success":
				Ikona.Text = "✦";
				Ikona.TextColor = Color.FromArgb("#D6A64A");
				Tytul.TextColor = Color.FromArgb("#E7C77C");
				break;

			case "error":
				Ikona.Text = "✕";
				Ikona.TextColor = Color.FromArgb("#E13B43");
				Tytul.TextColor = Color.FromArgb("#F07878");
				break;

			case "warning":
				Ikona.Text = "⚠";
				Ikona.TextColor = Color.FromArgb("#D6A64A");
				Tytul.TextColor = Color.FromArgb("#E7C77C");
				break;

			default:
				Ikona.Text = "✦";
				Ikona.TextColor = Color.FromArgb("#C52B32");
				Tytul.TextColor = Color.FromArgb("#E8D6D0");
				break;
		}

		PrzyciskTak.IsVisible = potwierdzenie;
		// Without the Yes button, the single button reads OK and resolves the wait with false.
		PrzyciskNie.Text = potwierdzenie
			? "NIE"
			: "OK";

		IsVisible = true;
		InputTransparent = false;

		return Task.CompletedTask;
	}

	private void Zakoncz(bool wynik)
	{
		if (_oczekiwanie is null)
		{
			return;
		}

		var oczekiwanie = _oczekiwanie;
		// Cleared before completing, so a repeated click returns early and a new message can be
		// opened.
		_oczekiwanie = null;

		IsVisible = false;
		oczekiwanie.TrySetResult(wynik);
	}

	private void OnTakClicked(object sender, EventArgs e)
	{
		Zakoncz(true);
	}

	private void OnNieClicked(object sender, EventArgs e)
	{
		Zakoncz(false);
	}
}
