// Stand-in for the Plugin.Maui.Audio package, which the registry here does not serve; this
// machine has no sound device either. It keeps the stream and says on the console what it
// would play.
using System.Globalization;

namespace Plugin.Maui.Audio;

public interface IAudioPlayer : IDisposable
{
	bool Loop { get; set; }

	double Volume { get; set; }

	void Play();

	void Stop();
}

public class AudioManager
{
	public static AudioManager Current { get; } = new();

	public IAudioPlayer CreatePlayer(Stream audioStream)
	{
		return new AudioPlayer(audioStream);
	}

	private class AudioPlayer : IAudioPlayer
	{
		private readonly Stream _strumien;

		public AudioPlayer(Stream strumien)
		{
			_strumien = strumien;
		}

		public bool Loop { get; set; }

		public double Volume { get; set; } = 1;

		public void Play()
		{
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
				"[muzyka] gra: {0} B, pętla: {1}, głośność: {2}",
				_strumien.Length, Loop ? "tak" : "nie", Volume));
		}

		public void Stop()
		{
			Console.WriteLine("[muzyka] zatrzymana");
		}

		public void Dispose()
		{
			_strumien.Dispose();
		}
	}
}
