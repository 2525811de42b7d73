/*
 * Exercises MainWindow on Avalonia's headless platform. It fills the window's text boxes, presses
 * its buttons by name and pumps the UI dispatcher until each operation finishes. The assembly
 * attribute makes this class the test application, and its BuildAvaloniaApp sets up the headless
 * platform. Each test reads the result box or status line and checks the files written. The tests
 * therefore rely on MainWindow's control names and on RunAsync re-enabling the buttons when it
 * ends.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Moa.Core;
using Moa.Desktop;

[assembly: AvaloniaTestApplication(typeof(Moa.Tests.MainWindowTests))]

namespace Moa.Tests;

public sealed class MainWindowTests : TestFolder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private MainWindow _window = null!;

    /// <summary>
    /// Every test opens a fresh window; the archive box doubles as the create destination and the
    /// extract source.
    /// </summary>
    private MainWindow Open(string archive, string sources = "", string destination = "")
    {
        _window = new MainWindow();
        _window.Show();
        Find<TextBox>("ArchivePathBox").Text = archive;
        Find<TextBox>("SourcesBox").Text = sources;
        Find<TextBox>("DestinationBox").Text = destination;
        return _window;
    }

    /// <summary>
    /// Single throws if no control, or more than one, carries the name.
    /// </summary>
    private T Find<T>(string name) where T : Control => _window.GetLogicalDescendants().OfType<T>().Single(x => x.Name == name);

    /// <summary>
    /// Raises Click directly, and the handler returns at the first await in RunAsync.
    /// </summary>
    private void Press(string button) => Find<Button>(button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Presses the button, runs the UI jobs until the operation gives the buttons back, and
    /// returns the result area.
    /// </summary>
    private string Run(string button)
    {
        Press(button);
        var watch = Stopwatch.StartNew();
        // Progress reports and the operation's continuations are queued on the UI dispatcher, so
        // they only run when jobs are pumped here. The loop ends once the create button is enabled
        // again, which RunAsync's finally does. The one-minute cap turns a hang into a failure.
        do { Dispatcher.UIThread.RunJobs(); Thread.Sleep(5); Assert.True(watch.Elapsed < TimeSpan.FromMinutes(1)); }
        while (!Find<Button>("CreateButton").IsEnabled);
        Assert.False(Find<Button>("CancelButton").IsEnabled);
        return Find<TextBox>("ResultBox").Text ?? "";
    }

    [AvaloniaFact]
    public void Opens_with_the_engines()
    {
        Open("");
        Assert.Contains("준비됨  7-Zip", Find<TextBox>("ResultBox").Text);
        Assert.Contains("RAR", Find<TextBox>("ResultBox").Text);
    }

    [AvaloniaFact]
    public void Create_makes_the_archive_or_shows_the_core_message()
    {
        Open(At("a.tar.zst"), string.Join("\n", Sources()));
        Find<ComboBox>("FormatBox").SelectedItem = ArchiveFormat.TarZstd;
        Assert.StartsWith("압축 파일을 생성했습니다.", Run("CreateButton"));
        Assert.True(File.Exists(At("a.tar.zst")));
        Find<TextBox>("SourcesBox").Text = "";
        Find<TextBox>("ArchivePathBox").Text = At("b.zip");
        // The refusal's message lands in the result box word for word.
        Assert.Equal("압축할 파일 또는 폴더를 선택해 주세요.", Run("CreateButton"));
    }

    [AvaloniaFact]
    public void Extract_follows_the_overwrite_choice()
    {
        Open(At("a.zip"), At("c.txt") + "\n" + Sources()[0], At("out"));
        Run("CreateButton");
        Assert.StartsWith("압축 해제를 완료했습니다.", Run("ExtractButton"));
        // The subfolder "a" comes from a.zip.
        Assert.Equal("ccc", File.ReadAllText(At("out", "a", "c.txt")));
        // The overwrite box starts at Ask, so a second extraction meets the existing files and is
        // refused.
        Assert.StartsWith("기존 파일이 있습니다", Run("ExtractButton"));
        Find<ComboBox>("OverwriteBox").SelectedItem = OverwritePolicy.Skip;
        Assert.StartsWith("압축 해제 완료. 기존 파일은 건너뛰었습니다.", Run("ExtractButton"));
    }

    [AvaloniaFact]
    public void List_and_test_show_entries_and_damage()
    {
        Open(At("a.zip"), Sources()[0]);
        Run("CreateButton");
        var list = Run("ListButton");
        Assert.Contains("<DIR>", list);
        Assert.Contains("docs/sub/b.txt", list);
        Assert.StartsWith("정상", Run("TestButton"));
        var bytes = File.ReadAllBytes(At("a.zip"));
        // Inverts one byte; the test operation must then report failure.
        bytes[80] ^= 0xFF;
        File.WriteAllBytes(At("a.zip"), bytes);
        Assert.StartsWith("검사 실패: ", Run("TestButton"));
    }

    [AvaloniaFact]
    public void Repair_of_an_archive_that_is_not_rar_shows_the_refusal()
    {
        File.WriteAllText(At("a.zip"), "");
        Open(At("a.zip"), "", At("out"));
        Assert.Equal("RAR 복구는 .rar 파일에서만 지원합니다.", Run("RepairButton"));
    }

    [AvaloniaFact]
    public void Cancel_ends_the_running_operation()
    {
        // 256L << 20 is 256 MiB, which keeps compression running long enough to be cancelled.
        using (var file = File.Create(At("big.bin"))) file.SetLength(256L << 20);
        Open(At("big.7z"), At("big.bin"));
        Find<ComboBox>("FormatBox").SelectedItem = ArchiveFormat.SevenZip;
        Press("CreateButton");
        // Already disabled right after the press, since RunAsync disables the buttons before its
        // first await.
        Assert.False(Find<Button>("ListButton").IsEnabled);
        // Run presses cancel and then waits for the window to recover.
        Run("CancelButton");
        Assert.Equal("작업이 취소되었습니다.", Find<TextBlock>("StatusText").Text);
        Assert.False(File.Exists(At("big.7z")));
        Assert.False(LeftTemp(Root));
    }
}
