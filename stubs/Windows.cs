// Stand-ins for the Windows and Windows App SDK pieces that MainPage touches (the folder picker,
// the window handle, the native window and element, the hand cursor). Windows does not run here:
// the picker asks for the folder on the console, and the rest only lets the page's code run.
using DantesPatcher.Platforma;

namespace Windows.Storage
{
	public class StorageFolder
	{
		public StorageFolder(string path)
		{
			Path = path;
		}

		public string Path { get; }
	}
}

namespace Windows.Storage.Pickers
{
	public class FolderPicker
	{
		public IList<string> FileTypeFilter { get; } = new List<string>();

		// The next input line is the folder's path; an empty line cancels, as closing the dialog does.
		public async Task<StorageFolder?> PickSingleFolderAsync()
		{
			string sciezka = await Ekran.ZapytajAsync(
				"[?] WYBIERZ FOLDER: wpisz ścieżkę folderu (pusta linia anuluje)");

			return sciezka.Length == 0 ? null : new StorageFolder(sciezka);
		}
	}
}

namespace WinRT.Interop
{
	public static class WindowNative
	{
		public static IntPtr GetWindowHandle(object target)
		{
			return new IntPtr(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(target));
		}
	}

	public static class InitializeWithWindow
	{
		// A console has no owner window to tie the picker to.
		public static void Initialize(object target, IntPtr hwnd)
		{
		}
	}
}

namespace Microsoft.UI.Xaml
{
	public class UIElement
	{
	}

	public class Window
	{
	}
}

namespace Microsoft.UI.Input
{
	public enum InputSystemCursorShape
	{
		Hand
	}

	public class InputSystemCursor
	{
		// There is no pointer here; the cursor is a token that nothing draws.
		public static InputSystemCursor Create(InputSystemCursorShape type)
		{
			return new InputSystemCursor();
		}
	}
}
