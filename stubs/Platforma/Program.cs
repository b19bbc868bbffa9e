// The console stand-in for the Windows platform's start: it creates the app as MauiProgram builds
// it, opens its window with the handlers a platform would give, runs the UI loop until the input
// ends and nothing is running, then closes the window.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace DantesPatcher.Platforma;

public static class Program
{
	public static int Main(string[] args)
	{
		var petla = new PetlaInterfejsu();
		SynchronizationContext.SetSynchronizationContext(petla);
		DispatcherProvider.SetCurrent(petla);
		// Essentials takes its file system from the platform; MauiProgram registers none.
		typeof(FileSystem)
			.GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!
			.Invoke(null, new object[] { new PlikiAplikacji() });

		var ekran = new Ekran(petla, Console.In);
		MauiApp mauiApp = MauiProgram.CreateMauiApp();
		var kontekst = new MauiContext(
			new UslugiPlatformy(mauiApp.Services, petla, ekran.PokazPytanieAsync));

		var aplikacja = mauiApp.Services.GetRequiredService<IApplication>();
		aplikacja.Handler = new UchwytElementu<Application, object>(kontekst);

		// The window is added to the application and its page appears inside this call.
		var okno = (Window)aplikacja.CreateWindow(new ActivationState(kontekst));
		okno.Handler = new UchwytElementu<Window, Microsoft.UI.Xaml.Window>(kontekst);
		okno.Page!.Handler = new UchwytStrony(kontekst);

		ekran.Pokaz(okno.Page);
		petla.Uruchom(ekran.KrokBezczynnosci);

		((IWindow)okno).Destroying();
		return 0;
	}
}
