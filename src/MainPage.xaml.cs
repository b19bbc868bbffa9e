/*
 * Installs and removes a translation patch for two game archive files in a folder the user picks,
 * and drives an animated page with background music. Installing auto-detects a folder from fixed
 * candidate paths or opens a folder picker. For each archive it keeps a one-time .bak copy,
 * rebuilds the file from that copy with the external xdelta3 tool into a temporary file, and swaps
 * the result in through an .old rename. Uninstalling moves each .bak back over its archive.
 * OnAppearing starts looping animations, flame and spark effects and music once, and
 * OnDisappearing stops them through a shared flag.
 */
using Microsoft.Maui.Storage;
using Plugin.Maui.Audio;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace DantesPatcher;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Set on the first call to UtworzEfektyOgnia so that flames and sparks are added to the layout
    /// only once.
    /// </summary>
    private bool _efektyOgniaUtworzone;
    /// <summary>
    /// Shared by flame and spark creation and by their animation loops for sizes, positions, delays
    /// and durations.
    /// </summary>
    private readonly Random _losuj =
        new();
    private IAudioPlayer? _muzyka;
    /// <summary>
    /// Keeps UruchomMuzykeAsync from creating a second player; OnDisappearing clears it so the next
    /// appearance creates a new one.
    /// </summary>
    private bool _muzykaUruchomiona;
    /// <summary>
    /// Every animation loop checks this between steps and exits once OnDisappearing clears it.
    /// </summary>
    private bool _animacjeUruchomione;

    /// <summary>
    /// Maps each archive name inside the chosen folder to its patch path relative to
    /// AppContext.BaseDirectory. Install and uninstall both iterate these pairs, and each archive
    /// gets .bak, .tmp and .old siblings next to it.
    /// </summary>
    private readonly Dictionary<string, string> PlikiModyfikacji = new()
{
    { "BIGFILE0.VIV", Path.Combine("pl-patch", "patch0.xdelta") },
    { "BIGFILE1.VIV", Path.Combine("pl-patch", "patch1.xdelta") }
};

    public MainPage()
    {
        InitializeComponent();
        // Adds a mapper entry under the key "Cursor". When it runs for a Border or Label whose
        // platform view is a WinUI UIElement, it sets the protected ProtectedCursor property to
        // the hand cursor through reflection. Any failure is swallowed, so the view keeps its
        // default cursor.
        Microsoft.Maui.Handlers.ElementHandler.ElementMapper.Add("Cursor", (handler, view) =>
        {
            if (view is Microsoft.Maui.Controls.Border || view is Microsoft.Maui.Controls.Label)
            {
                var nativeView = handler.PlatformView as Microsoft.UI.Xaml.UIElement;
                if (nativeView != null)
                {
                    try
                    {
                        var handCursor =
                    Microsoft.UI.Input.InputSystemCursor.Create(Microsoft.UI.Input.InputSystemCursorShape.Hand);

                        typeof(Microsoft.UI.Xaml.UIElement).InvokeMember(
                            "ProtectedCursor",
                            System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                            null,
                            nativeView,
                            new object[] { handCursor }
                        );
                    }
                    catch
                    {
                    }
                }
            }
        });
    }
    /// <summary>
    /// Called at the end of OnAppearing. It loads the packaged mp3 and plays it in a loop at volume
    /// 0.2 on a 0 to 1 scale.
    /// </summary>
    private async Task UruchomMuzykeAsync()
    {
        if (_muzykaUruchomiona)
            return;

        var strumien =
            await FileSystem.OpenAppPackageFileAsync("pieklo.mp3");

        _muzyka = AudioManager.Current.CreatePlayer(strumien);

        _muzyka.Loop = true;
        _muzyka.Volume = 0.2;

        _muzyka.Play();

        _muzykaUruchomiona = true;
    }

    private async void OnZainstalujClicked(object sender, EventArgs e)
    {
        try
        {

            await AlertDialog.PokazAsync(
    "WYBIERZ FOLDER",
                "Wskaż folder 'USRDIR' swojej gry Dante's Inferno na PS3.",
    "info");
            // Candidate folders are checked before the picker is offered; null means none of them
            // matched.
            string? sciezkaGry = ZnajdzAutomatycznieFolderGry();

            if (!string.IsNullOrEmpty(sciezkaGry))
            {
                bool uzyjWykryta = await DisplayAlertAsync("Wykryto grę!", 
$"Program automatycznie znalazł folder gry w lokalizacji emulatora:\n\n{sciezkaGry}\n\nCzy chcesz zainstalować spolszczenie w tym miejscu?", 
"Tak", 
"Nie, wskażę ręcznie");

                // The picker can still return null if cancelled, and the check below catches that.
                if (!uzyjWykryta)
                {
                    sciezkaGry = await WybierzFolderGryAsync();
                }
            }
            else
            {
                 await AlertDialog.PokazAsync(
                "WYBIERZ FOLDER",
                "Wskaż folder 'USRDIR' swojej gry Dante's Inferno na PS3.\n\nUWAGA: Instalator obsługuje wyłącznie europejską wersję gry o kodzie BLES00714 w Wersji 1.04!",
                "info");
                sciezkaGry = await WybierzFolderGryAsync();
            }

            // Covers both a cancelled picker and a failed auto-detection; the early return still
            // runs the finally block.
            if (string.IsNullOrEmpty(sciezkaGry))
            {
                await AlertDialog.PokazAsync(
                        "NIE WYBRANO FOLDERU",
                        "Nie wybrano folderu gry. Instalacja została przerwana.", "error");
                return;
            }

            // Locks the install button during work. The finally block restores it through
            // ResetujInterfejs.
            PrzyciskBorder.IsEnabled = false;
            PrzyciskBorder.Opacity = 0.5;
            PanelPostepu.IsVisible = true;
            PrzyciskOdinstaluj.IsVisible = false;

            // Each pair runs its own checks, backup, patch and swap. An early return keeps
            // archives already finished in earlier iterations in their patched state.
            foreach (var para in PlikiModyfikacji)
            {
                string plikDoModyfikacji = para.Key;
                string aktualnyKatalog = AppContext.BaseDirectory;
                string plikPatchaSciezka = Path.Combine(
                    aktualnyKatalog,
                    para.Value);
                string pelnaSciezkaDocelowa = Path.Combine(sciezkaGry, plikDoModyfikacji);
                string plikBackup = pelnaSciezkaDocelowa + ".bak";

                string xdeltaSciezka = Path.Combine(
                    aktualnyKatalog,
                    "pl-patch", "xdelta3.exe");

                if (!File.Exists(plikPatchaSciezka))
                {
                    await AlertDialog.PokazAsync(
"NIE ZNALEZIONO ŁATKI",
$"Nie znaleziono łatki:\n{plikPatchaSciezka}",
"error");
                    // Returning here still runs finally, so the interface is reset without a
                    // success message.
                    return;
                }

                if (!File.Exists(xdeltaSciezka))
                {
                    await AlertDialog.PokazAsync(
"NIE ZNALEZIONO INSTALATORA",
"Nie znaleziono instalatora patch0/patch1", "error");
                    return;
                }

                // The backup is made only when none exists, so a repeated install reuses the first
                // .bak. The patch is always applied to that copy, never to an already patched
                // archive.
                if (!File.Exists(plikBackup))
                {
                    // With neither the archive nor its backup present there is nothing to patch
                    // from.
                    if (!File.Exists(pelnaSciezkaDocelowa))
                    {
                        await AlertDialog.PokazAsync(
    "BRAK PLIKÓW GRY",
    "Brakuje oryginalnych plików gry oraz backupów!",
    "error");
                        return;
                    }

                    await KopiujPlikZPostepemAsync(pelnaSciezkaDocelowa, plikBackup);
                }

                string plikTymczasowy =
    pelnaSciezkaDocelowa + ".tmp";

                // Clears a leftover output from an earlier interrupted run before patching.
                if (File.Exists(plikTymczasowy))
                {
                    File.Delete(plikTymczasowy);
                }

                EtykietaStatusu.Text =
                    $"Patchowanie pliku {plikDoModyfikacji}...";

                // The backup is the xdelta source. UruchomXDeltaAsync writes to its output path
                // plus ".tmp" and then moves that onto plikTymczasowy, e.g. BIGFILE0.VIV.tmp.tmp
                // becomes BIGFILE0.VIV.tmp.
                bool sukces = await UruchomXDeltaAsync(
                    xdeltaSciezka,
                    plikBackup,
                    plikPatchaSciezka,
                    plikTymczasowy);

                // A zero-length output counts as failure, just like a false result or a missing
                // file.
                if (!sukces ||
                    !File.Exists(plikTymczasowy) ||
                    new FileInfo(plikTymczasowy)
                        .Length == 0)
                {
                    if (File.Exists(plikTymczasowy))
                    {
                        File.Delete(plikTymczasowy);
                    }

                    await AlertDialog.PokazAsync(
                        "BŁĄD PATCHOWANIA",
                        "Nie udało się utworzyć spolszczonego pliku.\nOryginalne pliki gry zostały zabezpieczone w kopii .BAK",
                        "error");

                    // This extra alert appears only when the archive itself is also gone at this
                    // point.
                    if (!File.Exists(pelnaSciezkaDocelowa))
                    {
                        await AlertDialog.PokazAsync(
"BŁĄD PATCHOWANIA",
"Brakuje oryginalnych plików gry oraz backupów!",
"error");
                    }

                    return;
                }

                // The current archive is moved aside to .old, the new file moves into its place,
                // and .old is deleted. If that move throws, .old is moved back only when nothing
                // took the archive's place, and the exception is rethrown.
                string plikStary =
    pelnaSciezkaDocelowa + ".old";

                if (File.Exists(plikStary))
                {
                    File.Delete(plikStary);
                }

                if (File.Exists(pelnaSciezkaDocelowa))
                {
                    File.Move(
                        pelnaSciezkaDocelowa,
                        plikStary);
                }

                try
                {
                    File.Move(
                        plikTymczasowy,
                        pelnaSciezkaDocelowa);

                    if (File.Exists(plikStary))
                    {
                        File.Delete(plikStary);
                    }
                }
                catch
                {
                    if (File.Exists(plikStary) &&
                        !File.Exists(pelnaSciezkaDocelowa))
                    {
                        File.Move(
                            plikStary,
                            pelnaSciezkaDocelowa);
                    }

                    // Rethrows to the outer catch, which shows the exception message; finally
                    // still resets the interface.
                    throw;
                }

            }

            // Reached only after every pair has been patched and swapped.
            await AlertDialog.PokazAsync( "SPOLSZCZENIE ZAINSTALOWANE",
 "Spolszczenie zostało zainstalowane!" +
        " Backup plików został utworzony w formacie .BAK", "success");

        }
        catch (Exception ex)
        {
            // Any exception from file operations in the loop ends up here with its message shown
            // to the user.
            await DisplayAlertAsync("Błąd", $"Wystąpił problem podczas instalacji:\n{ex.Message}", "OK");
        }
        finally
        {
            ResetujInterfejs();
            PrzyciskOdinstaluj.IsVisible = true;
        }
    }

    /// <summary>
    /// Restores archives without auto-detection. Each existing .bak is moved over its archive, so
    /// the backup is used up and a later install makes a fresh one from the restored file.
    /// </summary>
    private async void OnOdinstalujClicked(object sender, EventArgs e)
    {
        try
        {

            await AlertDialog.PokazAsync(
    "DEINSTALACJA SPOLSZCZENIA",
                "Wskaż folder 'USRDIR' swojej gry Dante's Inferno na PS3, aby przywrócić oryginalne pliki.",
    "info");
            
            string? sciezkaGry =  await WybierzFolderGryAsync();
            

            if (string.IsNullOrEmpty(sciezkaGry))
            {
                await AlertDialog.PokazAsync(
                        "DEINSTALACJA SPOLSZCZENIA",
                        "Nie wybrano folderu. Proces deinstalacji przerwany!", "error");
                return;
            }

            // Becomes true if at least one backup was moved back, and selects which message is
            // shown.
            bool czyCosPrzywrocono = false;

            PrzyciskBorder.IsEnabled = false;
            PrzyciskBorder.Opacity = 0.5;
            // The progress panel is not shown here; finally re-enables the button directly rather
            // than through ResetujInterfejs.
            PrzyciskOdinstaluj.IsVisible = false;
            
            foreach(var para in PlikiModyfikacji)
            {
                string plikDoPrzywrocenia = para.Key;
                string pelnaSciezkaDocelowa = Path.Combine(sciezkaGry, plikDoPrzywrocenia);
                string plikBackup = pelnaSciezkaDocelowa + ".bak";

                // Archives without a backup are skipped and left as they are.
                if (File.Exists(plikBackup))
                {
                    if (File.Exists(pelnaSciezkaDocelowa))
                    {
                        File.Delete(pelnaSciezkaDocelowa);
                    }

                    File.Move(plikBackup, pelnaSciezkaDocelowa);
                    czyCosPrzywrocono = true;
                }
            }

            if (czyCosPrzywrocono)
            {
                await AlertDialog.PokazAsync(
                        "SUKCES",
                        "Spolszczenie zostało usunięte. Przywrócono oryginalne, angielskie pliki gry!", "success");
            }
            else
            {
                await AlertDialog.PokazAsync(
                        "INFORMACJA",
                        "W wybranym folderze nie znaleziono kopii zapasowych (.bak). Gra prawdopodobnie jest już w wersji oryginalnej.", "info");
            }
        }
        catch (Exception)
        {
            await AlertDialog.PokazAsync( "BŁĄD PRZYWRACANIA PLIKÓW",
        "Wystąpił problem podczas usuwania spolszczenia", "error");
        }
        finally
        {
            PrzyciskBorder.IsEnabled = true;
            PrzyciskBorder.Opacity = 1;
            PrzyciskOdinstaluj.IsVisible = true;
        }
    }

    /// <summary>
    /// Returns the path of the chosen folder, or null when the user cancels the picker.
    /// </summary>
    private async Task<string?> WybierzFolderGryAsync()
    {
        var folderPicker = new FolderPicker();

        // WinRT pickers in a desktop app must be bound to a window handle. If no native window is
        // found, the picker is used without that step.
        var nativeWindow = Window?.Page?.Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;

        if (nativeWindow != null)
        {
            IntPtr hwnd = WindowNative.GetWindowHandle(nativeWindow);
            InitializeWithWindow.Initialize(folderPicker, hwnd);
        }

        // FolderPicker needs at least one file type filter entry before it can be shown.
        folderPicker.FileTypeFilter.Add("*");

        var selectedFolder = await folderPicker.PickSingleFolderAsync();

        return selectedFolder?.Path;
    }

    /// <summary>
    /// Copies zrodlo to cel in 1 MiB chunks and reports progress after each chunk. For example, a
    /// 300 MiB file reaches 0.5 and "50%" after 150 chunks. An empty source never enters the loop,
    /// so the division never runs.
    /// </summary>
    private async Task KopiujPlikZPostepemAsync(string zrodlo, string cel)
    {
        byte[] bufor = new byte[1024 * 1024];

        using var strumienZrodlo = new FileStream(zrodlo, FileMode.Open, FileAccess.Read);
        // FileMode.Create truncates an existing target; both streams are disposed when the method
        // returns.
        using var strumienCel = new FileStream(cel, FileMode.Create, FileAccess.Write);

        long dlugoscPliku = strumienZrodlo.Length;
        long laczniePrzeczytano = 0;
        int przeczytaneBajty;

        while ((przeczytaneBajty = await strumienZrodlo.ReadAsync(bufor, 0, bufor.Length)) > 0)
        {
            await strumienCel.WriteAsync(bufor, 0, przeczytaneBajty);

            laczniePrzeczytano += przeczytaneBajty;
            double postep = (double)laczniePrzeczytano / dlugoscPliku;
            int procent = (int)(postep * 100);

            // Progress updates are posted to the main thread without waiting, so copying does not
            // pause for the UI.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                PasekPostepu.Progress = postep;
                EtykietaProcent.Text = $"{procent}%";
            });
        }
    }

    /// <summary>
    /// Restores the install button and hides and zeroes the progress panel; visibility of the
    /// uninstall button is left to callers.
    /// </summary>
    private void ResetujInterfejs()
    {
        PrzyciskBorder.IsEnabled = true;
        PrzyciskBorder.Opacity = 1;
        PanelPostepu.IsVisible = false;
        PasekPostepu.Progress = 0;
        EtykietaProcent.Text = "0%";
    }

    /// <summary>
    /// Validates the three input files and runs xdelta3 to rebuild the source with the patch into
    /// wyjscie. It returns false after showing a diagnostic alert for any exception instead of
    /// throwing, so the caller shows its own error as well.
    /// </summary>
    private async Task<bool> UruchomXDeltaAsync(string exe, string oryginal, string patch, string wyjscie)
    {
        // The tool writes here first, and only a verified non-empty result is moved onto wyjscie.
        string plikTymczasowy = wyjscie + ".tmp";

        try
        {
            if (!File.Exists(exe))
            {
                throw new FileNotFoundException("Nie znaleziono xdelta3.exe.", exe);
            }

            if (!File.Exists(oryginal))
            {
                throw new FileNotFoundException("Nie znaleziono pliku źródłowego.", oryginal);
            }

            if (!File.Exists(patch))
            {
                throw new FileNotFoundException("Nie znaleziono pliku łatki.", patch);
            }

            if (File.Exists(plikTymczasowy))
            {
                File.Delete(plikTymczasowy);
            }

            using var xdeltaProcess = new System.Diagnostics.Process();

            xdeltaProcess.StartInfo.FileName = exe;
            // In xdelta3, -d selects decoding and -s gives the source file, followed by the patch
            // and the output path.
            xdeltaProcess.StartInfo.ArgumentList.Add("-d");
            xdeltaProcess.StartInfo.ArgumentList.Add("-s");
            xdeltaProcess.StartInfo.ArgumentList.Add(oryginal);
            xdeltaProcess.StartInfo.ArgumentList.Add(patch);
            xdeltaProcess.StartInfo.ArgumentList.Add(plikTymczasowy);

            xdeltaProcess.StartInfo.CreateNoWindow = true;
            // UseShellExecute must be false for the output redirection set below.
            xdeltaProcess.StartInfo.UseShellExecute = false;
            xdeltaProcess.StartInfo.RedirectStandardError = true;
            xdeltaProcess.StartInfo.RedirectStandardOutput = true;

            // Copying a file has no per-byte progress to show here, so the bar is set to half with
            // a status text.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                PasekPostepu.Progress = 0.5;
                EtykietaProcent.Text = "Przetwarzanie...";
            });

            if (!xdeltaProcess.Start())
            {
                throw new Exception("Nie udało się uruchomić xdelta3.exe.");
            }

            // Both pipes are read before waiting for exit, so a full output buffer cannot stall
            // the child process.
            var bladTask =
                xdeltaProcess.StandardError.ReadToEndAsync();

            var wyjscieTask =
                xdeltaProcess.StandardOutput.ReadToEndAsync();

            await xdeltaProcess.WaitForExitAsync();

            string blad = await bladTask;
            string komunikat = await wyjscieTask;

            // A nonzero exit code is turned into an exception carrying the tool's stderr and
            // stdout.
            if (xdeltaProcess.ExitCode != 0)
            {
                throw new Exception(
                    $"xDelta zakończyła pracę z kodem {xdeltaProcess.ExitCode}.\n\n" +
                    $"Błąd:\n{blad}\n\n" +
                    $"Komunikat:\n{komunikat}");
            }

            if (!File.Exists(plikTymczasowy) ||
                new FileInfo(plikTymczasowy).Length == 0)
            {
                throw new Exception(
                    "xDelta nie utworzyła prawidłowego pliku wynikowego.");
            }

            // Overwrite is true, so a stale wyjscie is replaced.
            File.Move(plikTymczasowy, wyjscie, true);

            return true;
        }
        catch (Exception ex)
        {
            // Cleanup errors are ignored so that the diagnostic alert is still shown.
            try
            {
                if (File.Exists(plikTymczasowy))
                {
                    File.Delete(plikTymczasowy);
                }
            }
            catch
            {
            }

            await
                MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await DisplayAlertAsync(
                        "Diagnostyka xDelta",
                        ex.Message,
                        "OK");
                });

            return false;
        }
    }

    /// <summary>
    /// Checks four fixed candidate folders in order and returns the first existing one that
    /// contains BIGFILE0.VIV, or null. BIGFILE1.VIV is not checked here.
    /// </summary>
    private string? ZnajdzAutomatycznieFolderGry()
    {
        string katalogUser = Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile);

        var mozliweSciezki = new List<string>();

        mozliweSciezki.Add(
            Path.Combine(
                katalogUser,
                "Desktop",
                "RPCS3",
                "dev_hdd0",
                "game",
                "BLES00714",
                "USRDIR"));

        mozliweSciezki.Add(
            Path.Combine(
                katalogUser,
                "Downloads",
                "RPCS3",
                "dev_hdd0",
                "game",
                "BLES00714",
                "USRDIR"));

        mozliweSciezki.Add(@"C:\RPCS3\dev_hdd0\game\BLES00714\USRDIR");
        mozliweSciezki.Add(@"C:\Gry\RPCS3\dev_hdd0\game\BLES00714\USRDIR"); 

        foreach (var sciezka in mozliweSciezki)
        {
            if (Directory.Exists(sciezka))
            {
                if (File.Exists(Path.Combine(sciezka, "BIGFILE0.VIV")))
                {
                    return sciezka;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The background scale is reset on every appearance, while the rest runs only while the flag
    /// is clear. The animation loops are started without awaiting so they run side by side, and
    /// only the music start is awaited.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        TloPiekla.Scale = 1.15;
        if (_animacjeUruchomione)
            return;

        _animacjeUruchomione = true;

        UtworzEfektyOgnia();
        AnimujTloAsync();

        AnimujZarAsync(
            Zar1,
            7000,
            65,
            -45);
        AnimujZarAsync(
            Zar2,
            9000,
            -55,
            60);
        PulsujTloAsync();

        PulsujPrzyciskAsync();
        await UruchomMuzykeAsync();
    }

    /// <summary>
    /// Drifts the background between (-12,-18) and (12,18), taking 6 s each way, for a 12 s cycle.
    /// The flag is checked between the two halves.
    /// </summary>
    private async Task AnimujTloAsync()
    {
        while (_animacjeUruchomione)
        {
            await TloPiekla.TranslateToAsync(
                -12,
                -18,
                6000,
                Easing.SinInOut);

            if (!_animacjeUruchomione)
                break;

            await TloPiekla.TranslateToAsync(
                12,
                18,
                6000,
                Easing.SinInOut);
        }
    }

    /// <summary>
    /// Moves an element back and forth between (x,y) and (-x,-y). For example, Zar1 swings between
    /// (65,-45) and (-65,45), taking 7 s per leg.
    /// </summary>
    private async Task AnimujZarAsync(
        VisualElement element,
        uint czas,
        double x,
        double y)
    {
        while (_animacjeUruchomione)
        {
            await element.TranslateToAsync(
                x,
                y,
                czas,
                Easing.SinInOut);

            if (!_animacjeUruchomione)
                break;

            await element.TranslateToAsync(
                -x,
                -y,
                czas,
                Easing.SinInOut);
        }
    }

    /// <summary>
    /// Pulses the filter opacity between 0.25 and 0.15, taking 1.8 s each way.
    /// </summary>
    private async Task PulsujTloAsync()
    {
        while (_animacjeUruchomione)
        {
            await FiltrPiekla.FadeToAsync(
                0.25,
                1800,
                Easing.SinInOut);

            if (!_animacjeUruchomione)
                break;

            await FiltrPiekla.FadeToAsync(
                0.15,
                1800,
                Easing.SinInOut);
        }
    }

    /// <summary>
    /// Pulses the install button's opacity between 0.78 and 1, taking 1.1 s each way.
    /// </summary>
    private async Task PulsujPrzyciskAsync()
    {
        while (_animacjeUruchomione)
        {
            await PrzyciskBorder.FadeToAsync(
                0.78,
                1100,
                Easing.SinInOut);

            if (!_animacjeUruchomione)
                break;

            await PrzyciskBorder.FadeToAsync(
                1,
                1100,
                Easing.SinInOut);
        }
    }

    /// <summary>
    /// Adds 8 flame ellipses and 60 spark ellipses to EfektyOgnia and starts one animation loop for
    /// each without awaiting it.
    /// </summary>
    private void UtworzEfektyOgnia()
    {
        if (_efektyOgniaUtworzone)
            return;

        _efektyOgniaUtworzone = true;

        for (int i = 0; i < 8; i++)
        {
            // Random.Next has an exclusive upper bound, so widths are 35 to 84 and heights 100 to
            // 189. Even and odd indexes alternate between the two colours.
            var plomien = new Microsoft.Maui.Controls.Shapes.Ellipse
            {
                WidthRequest = _losuj.Next(35, 85),

                HeightRequest = _losuj.Next(100, 190),

                Fill = new SolidColorBrush(
                    i % 2 == 0
                        ? Color.FromArgb("#FFFF3B00")
                        : Color.FromArgb("#FFFF8C00")),

                Opacity = 0,

                InputTransparent = true
            };

            // All bounds are proportional. X is i/7, so flame 0 sits at the left edge and flame 7
            // at the right. Y is 1 for the bottom, with a width of 14% and a height of 42% of the
            // layout.
            AbsoluteLayout.SetLayoutBounds(
                plomien,
                new Rect(
                    i / 7.0,
                    1,
                    0.14,
                    0.42));

            AbsoluteLayout.SetLayoutFlags(
                plomien,
                Microsoft.Maui.Layouts.AbsoluteLayoutFlags.All);

            EfektyOgnia.Children.Add(plomien);

            _ = AnimujPlomienAsync(
                plomien,
                i);
        }

        for (int i = 0; i < 60; i++)
        {
            var iskra = new Microsoft.Maui.Controls.Shapes.Ellipse
            {
                WidthRequest = 5,
                HeightRequest = 5,

                MinimumWidthRequest = 5,
                MinimumHeightRequest = 5,

                Fill = new SolidColorBrush(
                    Colors.Orange),

                Opacity = 0,

                InputTransparent = true
            };

            double x = _losuj.NextDouble();
            double y = _losuj.NextDouble();

            // Only the position is proportional, so the size of 5 stays absolute. AnimujIskreAsync
            // replaces these bounds on each cycle anyway.
            AbsoluteLayout.SetLayoutBounds(
                iskra,
                new Rect(
                    x,
                    y,
                    5,
                    5));

            AbsoluteLayout.SetLayoutFlags(
                iskra,
                Microsoft.Maui.Layouts.AbsoluteLayoutFlags.PositionProportional);

            EfektyOgnia.Children.Add(iskra);

            _ = AnimujIskreAsync(iskra);
        }
    }

    /// <summary>
    /// Each cycle puts the spark at x 0.05 to 0.95 and y 0.65 to 0.95 and waits 100 to 499 ms. It
    /// then fades in over 150 ms and, over 1400 to 2599 ms, rises 120 to 299 units, drifts -100 to
    /// 100 sideways, fades out and shrinks to 0.4.
    /// </summary>
    private async Task AnimujIskreAsync(
    VisualElement iskra)
    {
        while (_animacjeUruchomione)
        {
            double startX =
                _losuj.Next(5, 96) / 100.0;

            double startY =
                _losuj.Next(65, 96) / 100.0;

            AbsoluteLayout.SetLayoutBounds(
                iskra,
                new Rect(
                    startX,
                    startY,
                    6,
                    6));

            // Translation, opacity and scale are reset so each cycle starts from the new base
            // position.
            iskra.TranslationX = 0;
            iskra.TranslationY = 0;

            iskra.Opacity = 0;
            iskra.Scale = 1;

            await Task.Delay(
                _losuj.Next(100, 500));

            if (!_animacjeUruchomione)
                break;

            uint czas =
                (uint)_losuj.Next(1400, 2600);

            await iskra.FadeToAsync(
                1,
                150);

            await Task.WhenAll(

                iskra.TranslateToAsync(
                    _losuj.Next(-100, 101),
                    -_losuj.Next(120, 300),
                    czas,
                    Easing.CubicOut),

                iskra.FadeToAsync(
                    0,
                    czas,
                    Easing.CubicOut),

                iskra.ScaleToAsync(
                    0.4,
                    czas)
            );

            if (!_animacjeUruchomione)
                break;
        }
    }

    /// <summary>
    /// Each cycle waits numer times 110 ms, so flame 7 starts 770 ms after flame 0. The flame then
    /// fades to 0.25 to 0.55 and rises 20 to 64 units over 500 to 999 ms, and fades out over 450
    /// ms.
    /// </summary>
    private async Task AnimujPlomienAsync(
    VisualElement plomien,
    int numer)
    {
        while (_animacjeUruchomione)
        {
            plomien.TranslationY = 0;
            plomien.Opacity = 0;

            await Task.Delay(numer * 110);

            if (!_animacjeUruchomione)
                break;

            uint czasAnimacji =
                (uint)_losuj.Next(500, 1000);

            await Task.WhenAll(
                plomien.FadeToAsync(
                    _losuj.Next(25, 56) / 100.0,
                    czasAnimacji),

                plomien.TranslateToAsync(
                    _losuj.Next(-8, 9),
                    -_losuj.Next(20, 65),
                    czasAnimacji,
                    Easing.SinInOut)
            );

            if (!_animacjeUruchomione)
                break;

            await plomien.FadeToAsync(
                0,
                450);
        }
    }

    /// <summary>
    /// Clearing the flag first makes every loop exit after its current step. CancelAnimations ends
    /// the running animations on five named elements, while flames and sparks stop after their
    /// current animation. The player is stopped and disposed, and its flag is reset so OnAppearing
    /// can create a new player.
    /// </summary>
    protected override void OnDisappearing()
    {
        _animacjeUruchomione = false;

        TloPiekla.CancelAnimations();
        Zar1.CancelAnimations();
        Zar2.CancelAnimations();

        FiltrPiekla.CancelAnimations();
        PrzyciskBorder.CancelAnimations();

        _muzyka?.Stop();
        _muzyka?.Dispose();
        _muzyka = null;
        _muzykaUruchomiona = false;

        base.OnDisappearing();
    }
}
