/*
 * Reads the executing assembly once, in the static constructor, to fix Series, Version and
 * BuildDate; every title and caption property is then built from those values on each read. Series
 * and Version come from the assembly version's major and minor parts. BuildDate comes from the
 * informational version text after '+', or today's date when that text is missing or unparsable.
 * Edition flags and visibility properties are constant values meant for binding.
 */
using System.Reflection;
using System.Windows;

namespace AITradeController;

/// <summary>
/// 操盘AI — 版本信息与各窗口标题; 系列/版本取自程序集版本。
/// </summary>
public static class AppInfo
{
  public const bool IsFreeEdition = false;
  public static bool IsProEdition => true;

  public const string BridgeFolderName = "Caopan_Bridge";

  public const string UpgradeUrl = "https://caopanai.com/download.php?from=free";

  // FreeOnly: 永久隐藏
  public static Visibility FreeOnly => Visibility.Collapsed;

  public static Visibility ProOnly => Visibility.Visible;

  // 系列/版本 取自程序集版本, 编译日期取自 InformationalVersion
  public static string Series    { get; }      // 例 "C3"
  public static string Version   { get; }      // 例 "3.5"
  public static string BuildDate { get; }      // 例 "2026-06-29"

  public static string BrandSeries  => "操盘AI";
  public static string BrandVersion => $"操盘AI {Version}";
  public static string WindowTitle     => $"{BrandSeries} — caopanai.com";
  public static string DisclaimerTitle => $"免责声明与风险提示 - {BrandSeries}";
  public static string ErrorCaption    => $"{BrandSeries} - 错误";
  public static string StartupError    => $"{BrandSeries} - 启动错误";
  public static string AboutTitle      => $"{BrandVersion} ({BuildDate})";
  public static string AboutLink       => $"{BrandVersion} | https://caopanai.com";
  public static string BadgeText       => Version;

  static AppInfo()
  {
    var asm = Assembly.GetExecutingAssembly();
    // These defaults apply only when the assembly has no version, giving Series "C3" and Version
    // "3.0".
    int major = 3, minor = 0;

    var v = asm.GetName().Version;
    if (v != null) { major = v.Major; minor = v.Minor; }

    Series  = $"C{major}";
    Version = $"{major}.{minor}";

    BuildDate = DateTime.Now.ToString("yyyy-MM-dd");

    // InformationalVersion 形如 "3.3.8.34+2026-06-29T20:55:01Z": 取 '+' 之后的部分解析为编译日期,
    // 解析失败时保留当前日期。
    var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                  ?.InformationalVersion;
    if (!string.IsNullOrEmpty(info))
    {
      int plus = info.IndexOf('+');
      // Requires at least one character after '+'; a trailing '+' or no '+' keeps today's date.
      if (plus >= 0 && plus + 1 < info.Length)
      {
        // With default parsing, a timestamp ending in 'Z' is converted to local time, so the
        // stored date can differ from the UTC date.
        if (DateTime.TryParse(info.Substring(plus + 1), out var dt))
          BuildDate = dt.ToString("yyyy-MM-dd");
      }
    }
  }
}
