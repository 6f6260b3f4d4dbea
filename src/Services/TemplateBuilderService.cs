/*
 * Turns a JSON setup block into MT5 chart template files and maps each active timeframe to one of
 * them. ParseSetupBlock deserializes the block, AllTemplates gathers its specs, and WriteAndMap
 * installs missing library indicators, calls Write for each spec and builds a timeframe=template
 * list. Write validates the data directory and the referenced custom indicators before BuildTpl
 * assembles the text. That text is a fixed chart header, a main window with averages, Bollinger
 * Bands and overlay custom indicators, then one sub-window per oscillator or sub-window custom
 * indicator. Color and method strings become MT5 numeric codes along the way.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AITradeController.Services;

/// <summary>
/// 据结构化设置 JSON 写出 .tpl,部署到 MT5 的 MQL5\Profiles\Templates\。
///
/// .tpl 模板是 UTF-16 LE 的 MT5 图表配置文本:主图几条均线 / 布林带,
/// 下方副窗 RSI / 随机指标,以及引用现成的自定义指标(.ex5)。
/// </summary>
public static class TemplateBuilderService
{
    /// <summary>
    /// Parsing is lenient: names ignore case, numbers may arrive as strings, and trailing commas
    /// and comments are accepted. Any exception becomes null, with its message in error. A literal
    /// JSON null also yields null but leaves error empty, so callers must check the result, not
    /// only error.
    /// </summary>
    public static ChatSetupBlock? ParseSetupBlock(string json, out string error)
    {
        error = "";
        try
        {
            return JsonSerializer.Deserialize<ChatSetupBlock>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                NumberHandling = JsonNumberHandling.AllowReadingFromString,
                AllowTrailingCommas = true,
                ReadCommentHandling = JsonCommentHandling.Skip,
            });
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>只留合法周期,去重后按周期大小排序,最多 5 个。</summary>
    public static string CleanTimeframes(string raw)
    {
        // Example: " h1, m5,H1,xx" splits and trims to h1, m5, H1, xx and is upper-cased. XX is
        // dropped, the duplicate H1 is removed, and the rest is sorted by ValidTimeframes
        // position, giving "M5,H1". Blank or all-invalid input returns an empty string, which
        // WriteAndMap treats as no timeframe claim.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        List<string> order = ValidTimeframes.ToList();
        List<string> picked = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.ToUpperInvariant())
            .Where(t => order.Contains(t))
            .Distinct()
            .OrderBy(t => order.IndexOf(t))
            .Take(5)
            .ToList();
        return picked.Count < 1 ? "" : string.Join(",", picked);
    }

    /// <summary>
    /// Preset keys match case-sensitively. Any unknown key, null included, gives the same list as
    /// TF_STANDARD. Only TF_CUSTOM reads custom, so only it can yield an empty string.
    /// </summary>
    public static string PresetTimeframes(string preset, string custom) => preset switch
    {
        "TF_ULTRA_SHORT" => "M1,M5",
        "TF_SHORT" => "M5,M15",
        "TF_SHORT_PLUS" => "M15,M30",
        "TF_MID_SHORT" => "M5,M15,H1",
        "TF_STANDARD" => "M5,M15,H1,H4",
        "TF_STANDARD_PLUS" => "M15,H1,H4,D1",
        "TF_MID_LONG" => "H1,H4,D1",
        "TF_LONG" => "H4,D1,W1",
        "TF_FULL" => "M5,M15,H1,H4,D1",
        "TF_CUSTOM" => CleanTimeframes(custom),
        _ => "M5,M15,H1,H4",
    };

    /// <summary>模板文件名:去掉非法字符与点,空格换下划线,统一 AI_ 前缀,最长 40。</summary>
    public static string SanitizeName(string raw)
    {
        // Example: "my tpl.v2" loses the dot and has its space replaced, becoming "my_tplv2", then
        // "AI_my_tplv2". A name already starting with ai_ in any case keeps its casing. The prefix
        // is added before the 40-character cut, so it survives truncation. Specs that sanitize to
        // the same name write the same file.
        string name = (raw ?? "").Trim();
        foreach (char bad in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(bad.ToString(), "");
        }
        name = name.Replace(".", "").Replace(" ", "_");
        if (name.Length == 0) name = "模板";
        if (!name.StartsWith("AI_", StringComparison.OrdinalIgnoreCase)) name = "AI_" + name;
        if (name.Length > 40) name = name[..40];
        return name;
    }

    public static string WriteAndMap(string mt5DataDir, string activeTfs, ChatSetupBlock setup)
    {
        // Returns an empty string when there is nothing to write. Otherwise it pairs every entry
        // of activeTfs with a template name, e.g. "M5=AI_a,H1=AI_b".
        var all = AllTemplates(setup);
        if (all.Count == 0)
        {
            return "";
        }
        // Only custom indicators whose .ex5 is not yet under MQL5\Indicators are requested. When
        // the data directory is missing, this step is skipped and Write throws instead.
        if (Directory.Exists(mt5DataDir))
        {
            IEnumerable<string> want = from t in all from c in t.Custom ?? [] select c.Name;
            BuiltInSystemService.EnsureLibraryIndicators(mt5DataDir,
                want.Where(n => !File.Exists(Path.Combine(mt5DataDir, "MQL5", "Indicators", n + ".ex5"))));
        }
        var claim = new Dictionary<string, string>();
        string fallback = "";
        // A spec with timeframes claims each of them, and a later spec overrides an earlier one
        // for the same timeframe. A spec without valid timeframes becomes the fallback, with the
        // last such spec winning.
        foreach (TemplateSpec spec in all)
        {
            string written = Write(mt5DataDir, spec);
            string tfs = CleanTimeframes(spec.Timeframe ?? "");
            if (tfs.Length == 0) fallback = written;
            else foreach (string tf in tfs.Split(',')) claim[tf] = written;
        }
        // Every spec either claims at least one timeframe or sets the fallback, so claim is
        // non-empty whenever fallback is still empty here. Example: spec A on "M5,M15", spec B
        // with none, and activeTfs "M5,H1" give "M5=AI_A,H1=AI_B".
        if (fallback.Length == 0) fallback = claim.Values.First();
        // Active timeframes are looked up verbatim, without trimming or upper-casing, so " m5"
        // would get the fallback.
        var pairs = activeTfs.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(tf => tf + "=" + (claim.TryGetValue(tf, out var m) ? m : fallback));
        return string.Join(",", pairs);
    }

    /// <summary>
    /// Reports the raw spec values, before the clamping BuildTpl applies, and lists only the first
    /// four average periods, e.g. "均线 20/50 + RSI(14)副窗". A spec with no indicators gets the fixed
    /// plain-candles label.
    /// </summary>
    public static string Describe(TemplateSpec spec)
    {
        var parts = new List<string>();
        if (spec.Ma is { Count: > 0 }) parts.Add("均线 " + string.Join("/", spec.Ma.Take(4).Select(m => m.Period)));
        if (spec.Bollinger is not null) parts.Add($"布林带({spec.Bollinger.Period},{spec.Bollinger.Deviation:0.#})");
        if (spec.Rsi is not null) parts.Add($"RSI({spec.Rsi.Period})副窗");
        if (spec.Stochastic is not null) parts.Add($"随机指标({spec.Stochastic.K},{spec.Stochastic.D},{spec.Stochastic.Slowing})副窗");
        foreach (CustomIndSpec c in spec.Custom ?? [])
        {
            parts.Add("自定义指标 " + c.Name + (c.Subwindow ? "(副窗)" : ""));
        }
        return parts.Count > 0 ? string.Join(" + ", parts) : "纯K线";
    }

    /// <summary>合并 setup.templates 与兼容上限的单个 setup.template。</summary>
    public static List<TemplateSpec> AllTemplates(ChatSetupBlock setup)
    {
        // A null setup yields an empty list. Entries from Templates come first, then the single
        // Template. Unnamed entries are dropped, and duplicates are kept.
        var list = new List<TemplateSpec>();
        if (setup?.Templates is { } many)
        {
            list.AddRange(many.Where(t => t is not null && !string.IsNullOrWhiteSpace(t.Name)));
        }
        if (setup?.Template is { } one && !string.IsNullOrWhiteSpace(one.Name))
        {
            list.Add(one);
        }
        return list;
    }

    /// <summary>写出 .tpl(UTF-16 LE),返回不带扩展名的模板名。</summary>
    public static string Write(string mt5DataDir, TemplateSpec spec)
    {
        // All checks run before anything is written, so a missing indicator leaves the templates
        // directory untouched. An existing file with the same sanitized name is overwritten.
        if (string.IsNullOrWhiteSpace(mt5DataDir))
        {
            throw new InvalidOperationException("未绑定 MT5 实例, 不知道模板该写到哪个数据目录");
        }
        string dir = Path.Combine(mt5DataDir, "MQL5", "Profiles", "Templates");
        if (!Directory.Exists(dir))
        {
            throw new InvalidOperationException("MT5 模板目录不存在: " + dir);
        }
        foreach (CustomIndSpec c in spec.Custom ?? [])
        {
            if (!File.Exists(Path.Combine(mt5DataDir, "MQL5", "Indicators", c.Name + ".ex5")))
            {
                throw new InvalidOperationException($"模板引用的自定义指标 {c.Name}.ex5 不存在, 请先让智能体生成并编译该指标");
            }
        }
        string name = SanitizeName(spec.Name);
        string text = BuildTpl(spec);
        // The returned sanitized name, not spec.Name, is what WriteAndMap maps timeframes to, so
        // it matches the file stem on disk.
        File.WriteAllText(Path.Combine(dir, name + ".tpl"), text, Encoding.Unicode);
        return name;
    }

    public static string BuildTpl(TemplateSpec spec)
    {
        List<CustomIndSpec> custom = spec.Custom ?? [];
        List<CustomIndSpec> onMain = custom.Where(c => !c.Subwindow).ToList();
        List<CustomIndSpec> onSub = custom.Where(c => c.Subwindow).ToList();
        // Each RSI, stochastic and sub-window custom indicator gets its own window. Heights are
        // sized around 100: none gives 100; one gives 70 + 30; two give 56 + 22 + 22. Three or
        // more keep 56 and 22 each, so three give 122.
        int subCount = (spec.Rsi is not null ? 1 : 0) + (spec.Stochastic is not null ? 1 : 0) + onSub.Count;
        int mainHeight = subCount switch { 0 => 100, 1 => 70, _ => 56 };
        int subHeight = subCount >= 2 ? 22 : 30;

        var sb = new StringBuilder();
        foreach (string line in ChartHeader)
        {
            sb.AppendLine(line);
        }
        // windows_total must equal the main window plus the sub-windows appended below, which is
        // exactly the subCount computed above.
        sb.AppendLine($"windows_total={1 + subCount}");
        sb.AppendLine();
        sb.AppendLine("<window>");
        sb.AppendLine($"height={mainHeight}.000000");
        sb.AppendLine("objects=0");
        sb.AppendLine();
        sb.AppendLine("<indicator>");
        sb.AppendLine("name=Main");
        AppendCommonIndicatorFields(sb, false);
        sb.AppendLine("</indicator>");

        // These are default colors for up to four averages, the same values ParseColor maps for
        // red, yellow, aqua and magenta. An explicit color on the spec replaces the default at
        // that position.
        int[] maColors = [255, 65535, 16776960, 16711935];
        int index = 0;
        // Only the first four averages are written. Period is clamped to 1–500 and width to 1–3,
        // e.g. period 0 becomes 1.
        foreach (MaSpec ma in (spec.Ma ?? []).Take(4))
        {
            int period = Math.Clamp(ma.Period, 1, 500);
            int width = Math.Clamp(ma.Width, 1, 3);
            int color = ParseColor(ma.Color, maColors[index % maColors.Length]);
            index++;
            sb.AppendLine();
            sb.AppendLine("<indicator>");
            sb.AppendLine("name=Moving Average");
            AppendCommonIndicatorFields(sb, false);
            sb.AppendLine("<graph>");
            sb.AppendLine("name=");
            sb.AppendLine("draw=129");
            sb.AppendLine("style=0");
            sb.AppendLine($"width={width}");
            sb.AppendLine($"color={color}");
            sb.AppendLine("</graph>");
            sb.AppendLine($"period={period}");
            sb.AppendLine($"method={ParseMaMethod(ma.Method)}");
            sb.AppendLine("</indicator>");
        }

        if (spec.Bollinger is not null)
        {
            // Period is clamped to 2–500 and deviation to 0.5–5, e.g. 2.5 stays 2.5 and 10 becomes
            // 5.
            int period = Math.Clamp(spec.Bollinger.Period, 2, 500);
            double deviation = Math.Clamp(spec.Bollinger.Deviation, 0.5, 5d);
            int color = ParseColor(spec.Bollinger.Color, 12632256);
            sb.AppendLine();
            sb.AppendLine("<indicator>");
            sb.AppendLine("name=Bollinger Bands");
            AppendCommonIndicatorFields(sb, false);
            // Three identical graph blocks are written, one per band line, all in the same color.
            for (int line = 0; line < 3; line++)
            {
                AppendGraph(sb, 131, 0, color);
            }
            sb.AppendLine($"period={period}");
            // Invariant culture keeps a dot as the decimal separator whatever the machine's
            // locale, e.g. 2.5 is written as 2.500000.
            sb.AppendLine("deviation=" + deviation.ToString("0.000000", CultureInfo.InvariantCulture));
            sb.AppendLine("</indicator>");
        }

        // Custom indicators without Subwindow are overlaid inside the main window, before it
        // closes.
        foreach (CustomIndSpec c in onMain)
        {
            AppendCustomIndicator(sb, c);
        }
        sb.AppendLine("</window>");

        // Sub-windows follow in a fixed order: RSI, then stochastic, then each sub-window custom
        // indicator, all at subHeight. The RSI period is clamped to 2–100, and passing true pins
        // its scale to 0–100.
        if (spec.Rsi is not null)
        {
            int period = Math.Clamp(spec.Rsi.Period, 2, 100);
            int color = ParseColor(spec.Rsi.Color, 16776960);
            AppendSubWindowStart(sb, subHeight);
            sb.AppendLine("<indicator>");
            sb.AppendLine("name=Relative Strength Index");
            AppendCommonIndicatorFields(sb, true);
            AppendGraph(sb, 1, 0, color);
            AppendLevel(sb, 30);
            AppendLevel(sb, 70);
            sb.AppendLine($"period={period}");
            sb.AppendLine("price_apply=0");
            sb.AppendLine("</indicator>");
            sb.AppendLine("</window>");
        }

        if (spec.Stochastic is not null)
        {
            StochSpec st = spec.Stochastic;
            AppendSubWindowStart(sb, subHeight);
            sb.AppendLine("<indicator>");
            sb.AppendLine("name=Stochastic Oscillator");
            AppendCommonIndicatorFields(sb, true);
            // The main and signal lines use colors fixed in code. Levels sit at 20 and 80, and K,
            // D and slowing are each clamped to 1–100.
            AppendGraph(sb, 1, 0, 3329330);
            AppendGraph(sb, 1, 2, 255);
            AppendLevel(sb, 20);
            AppendLevel(sb, 80);
            sb.AppendLine($"kperiod={Math.Clamp(st.K, 1, 100)}");
            sb.AppendLine($"dperiod={Math.Clamp(st.D, 1, 100)}");
            sb.AppendLine($"slowing={Math.Clamp(st.Slowing, 1, 100)}");
            sb.AppendLine("price_apply=0");
            sb.AppendLine("method=0");
            sb.AppendLine("</indicator>");
            sb.AppendLine("</window>");
        }

        // Each custom indicator marked Subwindow gets its own window, closed right after its
        // single indicator block.
        foreach (CustomIndSpec c in onSub)
        {
            AppendSubWindowStart(sb, subHeight);
            AppendCustomIndicator(sb, c);
            sb.AppendLine("</window>");
        }

        sb.AppendLine("</chart>");
        return sb.ToString();
    }

    /// <summary>
    /// Opens a window of the given height. The caller appends the indicator blocks and the closing
    /// tag.
    /// </summary>
    private static void AppendSubWindowStart(StringBuilder sb, int height)
    {
        sb.AppendLine();
        sb.AppendLine("<window>");
        sb.AppendLine($"height={height}.000000");
        sb.AppendLine("objects=0");
        sb.AppendLine();
    }

    /// <summary>
    /// Writes one plotted line. Width and shift are fixed; only the draw kind, line style and color
    /// vary between callers.
    /// </summary>
    private static void AppendGraph(StringBuilder sb, int draw, int style, int color)
    {
        sb.AppendLine("<graph>");
        sb.AppendLine("name=");
        sb.AppendLine($"draw={draw}");
        sb.AppendLine($"style={style}");
        sb.AppendLine("width=1");
        sb.AppendLine("arrow=0");
        sb.AppendLine("shift=0");
        sb.AppendLine("shift_y=0");
        sb.AppendLine($"color={color}");
        sb.AppendLine("</graph>");
    }

    /// <summary>加载模板里一个自定义指标。</summary>
    private static void AppendCustomIndicator(StringBuilder sb, CustomIndSpec c)
    {
        sb.AppendLine();
        sb.AppendLine("<indicator>");
        sb.AppendLine("name=Custom Indicator");
        // The path is relative to MQL5, matching the Indicators\Name.ex5 file that Write checks
        // for before building.
        sb.AppendLine($"path=Indicators\\{c.Name}.ex5");
        sb.AppendLine("apply=0");
        sb.AppendLine("show_data=1");
        sb.AppendLine("scale_inherit=0");
        sb.AppendLine("scale_line=0");
        sb.AppendLine("scale_line_percent=50");
        sb.AppendLine("scale_line_value=0.000000");
        sb.AppendLine("scale_fix_min=0");
        sb.AppendLine("scale_fix_min_val=0.000000");
        sb.AppendLine("scale_fix_max=0");
        sb.AppendLine("scale_fix_max_val=0.000000");
        sb.AppendLine("expertmode=4");
        sb.AppendLine("fixed_height=-1");
        // Inputs are emitted verbatim as key=value lines in dictionary order, without quoting. The
        // whole inputs block is omitted when there are none.
        if (c.Inputs is { Count: > 0 })
        {
            sb.AppendLine("<inputs>");
            foreach (var kv in c.Inputs)
            {
                sb.AppendLine($"{kv.Key}={kv.Value}");
            }
            sb.AppendLine("</inputs>");
        }
        sb.AppendLine("</indicator>");
    }

    /// <summary>主图叠加指标的通用参数。</summary>
    private static void AppendCommonIndicatorFields(StringBuilder sb, bool scaleFixed)
    {
        // With scaleFixed true, the window scale is pinned to 0–100; with false, both limits stay
        // unfixed at 0. It is called for main-window overlays with false and for both oscillator
        // windows with true.
        sb.AppendLine("path=");
        sb.AppendLine("apply=1");
        sb.AppendLine("show_data=1");
        sb.AppendLine("scale_inherit=0");
        sb.AppendLine("scale_line=0");
        sb.AppendLine("scale_line_percent=50");
        sb.AppendLine("scale_line_value=0.000000");
        sb.AppendLine("scale_fix_min=" + (scaleFixed ? "1" : "0"));
        sb.AppendLine("scale_fix_min_val=0.000000");
        sb.AppendLine("scale_fix_max=" + (scaleFixed ? "1" : "0"));
        sb.AppendLine("scale_fix_max_val=" + (scaleFixed ? "100.000000" : "0.000000"));
        sb.AppendLine("expertmode=0");
        sb.AppendLine("fixed_height=-1");
    }

    private static void AppendLevel(StringBuilder sb, int level)
    {
        sb.AppendLine("<level>");
        // Levels are written with six decimals, e.g. 30 becomes 30.000000.
        sb.AppendLine($"level={level}.000000");
        sb.AppendLine("style=2");            // 虚线
        sb.AppendLine("color=12632256");     // 灰色
        sb.AppendLine("width=1");
        sb.AppendLine("descr=");
        sb.AppendLine("</level>");
    }

    /// <summary>#RRGGBB / 英文颜色名 → MT5 的 BGR 数值(MQL 的 clrRed 即 255)。</summary>
    public static int ParseColor(string? c, int fallback)
    {
        // Null or blank input keeps the caller's fallback. Names are matched after trimming and
        // lower-casing, so " Red " gives 255.
        if (string.IsNullOrWhiteSpace(c)) return fallback;
        c = c.Trim().ToLowerInvariant();
        var names = new Dictionary<string, int>
        {
            ["red"] = 255, ["yellow"] = 65535, ["white"] = 16777215, ["lime"] = 65280,
            ["green"] = 32768, ["blue"] = 16711680, ["orange"] = 42495, ["aqua"] = 16776960,
            ["cyan"] = 16776960, ["magenta"] = 16711935, ["gray"] = 12632256, ["grey"] = 12632256,
            ["pink"] = 13353215,
        };
        if (names.TryGetValue(c, out int named)) return named;
        int r, g, b;
        // Hex is read as #RRGGBB and packed with red lowest: #FF8000 gives 255 + 128*256 + 0 =
        // 33023. Any other form, such as #F80 or an unknown name, returns the fallback.
        return c.StartsWith("#") && c.Length == 7
            && int.TryParse(c[1..3], NumberStyles.HexNumber, null, out r)
            && int.TryParse(c[3..5], NumberStyles.HexNumber, null, out g)
            && int.TryParse(c[5..7], NumberStyles.HexNumber, null, out b)
            ? r + g * 256 + b * 65536
            : fallback;
    }

    /// <summary>
    /// Maps an average-method name to its numeric code. Unknown, blank or null names give 0, the
    /// same code as sma.
    /// </summary>
    private static int ParseMaMethod(string? m) => (m ?? "").Trim().ToLowerInvariant() switch
    {
        "ema" => 1,
        "sma" or "simple" => 0,
        "smma" => 2,
        "lwma" => 3,
        _ => 0,
    };

    /// <summary>
    /// These fixed chart-level settings are written at the top of every template, before
    /// windows_total. The symbol and colors here are the same in every generated file.
    /// </summary>
    private static readonly string[] ChartHeader =
    [
        "<chart>",
        "symbol=XAUUSD-STD",
        "description=",
        "period_type=1",
        "period_size=1",
        "digits=2",
        "tick_size=0.000000",
        "position_time=0",
        "scale_fix=0",
        "scale_fixed_min=0.000000",
        "scale_fixed_max=0.000000",
        "scale_fix11=0",
        "scale_bar=0",
        "scale_bar_val=1.000000",
        "scale=8",
        "mode=1",
        "fore=0",
        "grid=0",
        "volume=2",
        "scroll=1",
        "shift=1",
        "shift_size=20.000000",
        "fixed_pos=0.000000",
        "ticker=1",
        "ohlc=0",
        "one_click=0",
        "one_click_btn=1",
        "bidline=1",
        "askline=0",
        "lastline=0",
        "days=0",
        "descriptions=0",
        "tradelines=1",
        "tradehistory=0",
        "window_left=0",
        "window_top=0",
        "window_right=0",
        "window_bottom=0",
        "window_type=1",
        "floating=0",
        "floating_left=0",
        "floating_top=0",
        "floating_right=0",
        "floating_bottom=0",
        "floating_type=1",
        "floating_toolbar=1",
        "floating_tbstate=",
        "background_color=0",
        "foreground_color=16777215",
        "barup_color=65280",
        "bardown_color=65280",
        "bullcandle_color=0",
        "bearcandle_color=16777215",
        "chartline_color=65280",
        "volumes_color=3329330",
        "grid_color=10061943",
        "bidline_color=10061943",
        "askline_color=255",
        "lastline_color=49152",
        "stops_color=255",
    ];

    /// <summary>
    /// Ordered from shortest to longest period. CleanTimeframes both filters and sorts by position
    /// in this array.
    /// </summary>
    public static readonly string[] ValidTimeframes = ["M1", "M5", "M15", "M30", "H1", "H4", "D1", "W1", "MN1"];
}
