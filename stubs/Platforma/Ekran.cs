// Part of the console stand-in for the Windows platform: the page's screen and the user's hands.
// It prints the visible labels, their changes, each PiekielnyAlert and each question, and hands
// each input line to what waits for the user: an open alert, a question, the folder picker, or
// else a tap on the element whose text starts with the line.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using Microsoft.Maui.Controls.Internals;

namespace DantesPatcher.Platforma;

public class Ekran
{
	private static Ekran? _biezacy;

	private static readonly MethodInfo WyslijStukniecie = typeof(TapGestureRecognizer)
		.GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

	private readonly PetlaInterfejsu _petla;
	private readonly ConcurrentQueue<string> _linie = new();
	private volatile bool _koniecWejscia;
	private Page? _strona;
	private PiekielnyAlert? _otwartyAlert;
	private Action<string>? _odpowiedz;

	public Ekran(PetlaInterfejsu petla, TextReader wejscie)
	{
		_petla = petla;
		_biezacy = this;

		var czytnik = new Thread(() =>
		{
			while (wejscie.ReadLine() is { } linia)
			{
				_linie.Enqueue(linia);
				_petla.Dispatch(() => { });
			}

			_koniecWejscia = true;
			_petla.Dispatch(() => { });
		});
		czytnik.IsBackground = true;
		czytnik.Start();
	}

	// The folder picker's question: the answer is the next input line.
	public static Task<string> ZapytajAsync(string pytanie)
	{
		return _biezacy!.Zapytaj(pytanie);
	}

	public async Task<bool> PokazPytanieAsync(Page strona, AlertArguments pytanie)
	{
		var przyciski = new[] { pytanie.Accept, pytanie.Cancel }
			.Where(tekst => !string.IsNullOrEmpty(tekst))
			.Select(tekst => $"[ {tekst} ]");

		string linia = await Zapytaj(
			$"[?] {pytanie.Title}",
			pytanie.Message,
			string.Join(" ", przyciski));

		return pytanie.Accept is not null &&
			string.Equals(linia, pytanie.Accept, StringComparison.OrdinalIgnoreCase);
	}

	public void Pokaz(Page strona)
	{
		_strona = strona;

		foreach (var element in strona.GetVisualTreeDescendants())
		{
			if (element is Label etykieta)
			{
				if (Widoczny(etykieta) && !string.IsNullOrEmpty(etykieta.Text))
				{
					Console.WriteLine(etykieta.Text);
				}

				etykieta.PropertyChanged += OnEtykietaZmieniona;
			}
			else if (element is PiekielnyAlert alert)
			{
				alert.PropertyChanged += OnAlertZmieniony;
			}
		}
	}

	// Called by the UI loop whenever it has nothing queued; false ends the program.
	public bool KrokBezczynnosci()
	{
		bool koniec = _koniecWejscia;

		if (_otwartyAlert is not null || _odpowiedz is not null)
		{
			// At the end of input whatever waits is answered as by an empty line.
			string? linia = _linie.TryDequeue(out var nastepna) ? nastepna : koniec ? "" : null;

			if (linia is not null)
			{
				_petla.Dispatch(() => Odpowiedz(linia));
			}

			return true;
		}

		// A tap waits until the handler of the previous one has finished.
		if (_petla.OperacjeTrwaja)
		{
			return true;
		}

		if (_linie.TryDequeue(out var doStukniecia))
		{
			_petla.Dispatch(() => Stuknij(doStukniecia));
			return true;
		}

		return !koniec;
	}

	private Task<string> Zapytaj(params string[] tresc)
	{
		foreach (var linia in tresc)
		{
			Console.WriteLine(linia);
		}

		var odpowiedz = new TaskCompletionSource<string>(
			TaskCreationOptions.RunContinuationsAsynchronously);
		_odpowiedz = odpowiedz.SetResult;
		return odpowiedz.Task;
	}

	private void Odpowiedz(string linia)
	{
		if (_otwartyAlert is { } alert)
		{
			var tak = alert.FindByName<Button>("PrzyciskTak");
			bool kliknijTak = tak.IsVisible &&
				string.Equals(linia, "tak", StringComparison.OrdinalIgnoreCase);

			(kliknijTak ? tak : alert.FindByName<Button>("PrzyciskNie")).SendClicked();
		}
		else if (_odpowiedz is { } odpowiedz)
		{
			_odpowiedz = null;
			odpowiedz(linia);
		}
	}

	private void Stuknij(string linia)
	{
		var cele = _strona!.GetVisualTreeDescendants()
			.OfType<View>()
			.Where(widok => Widoczny(widok) && widok.IsEnabled)
			.SelectMany(widok => widok.GestureRecognizers
				.OfType<TapGestureRecognizer>()
				.Select(gest => (Widok: widok, Gest: gest, Teksty: widok
					.GetVisualTreeDescendants()
					.OfType<Label>()
					.Select(etykieta => etykieta.Text ?? "")
					.ToList())))
			.ToList();

		var cel = cele.FirstOrDefault(c => linia.Length > 0 &&
			c.Teksty.Any(tekst => tekst.StartsWith(linia, StringComparison.OrdinalIgnoreCase)));

		if (cel.Widok is null)
		{
			Console.WriteLine($"Nic nie stuknięto: „{linia}”. Można stuknąć: " +
				string.Join(", ", cele.Select(c => c.Teksty.FirstOrDefault())));
			return;
		}

		WyslijStukniecie.Invoke(cel.Gest, new object?[] { cel.Widok, null });
	}

	private void OnEtykietaZmieniona(object? sender, PropertyChangedEventArgs e)
	{
		if (sender is Label etykieta &&
			e.PropertyName == Label.TextProperty.PropertyName &&
			Widoczny(etykieta))
		{
			Console.WriteLine(etykieta.Text);
		}
	}

	private void OnAlertZmieniony(object? sender, PropertyChangedEventArgs e)
	{
		if (sender is not PiekielnyAlert alert || e.PropertyName != VisualElement.IsVisibleProperty.PropertyName)
		{
			return;
		}

		if (!alert.IsVisible)
		{
			_otwartyAlert = null;
			return;
		}

		_otwartyAlert = alert;
		var przyciski = new[] { "PrzyciskTak", "PrzyciskNie" }
			.Select(nazwa => alert.FindByName<Button>(nazwa))
			.Where(przycisk => przycisk.IsVisible)
			.Select(przycisk => $"[ {przycisk.Text} ]");

		Console.WriteLine($"[{alert.FindByName<Label>("Ikona").Text}] {alert.FindByName<Label>("Tytul").Text}");
		Console.WriteLine(alert.FindByName<Label>("Wiadomosc").Text);
		Console.WriteLine(string.Join(" ", przyciski));
	}

	private static bool Widoczny(VisualElement element)
	{
		for (Element? biezacy = element; biezacy is not null; biezacy = biezacy.Parent)
		{
			if (biezacy is VisualElement { IsVisible: false })
			{
				return false;
			}
		}

		return true;
	}
}
