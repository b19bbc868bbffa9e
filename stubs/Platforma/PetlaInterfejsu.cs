// Part of the console stand-in for the Windows platform: the one UI loop. It is MAUI's dispatcher
// and the SynchronizationContext of its thread, so the page's awaits, MainThread calls, timers and
// animation ticks all run here, one at a time, as on a platform's UI thread.
using Microsoft.Maui.Dispatching;

namespace DantesPatcher.Platforma;

public class PetlaInterfejsu : SynchronizationContext, IDispatcher, IDispatcherProvider
{
	private readonly object _blokada = new();
	private readonly Queue<Action> _kolejka = new();
	private readonly List<(DateTime Termin, Action Akcja)> _odroczone = new();
	private readonly int _watek = Environment.CurrentManagedThreadId;
	private int _operacje;

	// Async void methods (the tapped handlers, OnAppearing) that have not finished yet.
	public bool OperacjeTrwaja => Volatile.Read(ref _operacje) > 0;

	public bool IsDispatchRequired => Environment.CurrentManagedThreadId != _watek;

	public IDispatcher? GetForCurrentThread()
	{
		return IsDispatchRequired ? null : this;
	}

	public bool Dispatch(Action action)
	{
		lock (_blokada)
		{
			_kolejka.Enqueue(action);
			Monitor.PulseAll(_blokada);
		}

		return true;
	}

	public bool DispatchDelayed(TimeSpan delay, Action action)
	{
		lock (_blokada)
		{
			_odroczone.Add((DateTime.UtcNow + delay, action));
			Monitor.PulseAll(_blokada);
		}

		return true;
	}

	public IDispatcherTimer CreateTimer()
	{
		return new ZegarPetli(this);
	}

	public override void Post(SendOrPostCallback d, object? state)
	{
		Dispatch(() => d(state));
	}

	public override SynchronizationContext CreateCopy()
	{
		return this;
	}

	public override void OperationStarted()
	{
		Interlocked.Increment(ref _operacje);
	}

	public override void OperationCompleted()
	{
		Interlocked.Decrement(ref _operacje);
	}

	// Runs queued work until krokBezczynnosci, called whenever the queue is empty, says to stop.
	// It may queue more work; when it queued none, the loop sleeps until work arrives or a delayed
	// action falls due.
	public void Uruchom(Func<bool> krokBezczynnosci)
	{
		while (true)
		{
			Action? akcja = Pobierz();

			if (akcja is not null)
			{
				akcja();
				continue;
			}

			if (!krokBezczynnosci())
			{
				return;
			}

			lock (_blokada)
			{
				if (_kolejka.Count > 0)
				{
					continue;
				}

				TimeSpan czekaj = Timeout.InfiniteTimeSpan;

				if (_odroczone.Count > 0)
				{
					czekaj = _odroczone.Min(o => o.Termin) - DateTime.UtcNow;

					if (czekaj < TimeSpan.Zero)
					{
						continue;
					}
				}

				Monitor.Wait(_blokada, czekaj);
			}
		}
	}

	private Action? Pobierz()
	{
		lock (_blokada)
		{
			DateTime teraz = DateTime.UtcNow;

			for (int i = 0; i < _odroczone.Count; i++)
			{
				if (_odroczone[i].Termin <= teraz)
				{
					_kolejka.Enqueue(_odroczone[i].Akcja);
					_odroczone.RemoveAt(i--);
				}
			}

			return _kolejka.Count > 0 ? _kolejka.Dequeue() : null;
		}
	}

	private class ZegarPetli : IDispatcherTimer
	{
		private readonly PetlaInterfejsu _petla;
		private int _uruchomienie;

		public ZegarPetli(PetlaInterfejsu petla)
		{
			_petla = petla;
		}

		public TimeSpan Interval { get; set; }

		public bool IsRepeating { get; set; } = true;

		public bool IsRunning { get; private set; }

		public event EventHandler? Tick;

		public void Start()
		{
			if (IsRunning)
			{
				return;
			}

			IsRunning = true;
			Zaplanuj(++_uruchomienie);
		}

		public void Stop()
		{
			IsRunning = false;
			_uruchomienie++;
		}

		// Each start gets its own number, so a tick planned before a Stop never fires.
		private void Zaplanuj(int uruchomienie)
		{
			_petla.DispatchDelayed(Interval, () =>
			{
				if (uruchomienie != _uruchomienie)
				{
					return;
				}

				IsRunning = IsRepeating;
				Tick?.Invoke(this, EventArgs.Empty);

				if (IsRunning && uruchomienie == _uruchomienie)
				{
					Zaplanuj(uruchomienie);
				}
			});
		}
	}
}
