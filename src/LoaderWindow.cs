/*
 * Runs a WPF installer window whose controls come from named elements in an existing Window. It
 * checks for a newer release, downloads and installs it, and opens the installed app. Button
 * clicks go through RunPrimary and CancelOrCheck into Check or Install. Each of those calls Begin
 * to get a fresh cancellation source and ends in SetBusy(false) or Fail. The release and ready
 * fields decide what the primary button does next, installing blocks closing and cancelling during
 * setup, and disposed stops UI updates once the window has closed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Welberen.Loader
{
    /// <summary>
    /// Wraps a supplied Window rather than deriving from one, so its XAML must define every name
    /// looked up in the constructor.
    /// </summary>
    public sealed class LoaderWindow
    {
        private readonly Window window;
        private readonly LoaderService service;
        private readonly Button primary, secondary, close;
        private readonly TextBlock status, detail, latest, current, icon;
        private readonly ProgressBar progress;
        private readonly ComboBox appearance;
        private CancellationTokenSource cancellation;
        private ReleaseInfo release;
        /// <summary>
        /// busy spans each Begin until SetBusy(false), installing covers only the
        /// InstalledApp.Install call, ready makes the primary button open the app, and disposed is
        /// set once Closed fires.
        /// </summary>
        private bool busy, installing, ready, disposed;

        public LoaderWindow(Window target, bool preview)
        {
            service = new LoaderService();
            window = target;
            primary = Find<Button>("Primary");
            secondary = Find<Button>("Secondary");
            close = Find<Button>("CloseWindow");
            status = Find<TextBlock>("Status");
            detail = Find<TextBlock>("Detail");
            latest = Find<TextBlock>("LatestVersion");
            current = Find<TextBlock>("CurrentVersion");
            icon = Find<TextBlock>("StageIcon");
            progress = Find<ProgressBar>("Progress");
            appearance = Find<ComboBox>("Appearance");
            window.FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./assets/#Alexandria");
            var logo = new BitmapImage(new Uri("pack://application:,,,/assets/icon.png"));
            Find<Image>("Logo").Source = logo; window.Icon = logo;
            Find<Border>("TitleBar").MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 1) window.DragMove(); };
            Find<Button>("Minimize").Click += (s, e) => window.WindowState = WindowState.Minimized;
            close.Click += (s, e) => window.Close();
            Find<Button>("Author").Click += (s, e) => OpenLink("mailto:contact@company.example");
            Find<Button>("Company").Click += (s, e) => OpenLink("https://company.example/");
            appearance.SelectionChanged += (s, e) => ApplyTheme();
            ApplyTheme();
            primary.Click += async (s, e) => await RunPrimary();
            secondary.Click += async (s, e) => await CancelOrCheck();
            // Closing is refused while the installer runs; otherwise any check or download in
            // progress is cancelled first.
            window.Closing += (s, e) => { if (installing) { e.Cancel = true; } else if (cancellation != null) cancellation.Cancel(); };
            // disposed is set before disposal so that awaits resuming after close skip their UI
            // updates.
            window.Closed += (s, e) => { disposed = true; service.Dispose(); if (cancellation != null) cancellation.Dispose(); };
            // Preview fills the UI with fixed sample versions but leaves release null, so a
            // primary click still starts a real Check.
            window.Loaded += async (s, e) => { if (preview) { // Test window: show the installer experience without contacting the server.
                current.Text = "0.6.0"; latest.Text = "0.6.1"; status.Text = "نسخة جديدة جاهزة لك"; detail.Text = "نزّل النسخة الأخيرة من مصدر الشركة. نتحقق من الملف ثم نثبّته مع الاحتفاظ ببياناتك."; primary.Content = "تنزيل وتثبيت آخر نسخة"; primary.IsEnabled = true; progress.IsIndeterminate = false; }
                else await Check(); };
        }
        /// <summary>
        /// A missing name makes FindName return null and the cast passes it through, so the error
        /// appears only when the control is first used.
        /// </summary>
        private T Find<T>(string name) where T : class { return (T)window.FindName(name); }
        private void ApplyTheme()
        {
            // Index 0 follows Windows, 2 forces dark, and any other index gives light.
            bool dark = appearance.SelectedIndex == 2;
            if (appearance.SelectedIndex == 0)
            {
                // An AppsUseLightTheme value of 0 means dark; a missing key or value counts as
                // light through the null check and the default of 1.
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                    dark = key != null && Convert.ToInt32(key.GetValue("AppsUseLightTheme", 1)) == 0;
            }
            // The three arrays are parallel: keys[i] receives light[i] or night[i], so they must
            // keep the same length and order.
            string[] keys = { "Raised", "Surface", "Text", "Muted", "Line", "Pale", "Accent" };
            string[] light = { "#F3F6F5", "#FFFFFF", "#223B34", "#5F716A", "#DCE5E0", "#E8F4EE", "#08795D" };
            string[] night = { "#101A16", "#1B2B25", "#E5F0E9", "#A7BCB2", "#3D5549", "#253E32", "#71DFB5" };
            for (int i = 0; i < keys.Length; i++) window.Resources[keys[i]] = new SolidColorBrush((Color)ColorConverter.ConvertFromString((dark ? night : light)[i]));
        }
        /// <summary>
        /// If the shell cannot start a handler, for example when no mail client is set, the address
        /// is shown in the detail line instead.
        /// </summary>
        private void OpenLink(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { detail.Text = "افتح بريدك وراسل contact@company.example"; } }
        /// <summary>
        /// Secondary and close stay enabled while busy unless an install is running, which lets the
        /// user cancel a download.
        /// </summary>
        private void SetBusy(bool value) { busy = value; primary.IsEnabled = !value; secondary.Content = value ? "إلغاء التنزيل" : "إعادة الفحص"; secondary.IsEnabled = !installing; close.IsEnabled = !installing; }
        /// <summary>
        /// Each operation gets a new token, so an earlier cancel cannot stop the next one.
        /// </summary>
        private void Begin() { if (cancellation != null) cancellation.Dispose(); cancellation = new CancellationTokenSource(); SetBusy(true); }
        private async Task Check()
        {
            // Clearing release and ready first means that, after a failed check, the primary
            // button retries the check instead of installing.
            Begin(); release = null; ready = false; status.Text = "نفحص أحدث إصدار…"; detail.Text = "نتصل بخدمة تحديثات الشركة؛ لا نطلب حسابك أو توكن ميتا."; progress.IsIndeterminate = true; primary.Content = "جارٍ الفحص…";
            try
            {
                string installed = InstalledApp.Find(), installedVersion = InstalledApp.VersionOf(installed);
                current.Text = installedVersion ?? "غير مثبت";
                release = await service.Check(cancellation.Token);
                if (disposed) return;
                latest.Text = release.Version; progress.IsIndeterminate = false; progress.Value = 0; icon.Text = "↓";
                // Ready only when something is installed and the release is not newer. For
                // example, installed 0.6.1 against release 0.6.1 opens the app, while nothing
                // installed or 0.6.0 against 0.6.1 offers the install.
                ready = installedVersion != null && !ReleasePolicy.Newer(release.Version, installedVersion);
                status.Text = ready ? "برنامجك بأحدث إصدار" : "آخر نسخة جاهزة للتثبيت";
                // Bytes divided by 1048576 give MiB with one decimal, so 15728640 shows 15.0; the
                // invariant culture keeps a dot separator.
                detail.Text = ready ? "النسخة المثبتة حديثة. يمكنك فتح مساحة عمل الشركة الآن." : "حجم التنزيل " + (release.Size / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB. نتحقق من الملف قبل تثبيته.";
                primary.Content = ready ? "فتح برنامج الحملات" : "تنزيل وتثبيت آخر نسخة";
            }
            catch (Exception error) { Fail(error); }
            finally { if (!disposed) SetBusy(false); }
        }
        private void Fail(Exception error)
        {
            if (disposed) return;
            status.Text = error is OperationCanceledException ? "توقف الطلب" : "لم تكتمل العملية";
            // Cancellation and timeout get their own text, InvalidData and InvalidOperation
            // messages are shown as they are, and anything else gets a generic hint. Clearing
            // release makes the next primary click check again.
            detail.Text = error is OperationCanceledException ? "أُوقف الطلب أو انتهت مهلة الاتصال. يمكنك إعادة الفحص بأمان." : error is InvalidDataException || error is InvalidOperationException ? error.Message : "تعذر الاتصال أو التثبيت؛ تحقق من الإنترنت ومساحة القرص وأعد المحاولة.";
            release = null; ready = false; progress.IsIndeterminate = false; primary.Content = "إعادة المحاولة"; icon.Text = "!";
        }
        private async Task Install()
        {
            // Progress<T> is created on the UI thread, so this handler runs there. For example,
            // 5242880 of 10485760 bytes at 50 shows 50% · 5.0 / 10.0 MB.
            string downloaded = null; var progressHandler = new Action<DownloadProgress>(p => { if (!disposed) { progress.Value = p.Percent; detail.Text = p.Percent + "% · " + (p.Bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " / " + (p.Total / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB"; } });
            Begin();
            try
            {
                status.Text = "جارٍ تنزيل برنامج الشركة…"; detail.Text = "يمكنك إلغاء التنزيل قبل بدء التثبيت."; icon.Text = "↓"; progress.IsIndeterminate = false;
                downloaded = await service.Download(release, new Progress<DownloadProgress>(progressHandler), cancellation.Token);
                // A cancel that arrives just as the download finishes still stops the process
                // before installing starts.
                cancellation.Token.ThrowIfCancellationRequested();
                // installing must be set before SetBusy(true) so that cancel and close get
                // disabled for the install.
                status.Text = "نفحص الملف ونثبّت النسخة…"; detail.Text = "انتظر اكتمال التثبيت؛ نحافظ على بيانات الشركة. لا تطفئ الجهاز."; installing = true; SetBusy(true); progress.IsIndeterminate = true;
                await InstalledApp.Install(downloaded, release);
                status.Text = "برنامج الشركة جاهز"; detail.Text = "اكتمل التثبيت والتحقق. افتح البرنامج وسجّل دخولك بحساب الشركة."; icon.Text = "✓"; current.Text = InstalledApp.VersionOf(InstalledApp.Find()); primary.Content = "فتح برنامج الحملات"; ready = true; progress.IsIndeterminate = false; progress.Value = 100;
            }
            catch (Exception error) { Fail(error); }
            finally
            {
                // installing is cleared before SetBusy so the buttons come back. The downloaded
                // file and then its folder are removed; a folder that is not empty or is locked is
                // left behind silently.
                installing = false; if (!disposed) SetBusy(false);
                if (downloaded != null) { try { File.Delete(downloaded); Directory.Delete(Path.GetDirectoryName(downloaded)); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            }
        }
        private async Task RunPrimary()
        {
            // If opening fails, Fail clears ready, so the next click runs a check.
            if (ready) { try { InstalledApp.Open(); window.Close(); } catch (Exception error) { Fail(error); } return; }
            if (release == null) await Check(); else await Install();
        }
        /// <summary>
        /// During a download this cancels it; otherwise it forces a fresh check, because ready is
        /// cleared first.
        /// </summary>
        private async Task CancelOrCheck() { if (busy && !installing) cancellation.Cancel(); else { ready = false; await Check(); } }
    }
}
