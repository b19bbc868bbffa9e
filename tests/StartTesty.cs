/*
 * Starts the program with input from a pipe that stays open, so the program keeps running while
 * the test reads the live page on its UI loop. The test then closes the pipe to end the program
 * and checks the music output.
 */
using System.IO.Pipes;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;

namespace DantesPatcher.Tests;

public class StartTesty
{
	[Fact]
	public async Task StronaPojawiaSieZOgniemAnimacjamiIMuzyka()
	{
		using var gra = new Gra();
		using var pisz = new AnonymousPipeServerStream(PipeDirection.Out);
		var poprzednia = Application.Current;
		var start = new Start(
			new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, pisz.ClientSafePipeHandle)),
			gra.Home);

		Page? strona = null;
		// Polls for up to 30 seconds until a new Application has a window with a page.
		for (int i = 0; i < 300 && strona is null; i++)
		{
			await Task.Delay(100);
			strona = Application.Current == poprzednia
				? null
				: Application.Current?.Windows.FirstOrDefault()?.Page;
		}

		Assert.IsType<MainPage>(strona);
		var (plomienie, iskry, przesuniecie) = await strona.Dispatcher.DispatchAsync(() =>
		{
			var ogien = strona.FindByName<AbsoluteLayout>("EfektyOgnia").Children.OfType<Ellipse>().ToList();
			// Flames are the ellipses wider than 5, and sparks are exactly 5 wide.
			return (ogien.Count(e => e.WidthRequest > 5), ogien.Count(e => e.WidthRequest == 5),
				strona.FindByName<Image>("TloPiekla").TranslationX);
		});
		// A changed TranslationX after this pause shows the background animation is ticking.
		await Task.Delay(300);
		var poPrzesunieciu = await strona.Dispatcher.DispatchAsync(
			() => strona.FindByName<Image>("TloPiekla").TranslationX);

		pisz.Dispose();
		var (kod, wyjscie) = start.Zakoncz();

		Assert.Equal(8, plomienie);
		Assert.Equal(60, iskry);
		Assert.NotEqual(przesuniecie, poPrzesunieciu);
		long bajty = new FileInfo(System.IO.Path.Combine(AppContext.BaseDirectory, "pieklo.mp3")).Length;
		Assert.Contains($"[muzyka] gra: {bajty} B, pętla: tak, głośność: 0.2", wyjscie);
		Assert.EndsWith("[muzyka] zatrzymana", wyjscie.TrimEnd());
		Assert.Equal(0, kod);
	}
}
