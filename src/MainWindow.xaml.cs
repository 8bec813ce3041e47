using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using VideoGameDiaries.Setup.ConPty;

namespace VideoGameDiaries.Setup;

/// <summary>
/// A plain-language front end for the PowerShell installer.
///
/// Everything below the surface is the existing installer, run unchanged through
/// a real Windows console handed to it with the documented ConPTY API. This
/// class only ever GUESSES when a question is waiting (no standard markup
/// distinguishes a prompt from ordinary output).
/// </summary>
public partial class MainWindow : Window
{
    private const int EstimatedTotalSteps = 11;
    // The build file embeds the payload zip under this name.
    private const string PayloadResource = "payload.zip";
    // The installer's guide-line cue, in the same column as its OK, NOTE and STOP cues.
    private const string GuidePrefix = "    GUIDE ";
    private static readonly Brush DefaultBrush  = Freeze(224, 224,  224);
    private static readonly Brush OkBrush       = Freeze( 76, 217, 100);
    private static readonly Brush WarnBrush     = Freeze(232, 197,  74);
    private static readonly Brush ErrorBrush    = Freeze(232,  90,  90);
    private static readonly Brush HeadingBrush  = Freeze(127, 214, 255);
    private static readonly Brush SubStatusBrush = Freeze(160, 160, 160);

    // [n] step title
    private static readonly Regex StepLinePattern =
        new(@"\[(\d+)\]\s+(.+)$", RegexOptions.Compiled);

    /// <summary>
    /// Every line of output is added as a Run in this single paragraph.
    /// </summary>
    private readonly Paragraph _paragraph = new() { Margin = new Thickness(0) };
    private readonly LineState _output = new();
    private readonly AnsiParser _ansi = new();
    private readonly DispatcherTimer _idleTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly DispatcherTimer _stuckTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private string _lastMeaningfulLine = "";
    private readonly List<string> _guideLines = new();
    private PseudoConsoleSession? _session;
    private string? _stagingDir;
    private bool _stuckWarningShown;

    public MainWindow()
    {
        InitializeComponent();
        OutputBox.Document = new FlowDocument(_paragraph);
        _idleTimer.Tick += (_, _) =>
        {
            _idleTimer.Stop();
            // Output that sits without a newline for 300 ms is taken as a likely prompt. A
            // finished line leaves Partial empty, so it never counts.
            if (_output.Partial.Length > 0)
            {
                SetAwaitingInput(true);
            }
        };
        _stuckTimer.Tick += (_, _) =>
        {
            _stuckTimer.Stop();
            // The warning appears only while the process is alive, no text prompt is already open,
            // and it has not been shown since the last output. Four seconds of silence is the only
            // trigger.
            if (_session is not null && !_session.Process.HasExited
                && !InputBox.IsEnabled && !_stuckWarningShown)
            {
                _stuckWarningShown = true;
                AppendLine("", DefaultBrush);
                AppendLine("It has gone quiet for a few seconds — this is probably a question", WarnBrush);
                AppendLine("waiting on you that this window failed to detect. If you are", WarnBrush);
                AppendLine("expecting a yes/no or a value, you can try answering it blind below.", WarnBrush);
                SetAwaitingInput(true);
            }
        };
        Loaded += (_, _) => _ = RunSetupAsync();
    }

    private async Task RunSetupAsync()
    {
        ShowBanner();

        var payload = typeof(MainWindow).Assembly
            .GetManifestResourceStream(PayloadResource);

        if (payload is null)
        {
            AppendLine(
                "This build carries no project payload, so there is nothing to install.",
                ErrorBrush);
            AppendLine(
                "Build it properly with:  .\\installer\\Build-ExeInstaller.ps1",
                ErrorBrush);
            return;
        }

        // A new GUID in the folder name keeps each run in its own temp folder, so overwriting
        // during extraction affects only this run's files.
        _stagingDir = Path.Combine(
            Path.GetTempPath(), "vgd-setup-" + Guid.NewGuid().ToString("N"));

        try
        {
            Directory.CreateDirectory(_stagingDir);

            StepHeadline.Text = "Unpacking Video Game Diaries ...";
            AppendLine("Unpacking Video Game Diaries ...", DefaultBrush);

            using (payload)
            using (var archive = new ZipArchive(payload, ZipArchiveMode.Read))
            {
                archive.ExtractToDirectory(_stagingDir, overwriteFiles: true);
            }

            var script = Path.Combine(_stagingDir, "installer",
                "Install-VideoGameDiaries.ps1");

            if (!File.Exists(script))
            {
                StepHeadline.Text = "This file is damaged.";
                StepSubStatus.Foreground = ErrorBrush;
                StepSubStatus.Text =
                    "The setup script didn't survive the trip — ask for a fresh copy.";
                AppendLine("This file is damaged — the setup script did not survive the trip.", ErrorBrush);
                AppendLine("Ask for a fresh copy.", ErrorBrush);
                return;
            }

            StepHeadline.Text = "Starting setup ...";
            AppendLine("Starting setup.", DefaultBrush);
            AppendLine("", DefaultBrush);
            await RunInstallerAsync(script, _stagingDir);
        }
        catch (Exception ex)
        {
            StepHeadline.Text = "Setup could not start.";
            StepSubStatus.Foreground = ErrorBrush;
            StepSubStatus.Text = ex.Message;
            AppendLine($"Setup could not start: {ex.Message}", ErrorBrush);
        }
        finally
        {
            // Staging is cleaned up on every path after the folder path is set, including a
            // damaged payload or a failed start, because this runs in the finally block.
            TryCleanupStaging();
            FinishButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Runs the installer inside a real console and waits for it.
    /// </summary>
    private async Task RunInstallerAsync(string script, string staging)
    {
        try
        {
            _session = PseudoConsoleSession.Start(
                "powershell.exe",
                new[]
                {
                    "-NoProfile",
                    "-ExecutionPolicy", "Bypass",
                    "-File", script,
                    "-Source", staging,
                },
                staging,
                columns: 140, rows: 40);
        }
        catch (Exception ex)
        {
            AppendLine(
                $"Windows would not start PowerShell, which this setup needs: {ex.Message}", ErrorBrush);
            return;
        }

        var pump = PumpAsync(_session.Output);
        _stuckTimer.Start();

        while (!_session.Process.HasExited)
        {
            await Task.Delay(50);
        }

        // Give the console a beat to flush its final lines before closing it.
        await Task.Delay(300);

        var exitCode = _session.GetExitCode();
        // The session is disposed before awaiting the pump, so the pump's read can end or throw
        // and its loop can stop; awaiting the pump first could wait on a stream that is still
        // open.
        _session.Dispose();
        await pump;
        // Both timers stop, so a last line with no newline cannot reopen the prompt after exit.
        _idleTimer.Stop();
        _stuckTimer.Stop();
        SetAwaitingInput(false);

        AppendLine("", DefaultBrush);
        AppendLine(
            exitCode == 0 ? "Finished." : $"Setup exited with code {exitCode}.",
            exitCode == 0 ? OkBrush : ErrorBrush);

        // Whether the user declined is judged only by the text of the last non-blank line, and
        // only when the exit code is zero.
        bool userDeclined = exitCode == 0
            && _lastMeaningfulLine.Contains("No problem", StringComparison.Ordinal);

        if (exitCode == 0 && userDeclined)
        {
            StepCountText.Text = "NOTHING INSTALLED";
            StepHeadline.Text = "No problem — nothing was changed.";
            StepSubStatus.Foreground = SubStatusBrush;
            StepSubStatus.Text = "Run this again whenever you're ready to start.";
            StepProgressBar.Value = 0;
        }
        else if (exitCode == 0)
        {
            StepCountText.Text = "ALL DONE";
            StepHeadline.Text = "Your archive is ready.";
            StepSubStatus.Foreground = OkBrush;
            StepSubStatus.Text = "Open the Start Menu and search for \"Video Game Diaries\" to get going.";
            StepProgressBar.Value = 100;
        }
        else
        {
            StepCountText.Text = "SOMETHING WENT WRONG";
            StepHeadline.Text = "Setup didn't finish.";
            StepSubStatus.Foreground = ErrorBrush;
            StepSubStatus.Text = $"It exited with code {exitCode} — see technical details below for what happened.";
            DetailsExpander.IsExpanded = true;
        }

        // Guide lines from the last step are cleared, so they do not sit under the final result.
        _guideLines.Clear();
        RefreshGuideText();

        FinishButton.Visibility = Visibility.Visible;
    }

    private void FinishButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Drains the console byte stream onto the UI thread. Reading happens on a
    /// background task; every chunk is then applied with Dispatcher.InvokeAsync so
    /// the visible text is always ordered the same way the console produced it.
    /// </summary>
    private async Task PumpAsync(Stream output)
    {
        var reader = new StreamReader(output, Encoding.UTF8);
        var buffer = new char[256];

        while (true)
        {
            int read;
            try
            {
                // Any read failure, including the stream closing when the session is disposed, is
                // treated as the end of output.
                read = await reader.ReadAsync(buffer.AsMemory(0, buffer.Length));
            }
            catch
            {
                break;
            }

            if (read <= 0)
            {
                break;
            }

            var chunk = new string(buffer, 0, read);
            // Each chunk is awaited on the dispatcher before the next read, so chunks are applied
            // one at a time and in the order they were read.
            await Dispatcher.InvokeAsync(() => AppendChunk(chunk));
        }
    }

    /// <summary>
    /// Feeds one chunk through the ANSI layer and into the line-based buffer.
    /// Runs on the UI thread.
    /// </summary>
    private void AppendChunk(string chunk)
    {
        foreach (var ch in chunk)
        {
            var emitted = _ansi.Feed(ch);
            if (emitted is null)
            {
                continue;
            }

            // Carriage returns and byte-order marks are dropped, so "\r\n" ends a line only once,
            // at the '\n'.
            if (emitted == '\r' || emitted == '\uFEFF')
            {
                continue;
            }

            if (emitted == '\n')
            {
                FinalizeLine();
                continue;
            }

            _output.Partial.Append(emitted.Value);
            _output.SawRedAnsi |= _ansi.IsRed;
            // One Run is reused while the line is still growing, and its text is rewritten in full
            // each time; the Run is created only once the line has its first visible character.
            _output.Pending ??= NewRun();
            _output.Pending.Text = _output.Partial.ToString();
        }

        // Stopping and starting both timers restarts their countdowns, so they measure time since
        // the latest output rather than since they were first started.
        _idleTimer.Stop();
        _idleTimer.Start();
        _stuckTimer.Stop();
        _stuckTimer.Start();
        // New output clears the flag, so the quiet-period warning can appear again after each
        // burst of output.
        _stuckWarningShown = false;

        ScrollToEnd();
    }

    private void ScrollToEnd()
    {
        OutputBox.UpdateLayout();
        OutputBox.ScrollToEnd();
    }

    /// <summary>
    /// Ends the line at a '\n': colours its run, breaks the line and hands it to the step card.
    /// </summary>
    private void FinalizeLine()
    {
        var line = _output.Partial.ToString();
        var run = _output.Pending ?? NewRun();
        run.Text = line;
        // The installer's own cue wins over the console's red.
        run.Foreground = ColorForConvention(line) ?? (_output.SawRedAnsi ? ErrorBrush : DefaultBrush);
        // The break follows the line's own run, so a window message added mid-line stays below it.
        _paragraph.Inlines.InsertAfter(run, new LineBreak());
        UpdateFriendlyStatus(line);
        _output.Partial.Clear();
        _output.Pending = null;
        _output.SawRedAnsi = false;
    }

    /// <summary>
    /// Adds the window's own message as a line of the technical details.
    /// </summary>
    private void AppendLine(string text, Brush brush)
    {
        _paragraph.Inlines.Add(new Run(text) { Foreground = brush });
        _paragraph.Inlines.Add(new LineBreak());
        ScrollToEnd();
    }

    private Run NewRun()
    {
        var run = new Run { Foreground = DefaultBrush };
        _paragraph.Inlines.Add(run);
        return run;
    }

    /// <summary>
    /// Translates the installer's own plain-language status convention into a
    /// user-facing headline, sub-status line, and progress position.
    /// </summary>
    private void UpdateFriendlyStatus(string line)
    {
        if (line.Trim().Length > 0)
        {
            _lastMeaningfulLine = line;
        }

        // A step-start line — update the step card's headline, never the console.
        var stepMatch = StepLinePattern.Match(line);
        if (stepMatch.Success)
        {
            // Text ahead of the step marker on the same line is handled first.
            if (stepMatch.Index > 0)
            {
                // Text before the step marker is passed back through this method, so a status cue
                // on the same line is still handled. The slice ends before the match, so it cannot
                // match this step again.
                UpdateFriendlyStatus(line[..stepMatch.Index]);
            }

            // A run of digits too long for an int is a step past the estimate, not an exception
            // that would end the pump.
            var stepDigits = stepMatch.Groups[1].Value;
            var stepNumber = int.TryParse(stepDigits, out var parsed) ? parsed : int.MaxValue;
            StepCountText.Text = $"STEP {stepDigits} OF ABOUT {EstimatedTotalSteps}";
            StepHeadline.Text = stepMatch.Groups[2].Value.Trim();
            StepSubStatus.Text = "";
            // The step number is spread across the estimate, so step 3 of 11 gives about 27.3. A
            // step past 11 is clamped to 100.
            StepProgressBar.Value = Math.Clamp(stepNumber * 100.0 / EstimatedTotalSteps, 0, 100);

            _guideLines.Clear();
            RefreshGuideText();
            return;
        }

        // A guide line — keep it all, in order, and let the card grow as needed.
        if (line.StartsWith(GuidePrefix, StringComparison.Ordinal))
        {
            var trimmed = line[GuidePrefix.Length..].TrimEnd();
            if (trimmed.Length > 0)
            {
                _guideLines.Add(trimmed);
            }
            RefreshGuideText();
            return;
        }

        // Standard [OK] / [NOTE] / [STOP] — surface as a secondary status line,
        // with the prefix cue shown only as text.
        var brush = ColorForConvention(line);
        // Heading lines get HeadingBrush, which is not one of these three, so they leave the
        // sub-status unchanged.
        if (brush is not null && (ReferenceEquals(brush, OkBrush)
            || ReferenceEquals(brush, WarnBrush) || ReferenceEquals(brush, ErrorBrush)))
        {
            StepSubStatus.Foreground =
                ReferenceEquals(brush, ErrorBrush) ? ErrorBrush : SubStatusBrush;
            StepSubStatus.Text = StripConventionPrefix(line);
            if (ReferenceEquals(brush, ErrorBrush))
            {
                // The details panel is opened on any STOP line, so the raw output is already
                // visible.
                DetailsExpander.IsExpanded = true;
            }
        }
    }

    private void RefreshGuideText()
    {
        GuideText.Text = string.Join("\n", _guideLines);
        GuideText.Visibility = _guideLines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string StripConventionPrefix(string line)
    {
        // The order matters only when a line holds more than one cue; the first one in this list
        // wins.
        foreach (var prefix in new[] { "    OK    ", "    NOTE  ", "    STOP  " })
        {
            var index = line.IndexOf(prefix, StringComparison.Ordinal);
            if (index >= 0)
            {
                return line[(index + prefix.Length)..].Trim();
            }
        }
        return line.Trim();
    }

    private static Brush? ColorForConvention(string line)
    {
        if (line.Contains("    OK    ", StringComparison.Ordinal)) return OkBrush;
        if (line.Contains("    NOTE  ", StringComparison.Ordinal)) return WarnBrush;
        if (line.Contains("    STOP  ", StringComparison.Ordinal)) return ErrorBrush;
        // Any line whose first non-space character is '=' is coloured as a heading.
        if (line.TrimStart().StartsWith('=')) return HeadingBrush;
        return null;
    }

    private void SendButton_Click(object sender, RoutedEventArgs e)
    {
        var text = InputBox.Text;
        InputBox.Clear();
        SendAnswer(text);
    }

    private void YesButton_Click(object sender, RoutedEventArgs e) => SendAnswer("y");

    private void NoButton_Click(object sender, RoutedEventArgs e) => SendAnswer("n");

    private void SendAnswer(string text)
    {
        if (_session is null || _session.Process.HasExited)
        {
            return;
        }

        // The input controls are hidden before the write, so a second click cannot send the same
        // answer twice.
        SetAwaitingInput(false);
        _stuckWarningShown = false;
        _stuckTimer.Stop();
        _stuckTimer.Start();

        // UTF8Encoding(false) avoids writing a byte-order mark ahead of the answer.
        try
        {
            // leaveOpen keeps the session's input stream open after this writer is disposed, so
            // later answers can still be written.
            using var writer = new StreamWriter(_session.Input, new UTF8Encoding(false), leaveOpen: true);
            // The answer is ended with "\r", which the console reads as the Enter key.
            writer.Write(text + "\r");
            writer.Flush();
        }
        catch
        {
            // The process may have exited between the check above and the write.
        }
    }

    private void SetAwaitingInput(bool waiting)
    {
        if (!waiting)
        {
            InputBox.IsEnabled = false;
            SendButton.IsEnabled = false;
            SendButton.IsDefault = false;
            YesButton.IsEnabled = false;
            YesButton.IsDefault = false;
            NoButton.IsEnabled = false;
            NoButton.IsDefault = false;
            InputBox.Visibility = Visibility.Collapsed;
            SendButton.Visibility = Visibility.Collapsed;
            YesNoPanel.Visibility = Visibility.Collapsed;
            PromptLabel.Visibility = Visibility.Collapsed;
            return;
        }

        var prompt = _output.Partial.ToString();
        var cleanedPrompt = CleanPromptText(prompt);
        PromptLabel.Text = cleanedPrompt;
        PromptLabel.Visibility = cleanedPrompt.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        var yesNo = DefaultYesNoAnswer(prompt);
        if (yesNo is not null)
        {
            YesNoPanel.Visibility = Visibility.Visible;
            YesButton.IsEnabled = true;
            NoButton.IsEnabled = true;
            // The default button follows the capital letter in the marker, so pressing Enter sends
            // the same answer the installer would take by default.
            YesButton.IsDefault = yesNo.Value;
            NoButton.IsDefault = yesNo == false;
            InputBox.Visibility = Visibility.Collapsed;
            SendButton.Visibility = Visibility.Collapsed;
            (yesNo.Value ? YesButton : NoButton).Focus();
        }
        else
        {
            InputBox.Visibility = Visibility.Visible;
            SendButton.Visibility = Visibility.Visible;
            InputBox.IsEnabled = true;
            SendButton.IsEnabled = true;
            SendButton.IsDefault = true;
            YesNoPanel.Visibility = Visibility.Collapsed;
            InputBox.Focus();
        }
    }

    /// <summary>
    /// Recognises the two yes/no question shapes (<c>[Y/n]:</c> and <c>[y/N]:</c>).
    /// Returns whether Yes should be the default when one is present.
    /// </summary>
    private static bool? DefaultYesNoAnswer(string prompt)
    {
        // Match only against the tail of the prompt, not anywhere in the string.
        var tail = prompt.TrimEnd();
        if (tail.EndsWith("[Y/n]:", StringComparison.Ordinal)) return true;
        if (tail.EndsWith("[y/N]:", StringComparison.Ordinal)) return false;
        return null;
    }

    /// <summary>
    /// Strips the installer's raw yes/no marker tokens out of the prompt's own
    /// visible text before it's shown above the yes/no buttons — the buttons
    /// already communicate the choice, so repeating the raw "[Y/n]:" alongside
    /// them reads as clutter. Keeps everything before the marker.
    /// </summary>
    private static string CleanPromptText(string prompt)
    {
        var cleaned = prompt.Trim();
        if (cleaned.EndsWith(':'))
        {
            cleaned = cleaned[..^1].TrimEnd();
        }
        if (cleaned.EndsWith("[Y/n]", StringComparison.Ordinal)
            || cleaned.EndsWith("[y/N]", StringComparison.Ordinal))
        {
            // Both markers are five characters long, so cutting by the length of "[Y/n]" removes
            // either one; "Continue? [y/N]:" becomes "Continue?".
            cleaned = cleaned[..^"[Y/n]".Length].TrimEnd();
        }
        return cleaned;
    }

    private void ShowBanner()
    {
        ReassuranceText.Text =
            "You may have seen a blue \"Windows protected your PC\" box before this opened — "
            + "that's Windows saying it doesn't recognise the publisher yet, not that it found "
            + "anything wrong. This doesn't need administrator rights, and it only ever talks to "
            + "services you choose.";
    }

    private void TryCleanupStaging()
    {
        try
        {
            if (_stagingDir is not null && Directory.Exists(_stagingDir))
            {
                Directory.Delete(_stagingDir, recursive: true);
            }
        }
        catch
        {
            // Best effort only.
        }
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // The user is asked to confirm only while the installer process is still running; before
        // it starts or after it exits, the window closes without asking.
        if (_session is null || _session.Process.HasExited)
        {
            return;
        }

        var choice = MessageBox.Show(
            this,
            "Setup is still running. Closing now may leave it half finished.\n\nClose anyway?",
            "Video Game Diaries — setup",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (choice != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        try
        {
            if (!_session.Process.HasExited)
            {
                // The whole process tree is killed, so child processes started by the installer
                // end as well. Closing still goes ahead if the kill fails.
                _session.Process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // Already gone.
        }
    }

    private static Brush Freeze(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen brushes cannot be changed, so these shared static brushes can be reused by every
        // Run without one affecting another.
        brush.Freeze();
        return brush;
    }

    private sealed class LineState
    {
        public StringBuilder Partial { get; } = new();
        public Run? Pending { get; set; }
        public bool SawRedAnsi { get; set; }
    }
}
