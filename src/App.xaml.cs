/*
 * Installs exception handlers for the UI dispatcher, the whole process and unobserved tasks, and
 * appends each failure to a log file under the user's Documents folder. Startup makes sure the log
 * directory exists and runs the post-update cleanup on the command-line arguments, keeping its
 * result string in UpdateResult. Only dispatcher errors show a warning box and are marked handled,
 * so the app keeps running.
 */
using System.IO;
using System.Windows;
using AITradeController.Services;

namespace AITradeController;

public partial class App : Application
{
  // v3.9.0: 顶层异常兜底 — 防止单个方法崩溃导致整个 EXE 关闭/白屏
  private static readonly string LogPath = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
    "TorravioAI", "exe_error.log");

  public static string UpdateResult { get; private set; } = "";

  public App()
  {
    // Handlers are attached in the constructor, before OnStartup, so exceptions thrown during
    // startup are logged too.
    DispatcherUnhandledException += OnDispatcherUnhandled;
    AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandled;
    TaskScheduler.UnobservedTaskException += OnTaskUnobserved;
  }

  protected override void OnStartup(StartupEventArgs e)
  {
    // v3.9.0: 确保日志路径存在
    try { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!); } catch { }
    // 清理热更新残留文件
    try { UpdateResult = UpdateService.CleanupAfterUpdate(e.Args); } catch { }
    base.OnStartup(e);
  }

  private void OnDispatcherUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
  {
    WriteLog("DispatcherUnhandled", e.Exception);
    MessageBox.Show($"程序遇到错误,但不会崩溃:\n\n{e.Exception.Message}\n\n详细日志已写入:\n{LogPath}",
      AppInfo.ErrorCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
    e.Handled = true; // 阻止WPF默认的"软崩/白屏/退出"
  }

  private void OnDomainUnhandled(object sender, UnhandledExceptionEventArgs e)
  {
    // This event cannot cancel termination, so only the log is written; a non-Exception object
    // logs as empty.
    WriteLog("DomainUnhandled", e.ExceptionObject as Exception);
  }

  private void OnTaskUnobserved(object? sender, UnobservedTaskExceptionEventArgs e)
  {
    WriteLog("TaskUnobserved", e.Exception);
    e.SetObserved();
  }

  private static void WriteLog(string category, Exception? ex)
  {
    try
    {
      // The directory is recreated on every write, and all IO failures are swallowed so the
      // handler itself never throws.
      Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
      var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {category}:\n{ex}\n\n";
      File.AppendAllText(LogPath, line);
    }
    catch { }
  }
}
