/*
 * Starts the player: it pins the de-DE culture for every thread and all WPF elements, and handles
 * the uninstall-cleanup switch before anything else starts. It then sets up logging and three
 * global error hooks, lets only the first instance continue, and finally unpacks the emblem and
 * builds and starts the AppHost. Services and EmblemFile are static so other code can reach them
 * once OnStartup has set them. OnExit releases everything in reverse order and flushes the log
 * last.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using BraviVio.App.Services;
using BraviVio.Core.Logging;
using BraviVio.Core.Util;
using BraviVio.Windows;

namespace BraviVio.App
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Stays null during cleanup runs, second-instance runs and failed starts, so code here
        /// always reaches it through ?. .
        /// </summary>
        public static AppHost Services { get; private set; } = null!;
        /// <summary>
        /// Null when unpacking the emblem failed.
        /// </summary>
        public static string? EmblemFile { get; private set; }

        private SingleInstance? _single;
        private string? _lastUiError;
        /// <summary>
        /// UTC time of the last reported UI error; together with _lastUiError it drives the
        /// one-minute suppression.
        /// </summary>
        private DateTime _lastUiErrorTime;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Das ganze Programm läuft auf einer festen deutschen Kultur –
            // Datumsangaben sehen auf jedem PC gleich aus.
            var culture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
            // The default cultures cover threads created later, and the current thread is set
            // separately because it already exists.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            // WPF elements ignore the thread culture and format bound values with their Language
            // property, so its default is overridden here as well.
            System.Windows.FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(System.Windows.FrameworkElement),
                new System.Windows.FrameworkPropertyMetadata(
                    System.Windows.Markup.XmlLanguage.GetLanguage("de-DE")));

            // Arguments are lowercased so switches match in any case, e.g. "--Restart" counts as
            // "--restart".
            string[] args = e.Args.Select(a => a.ToLowerInvariant()).ToArray();

            // This runs before the single-instance check, so cleanup is not blocked by a copy that
            // is already running.
            if (args.Contains("--uninstall-cleanup"))
            {
                Autostart.Set(false, "");
                NotificationService.Uninstall();
                Shutdown();
                return;
            }

            Log.Initialize(AppPaths.LogDirectory);
            Log.Info($"===== BraviVio {System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version} startet "
                     + $"({Environment.OSVersion}, {(Environment.Is64BitProcess ? "64" : "32")}-Bit) =====");

            DispatcherUnhandledException += OnDispatcherException;
            AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
                Log.Error("Unbehandelter Fehler (AppDomain).", ex.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, ex) =>
            {
                Log.Warn("Unbeobachteter Task-Fehler.", ex.Exception);
                ex.SetObserved();
            };

            // The callback is posted to the UI thread, and Services may not exist yet when it
            // fires, hence the ?. .
            _single = new SingleInstance(() => Ui.Post(() => Services?.ShowMainWindow()),
                                         waitForPrevious: args.Contains("--restart"));
            if (!_single.IsFirst)
            {
                Log.Info("Player läuft bereits – vorhandenes Fenster wird angezeigt.");
                Shutdown();
                return;
            }

            try
            {
                EmblemFile = ExtractEmblem();
                Services = new AppHost(args);
                Services.Start();
            }
            catch (Exception ex)
            {
                Log.Error("Programmstart fehlgeschlagen.", ex);
                System.Windows.MessageBox.Show("Der BraviVio Player konnte nicht gestartet werden.\n\n" + ex.Message
                                + "\n\nDetails stehen im Fehlerprotokoll:\n" + AppPaths.LogDirectory,
                                "BraviVio", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        private void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception as handled keeps the app running instead of ending it.
            e.Handled = true;
            // Derselbe Fehler wird innerhalb einer Minute nur einmal gemeldet –
            // sonst würden wiederholte Fehler massenhaft Meldungen auslösen.
            string signature = e.Exception.GetType().FullName + e.Exception.Message;
            // Example: the same type and message 30 s later is dropped, but after 61 s it is
            // reported again; any different error replaces the signature at once.
            if (signature == _lastUiError && DateTime.UtcNow - _lastUiErrorTime < TimeSpan.FromMinutes(1)) return;
            _lastUiError = signature; _lastUiErrorTime = DateTime.UtcNow;

            Log.Error("Unbehandelter Fehler in der Oberfläche.", e.Exception);
            try { Services?.ShowInfo("Es ist ein unerwarteter Fehler aufgetreten. Details stehen im Fehlerprotokoll.", false); }
            catch { /* den Anwender nicht mit Meldungen bombardieren, wenn die UI selbst klemmt */ }
        }

        private static string? ExtractEmblem()
        {
            try
            {
                string file = Path.Combine(AppPaths.LocalData, "emblem-128.png");
                // The emblem is copied only once, and an existing file is reused.
                if (!File.Exists(file))
                {
                    var res = GetResourceStream(new Uri("pack://application:,,,/Assets/emblem-128.png"));
                    if (res != null) { using var rs = res.Stream; using var fs = File.Create(file); rs.CopyTo(fs); }
                }
                return file;
            }
            catch { return null; }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // A failing Dispose is only logged, so the instance lock is still released and the log
            // still flushed.
            try { Services?.Dispose(); } catch (Exception ex) { Log.Warn("Fehler beim Beenden.", ex); }
            _single?.Dispose();
            Log.Info("Programm beendet.");
            // Flushing comes last so that the closing message is written too.
            Log.Flush();
            base.OnExit(e);
        }
    }
}
