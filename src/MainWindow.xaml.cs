/*
 * A terminal-style window that runs one install, update or removal of the client and shows its
 * progress. On load, the mode picks the flow: uninstall starts at once, an existing install starts
 * install-or-update at once, and otherwise a y/n prompt waits for Enter. Both operations go to
 * InstallerService with this process's own path, a progress callback and a token that is cancelled
 * when the window closes. HandleProgress turns progress reports into log lines, title text and the
 * progress bar. On success the window pauses briefly and closes, while failure or cancellation
 * resets the started flag.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalneRa.Bootstrapper;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fixed at construction and read once, in RunStartupFlowAsync, to choose between the removal
    /// and install paths.
    /// </summary>
    private readonly BootstrapperMode _mode;
    /// <summary>
    /// Cancelled and disposed in Closed, which cancels a running operation and the short pause
    /// before a successful close.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private readonly InstallerService _installerService = new();
    /// <summary>
    /// True only while the y/n prompt is live; gates Enter handling and click-to-focus.
    /// </summary>
    private bool _acceptingPromptInput;
    /// <summary>
    /// Stops a second operation from starting. Failure and cancellation clear it, but success
    /// leaves it set because the window then closes.
    /// </summary>
    private bool _operationStarted;
    /// <summary>
    /// Holds the last logged message so that repeated progress messages are not logged twice.
    /// </summary>
    private string _lastProgressMessage = string.Empty;
    /// <summary>
    /// The clamped percent is kept so that a resize can redraw the fill at the same level.
    /// </summary>
    private double _lastProgressPercent;

    public MainWindow(BootstrapperMode mode)
    {
        _mode = mode;
        InitializeComponent();
        // Startup runs after Loaded rather than in the constructor, so ProgressShell has a
        // laid-out width when progress arrives.
        Loaded += MainWindow_Loaded;
        Closed += MainWindow_Closed;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await RunStartupFlowAsync();
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        _lifetimeCancellation.Cancel();
        _lifetimeCancellation.Dispose();
    }

    private async Task RunStartupFlowAsync()
    {
        if (_mode == BootstrapperMode.Uninstall)
        {
            TitleStatusText.Text = "Preparing removal relay...";
            AppendLine("ZalneRa removal relay online.");
            AppendLine("Removing installed ZalneRa.");
            await BeginUninstallAsync();
            return;
        }

        TitleStatusText.Text = "Connecting to update relay...";
        AppendLine("ZalneRa installer relay online.");
        AppendLine("Welcome to ZalneRa.");

        // With an install already present, the prompt is skipped and the update-and-launch path
        // runs directly.
        if (_installerService.HasExistingInstall())
        {
            AppendLine("Existing install detected. Checking for updates and launching client.");
            await BeginInstallOrUpdateAsync();
            return;
        }

        AppendLine("ready to install?");
        AppendLine("(y/n)");
        // Startup ends here; TerminalInput_PreviewKeyDown continues the flow when the user
        // answers.
        SetPrompt("[ input ] > ", string.Empty, acceptingPromptInput: true);
    }

    private async Task BeginInstallOrUpdateAsync()
    {
        if (_operationStarted)
            return;

        _operationStarted = true;
        _acceptingPromptInput = false;
        // Hiding the prompt before awaiting keeps the user from typing a second answer while the
        // work runs.
        PromptRow.Visibility = Visibility.Collapsed;
        ProgressShell.Visibility = Visibility.Visible;

        try
        {
            // The path falls back from Environment.ProcessPath to the main module's file name, and
            // to an empty string if neither is known.
            var result = await _installerService.InstallOrUpdateAsync(
                Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty,
                new Progress<InstallerProgress>(HandleProgress),
                _lifetimeCancellation.Token);

            AppendLine(result.Updated
                ? $"ZalneRa {result.Version} ready."
                : $"ZalneRa {result.Version} already up to date.");
            AppendLine("handoff complete.");
            TitleStatusText.Text = "Launch complete.";
            // Uses the lifetime token, so closing the window during the pause throws
            // OperationCanceledException and the cancel branch below logs "installation
            // cancelled".
            await Task.Delay(800, _lifetimeCancellation.Token);
            Close();
        }
        catch (OperationCanceledException)
        {
            AppendLine("installation cancelled.");
            TitleStatusText.Text = "Cancelled.";
            ProgressShell.Visibility = Visibility.Collapsed;
            _operationStarted = false;
            // The prompt comes back only for a fresh machine. With an install present, the window
            // just shows "Cancelled." and offers no input.
            if (!_installerService.HasExistingInstall())
                SetPrompt("[ input ] > ", string.Empty, acceptingPromptInput: true);
        }
        catch (Exception exception)
        {
            AppendLine("error: " + exception.Message);
            TitleStatusText.Text = "Install failed.";
            ProgressShell.Visibility = Visibility.Collapsed;
            _operationStarted = false;
            // After an error the prompt always returns, so typing y retries the whole
            // install-or-update.
            SetPrompt("[ input ] > ", string.Empty, acceptingPromptInput: true);
        }
    }

    private async Task BeginUninstallAsync()
    {
        if (_operationStarted)
            return;

        _operationStarted = true;
        _acceptingPromptInput = false;
        PromptRow.Visibility = Visibility.Collapsed;
        ProgressShell.Visibility = Visibility.Visible;

        try
        {
            await _installerService.UninstallAsync(
                Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty,
                new Progress<InstallerProgress>(HandleProgress),
                _lifetimeCancellation.Token);

            AppendLine("ZalneRa removed.");
            TitleStatusText.Text = "Uninstall complete.";
            await Task.Delay(800, _lifetimeCancellation.Token);
            Close();
        }
        catch (OperationCanceledException)
        {
            AppendLine("uninstall cancelled.");
            TitleStatusText.Text = "Cancelled.";
            ProgressShell.Visibility = Visibility.Collapsed;
            // Unlike the install path, no prompt is restored here, so the window stays idle until
            // it is closed.
            _operationStarted = false;
        }
        catch (Exception exception)
        {
            AppendLine("error: " + exception.Message);
            TitleStatusText.Text = "Uninstall failed.";
            ProgressShell.Visibility = Visibility.Collapsed;
            _operationStarted = false;
        }
    }

    private void HandleProgress(InstallerProgress progress)
    {
        // Blank messages are ignored, and a message equal to the previous one (ordinal) is not
        // logged again. For example, "Downloading" at 10% and then at 20% logs one line while the
        // bar still moves to 20%.
        if (!string.IsNullOrWhiteSpace(progress.Message) &&
            !string.Equals(progress.Message, _lastProgressMessage, StringComparison.Ordinal))
        {
            AppendLine(progress.Message);
            TitleStatusText.Text = progress.Message;
            _lastProgressMessage = progress.Message;
        }

        // A null Percent leaves the bar where it was.
        if (progress.Percent is { } percent)
            UpdateProgress(percent);
    }

    private void AppendLine(string text)
    {
        TerminalLinesPanel.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(Color.FromRgb(156, 255, 172)),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 6),
            TextWrapping = TextWrapping.Wrap
        });

        // Keeps the newest line in view after each append.
        TerminalScrollViewer.ScrollToEnd();
    }

    /// <summary>
    /// Replaces the input text with currentValue. Focus and the end-of-text caret are set only when
    /// the prompt accepts input.
    /// </summary>
    private void SetPrompt(string prompt, string currentValue, bool acceptingPromptInput)
    {
        PromptText.Text = prompt;
        PromptRow.Visibility = Visibility.Visible;
        _acceptingPromptInput = acceptingPromptInput;
        TerminalInput.Text = currentValue;

        if (acceptingPromptInput)
        {
            TerminalInput.Focus();
            TerminalInput.CaretIndex = TerminalInput.Text.Length;
        }
    }

    private void UpdateProgress(double percent)
    {
        // Out-of-range input is pinned, so 130 shows "100%" and -5 shows "0%". The "0" format
        // rounds, so 42.6 shows "43%".
        var clamped = Math.Clamp(percent, 0, 100);
        _lastProgressPercent = clamped;
        ProgressText.Text = $"{clamped:0}%";

        // Before layout the width is 0: the text updates but the fill is skipped, and
        // ProgressShell_SizeChanged redraws it later from _lastProgressPercent.
        if (ProgressShell.ActualWidth <= 0)
            return;

        // The fill is a fraction of the shell width; at 400 px and 25%, for example, it is 100 px.
        ProgressFill.Width = Math.Max(0, ProgressShell.ActualWidth * (clamped / 100));
    }

    private async void TerminalInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // A tunnelling preview event, so Enter is seen before the TextBox handles it. Setting
        // Handled stops the TextBox from processing that key.
        if (e.Key != Key.Enter || !_acceptingPromptInput)
            return;

        e.Handled = true;
        // Trimming and case-insensitive matching accept inputs such as " Y " as y.
        var input = TerminalInput.Text.Trim();
        TerminalInput.Clear();

        if (string.Equals(input, "y", StringComparison.OrdinalIgnoreCase))
        {
            AppendLine("[ input ] > y");
            await BeginInstallOrUpdateAsync();
            return;
        }

        if (string.Equals(input, "n", StringComparison.OrdinalIgnoreCase))
        {
            AppendLine("[ input ] > n");
            AppendLine("installation aborted.");
            // A plain delay with no token, long enough to show the abort message before closing.
            await Task.Delay(350);
            Close();
            return;
        }

        // Unrecognized input is echoed as "?" rather than as the typed text, and the prompt stays
        // active.
        AppendLine("[ input ] > ?");
        AppendLine("type y or n.");
    }

    private void TerminalSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_acceptingPromptInput)
            return;

        TerminalInput.Focus();
        TerminalInput.CaretIndex = TerminalInput.Text.Length;
    }

    private void ProgressShell_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Resizing recomputes the fill width from the stored percent so the bar keeps its
        // proportion.
        UpdateProgress(_lastProgressPercent);
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove lets the window be moved by dragging the title bar element.
        DragMove();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
