/*
 * Builds a single-window front end for IArchiveService in code, without markup. A grid of labelled
 * inputs collects request values, and each operation button wraps one service call in a closure
 * that reads those inputs when clicked. RunAsync runs whichever closure was clicked, feeding
 * progress into the bar and status line and the returned text into the result area. Only one
 * operation runs at a time: RunAsync disables every operation button and keeps the current
 * CancellationTokenSource in a field that the cancel button reads. On open, the result area lists
 * the engines the service reports.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Moa.Core;

namespace Moa.Desktop;

/// <summary>
/// The window over each IArchiveService operation: one form for the request values, a button an
/// operation, and a progress bar, status line and result area that the operation fills.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly IArchiveService _service = new ArchiveService();
    /// <summary>
    /// Non-null only while an operation runs; the cancel handler uses ?. so a click with nothing
    /// running does nothing.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    /// <summary>
    /// The Name values are how the UI tests find controls, so renaming one breaks them.
    /// </summary>
    private readonly TextBox _archivePath = new() { Name = "ArchivePathBox" };
    /// <summary>
    /// Multi-line so each source path can sit on its own line; the create operation splits the text
    /// on newlines.
    /// </summary>
    private readonly TextBox _sources = new() { Name = "SourcesBox", AcceptsReturn = true, Height = 80 };
    private readonly TextBox _destination = new() { Name = "DestinationBox" };
    private readonly ComboBox _format = new() { Name = "FormatBox", ItemsSource = Enum.GetValues<ArchiveFormat>(), SelectedItem = ArchiveFormat.Zip };
    private readonly ComboBox _level = new() { Name = "LevelBox", ItemsSource = Enum.GetValues<CompressionPreset>(), SelectedItem = CompressionPreset.Balanced };
    private readonly TextBox _password = new() { Name = "PasswordBox", PasswordChar = '*' };
    /// <summary>
    /// Fail shares Ask's underlying value, so the three names are listed by hand instead of through
    /// Enum.GetValues, giving one entry per distinct policy. SelectedIndex 0 makes Ask the default,
    /// matching ExtractRequest.
    /// </summary>
    private readonly ComboBox _overwrite = new() { Name = "OverwriteBox", ItemsSource = new[] { OverwritePolicy.Ask, OverwritePolicy.Skip, OverwritePolicy.Replace }, SelectedIndex = 0 };
    private readonly CheckBox _subfolder = new() { Name = "SubfolderBox", Content = "아카이브 이름 폴더 만들기", IsChecked = true };
    private readonly Button _cancel = new() { Name = "CancelButton", Content = "취소", IsEnabled = false };
    private readonly ProgressBar _progress = new() { Name = "ProgressBar", Minimum = 0, Maximum = 100 };
    private readonly TextBlock _status = new() { Name = "StatusText" };
    private readonly TextBox _result = new() { Name = "ResultBox", IsReadOnly = true, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 220 };
    /// <summary>
    /// Filled by Operation and toggled together by RunAsync; the cancel button is kept out of it
    /// and toggled the other way.
    /// </summary>
    private readonly List<Button> _operations = [];

    public MainWindow()
    {
        Title = "모아 아카이브";
        Width = 760; Height = 720;
        var form = new Grid { ColumnDefinitions = new("Auto,*"), RowSpacing = 6, ColumnSpacing = 8 };
        // Appends an Auto-height row and places the label in column 0 and the input in column 1 of
        // that new row, so rows appear in call order.
        void Row(string label, Control input)
        {
            form.RowDefinitions.Add(new(GridLength.Auto));
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(text, form.RowDefinitions.Count - 1); Grid.SetRow(input, form.RowDefinitions.Count - 1); Grid.SetColumn(input, 1);
            form.Children.Add(text); form.Children.Add(input);
        }
        Row("압축 파일", _archivePath);
        Row("원본 (한 줄에 하나)", _sources);
        Row("대상 폴더", _destination);
        Row("형식", _format);
        Row("압축 수준", _level);
        Row("암호", _password);
        Row("덮어쓰기", _overwrite);
        Row("", _subfolder);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        void Operation(string name, string text, Func<IProgress<ArchiveProgress>, CancellationToken, Task<string>> run)
        {
            var button = new Button { Name = name, Content = text };
            button.Click += async (_, _) => await RunAsync(run);
            _operations.Add(button); buttons.Children.Add(button);
        }
        // Sources is split on '\n' and each line trimmed, so "a\r\n\r\nb" gives ["a","b"]: the
        // '\r' is trimmed away and the blank line dropped. The archive path box serves as the
        // destination here, while split size and recovery keep their defaults.
        Operation("CreateButton", "압축", async (progress, token) => Describe(await _service.CreateAsync(new CreateRequest
        {
            Sources = (_sources.Text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            Destination = _archivePath.Text ?? "",
            Format = (ArchiveFormat)_format.SelectedItem!,
            Preset = (CompressionPreset)_level.SelectedItem!,
            Password = Password
        }, progress, token)));
        // MaxExtractedBytes is not set, so the request's default limit applies.
        Operation("ExtractButton", "압축 풀기", async (progress, token) => Describe(await _service.ExtractAsync(new ExtractRequest
        {
            ArchivePath = _archivePath.Text ?? "",
            Destination = _destination.Text ?? "",
            Overwrite = (OverwritePolicy)_overwrite.SelectedItem!,
            Password = Password,
            CreateSubfolder = _subfolder.IsChecked == true
        }, progress, token)));
        // Listing reports no progress, so the progress argument is ignored.
        Operation("ListButton", "목록", async (_, token) => Describe(await _service.ListAsync(_archivePath.Text ?? "", Password, token)));
        Operation("TestButton", "검사", async (progress, token) =>
        {
            var test = await _service.TestAsync(_archivePath.Text ?? "", Password, progress, token);
            return $"{(test.IsValid ? "정상" : "검사 실패")}: {test.Message} (항목 {test.EntryCount:N0})";
        });
        Operation("RepairButton", "복구", async (progress, token) => Describe(await _service.RepairAsync(_archivePath.Text ?? "", _destination.Text ?? "", progress, token)));
        _cancel.Click += (_, _) => _cancellation?.Cancel();
        buttons.Children.Add(_cancel);

        Content = new ScrollViewer
        {
            Content = new StackPanel { Margin = new(16), Spacing = 10, Children = { form, buttons, _progress, _status, _result } }
        };
        // Shown at startup and replaced by the first operation, since RunAsync clears the result
        // area.
        _result.Text = string.Join("\n", _service.GetEngines().Select(engine =>
            $"{(engine.Available ? "준비됨" : "미설치")}  {engine.Name} — {engine.Description}  {engine.Path ?? "내장 엔진 또는 경로 없음"}"));
    }

    /// <summary>
    /// An empty box yields null, so the service sees no password rather than an empty one.
    /// </summary>
    private string? Password => string.IsNullOrEmpty(_password.Text) ? null : _password.Text;

    private async Task RunAsync(Func<IProgress<ArchiveProgress>, CancellationToken, Task<string>> run)
    {
        // The field and the local refer to the same source. The finally block clears the field
        // before the using disposes it, so a later cancel click can't reach a disposed source.
        using var cancellation = _cancellation = new CancellationTokenSource();
        // This runs synchronously before the first await, so the buttons are already disabled when
        // the click handler returns; the UI tests rely on that.
        foreach (var button in _operations) button.IsEnabled = false;
        _cancel.IsEnabled = true;
        _progress.Value = 0; _status.Text = ""; _result.Text = "";
        // Progress<T> posts each report back to the UI thread.
        var progress = new Progress<ArchiveProgress>(report =>
        {
            // A null Percent switches the bar to indeterminate; otherwise the value is read on the
            // 0–100 scale set on the bar.
            _progress.IsIndeterminate = report.Percent is null;
            _progress.Value = report.Percent ?? 0;
            // For example, Stage "압축 중" with file "a.txt" shows as "압축 중 · a.txt", while a missing
            // file name leaves the stage alone.
            _status.Text = report.Stage + (string.IsNullOrEmpty(report.CurrentFile) ? "" : " · " + report.CurrentFile);
        });
        // Cancellation only sets the status and leaves the result area empty. An ArchiveException
        // puts its message in the result area, so refusals read exactly as the core words them.
        try { _result.Text = await run(progress, cancellation.Token); }
        catch (OperationCanceledException) { _status.Text = "작업이 취소되었습니다."; }
        catch (ArchiveException exception) { _status.Text = "오류"; _result.Text = exception.Message; }
        finally
        {
            // Runs on success, cancellation and refusal alike, so the window always becomes usable
            // again.
            _progress.IsIndeterminate = false;
            _cancellation = null;
            foreach (var button in _operations) button.IsEnabled = true;
            _cancel.IsEnabled = false;
        }
    }

    /// <summary>
    /// For example, an Elapsed of 1.236 s shows as "1.24초"; counts use the current culture's digit
    /// grouping.
    /// </summary>
    private static string Describe(ArchiveResult result) =>
        $"{result.Message}\n결과: {result.OutputPath}\n항목 {result.EntryCount:N0} · 원본 {result.InputBytes:N0} B · 결과 {result.OutputBytes:N0} B · {result.Elapsed.TotalSeconds:0.00}초";

    /// <summary>
    /// Each line right-aligns the size (or &lt;DIR&gt;) in 14 columns and the encrypted mark in 2,
    /// then gives the path; a final line states the entry count.
    /// </summary>
    private static string Describe(IReadOnlyList<ArchiveEntryInfo> entries) =>
        string.Join("\n", entries.Select(entry => $"{(entry.IsDirectory ? "<DIR>" : entry.Size.ToString("N0") + " B"),14}  {(entry.IsEncrypted ? "암호" : "-"),2}  {entry.Path}"))
        + $"\n{entries.Count:N0}개 항목";
}
