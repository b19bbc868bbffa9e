// Part of the console stand-in for the Windows platform: what a platform hands MAUI beside the
// app's own services. Handlers for the application, the window and the page (with no controls
// behind them), the animation ticker on the UI loop, the app package read from the program's
// folder, and the answers to DisplayAlertAsync.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace DantesPatcher.Platforma;

public class UchwytElementu<TWidok, TPlatforma> : ElementHandler<TWidok, TPlatforma>
	where TWidok : class, IElement
	where TPlatforma : class, new()
{
	public UchwytElementu(IMauiContext kontekst)
		: base(new PropertyMapper<IElement, IElementHandler>())
	{
		SetMauiContext(kontekst);
	}

	protected override TPlatforma CreatePlatformElement()
	{
		return new TPlatforma();
	}
}

public class UchwytStrony : ViewHandler<Page, object>
{
	public UchwytStrony(IMauiContext kontekst)
		: base(new PropertyMapper<IElement, IElementHandler>())
	{
		SetMauiContext(kontekst);
	}

	protected override object CreatePlatformView()
	{
		return new object();
	}
}

// The app's services, with the platform's animation manager and alert answers in front.
public class UslugiPlatformy : IServiceProvider, IKeyedServiceProvider
{
	private const string KluczAlertu = "Microsoft.Maui.Controls.DisplayAlert";

	private readonly IServiceProvider _aplikacja;
	private readonly IAnimationManager _animacje;
	private readonly Func<Page, AlertArguments, Task<bool>> _alert;

	public UslugiPlatformy(
		IServiceProvider aplikacja,
		IDispatcher petla,
		Func<Page, AlertArguments, Task<bool>> alert)
	{
		_aplikacja = aplikacja;
		_animacje = new AnimationManager(new ZegarAnimacji(petla));
		_alert = alert;
	}

	public object? GetService(Type serviceType)
	{
		return serviceType == typeof(IAnimationManager)
			? _animacje
			: _aplikacja.GetService(serviceType);
	}

	public object? GetKeyedService(Type serviceType, object? serviceKey)
	{
		return serviceKey is KluczAlertu && serviceType == _alert.GetType()
			? _alert
			: ((IKeyedServiceProvider)_aplikacja).GetKeyedService(serviceType, serviceKey);
	}

	public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
	{
		return GetKeyedService(serviceType, serviceKey)
			?? throw new InvalidOperationException($"Brak usługi {serviceType} ({serviceKey}).");
	}
}

// Fires the animation frames on the UI loop, as a platform's ticker does on its UI thread.
public class ZegarAnimacji : ITicker
{
	private readonly IDispatcherTimer _zegar;

	public ZegarAnimacji(IDispatcher petla)
	{
		_zegar = petla.CreateTimer();
		_zegar.Tick += (_, _) => Fire?.Invoke();
	}

	public bool IsRunning => _zegar.IsRunning;

	public bool SystemEnabled => true;

	public int MaxFps { get; set; } = 60;

	public Action? Fire { get; set; }

	public void Start()
	{
		_zegar.Interval = TimeSpan.FromMilliseconds(1000.0 / MaxFps);
		_zegar.Start();
	}

	public void Stop()
	{
		_zegar.Stop();
	}
}

// An unpackaged Windows app reads its package files from the program's folder.
public class PlikiAplikacji : IFileSystem
{
	public string CacheDirectory => Path.GetTempPath();

	public string AppDataDirectory =>
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

	public Task<Stream> OpenAppPackageFileAsync(string filename)
	{
		return Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
	}

	public Task<bool> AppPackageFileExistsAsync(string filename)
	{
		return Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
	}
}
