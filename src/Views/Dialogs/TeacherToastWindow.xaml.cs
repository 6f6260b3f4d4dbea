/*
 * Shows a borderless, always-on-top notification in the bottom-right corner of the primary work
 * area, which closes itself when a timer fires. A static field tracks the window on screen, so
 * each call to Show closes the previous one before opening a new one and playing a chime. The
 * chime is a two-tone, 16-bit mono WAV built in memory on first use and cached in a SoundPlayer.
 * Whether the chime sounds depends on a preference read lazily from a JSON file under local
 * application data and rewritten each time it is toggled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AITradeController.Views.Dialogs
{
    /// <summary>
    /// 教学动态桌面弹窗 — 屏幕右下角无边框浮窗, 到点自动关闭。
    /// </summary>
    public sealed class TeacherToastWindow : Window
    {
        /// <summary>
        /// Show replaces this field, and the Closed handler clears it only while it still points at
        /// the closing instance, so an older window closing late cannot drop the reference to a
        /// newer one.
        /// </summary>
        private static TeacherToastWindow _current;
        private readonly DispatcherTimer _closeTimer;
        /// <summary>
        /// Read only once, when the timer is created near the end of the constructor; changing it
        /// afterwards does not change the interval.
        /// </summary>
        private int _closeTimerSeconds = 30;   // 收到消息后开始倒计时, 到点关闭

        private TeacherToastWindow(string title, string body, string accent)
        {
            var accentBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00));
            // ColorConverter accepts names or hex strings such as "#FF4500"; any parse failure
            // leaves the default brush in place.
            try { if (!string.IsNullOrEmpty(accent)) accentBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(accent)); }
            catch { /* 非法颜色 → 默认金色 */ }

            WindowStyle = WindowStyle.None;
            // AllowsTransparency together with WindowStyle.None and a transparent Background lets
            // only the rounded Border and its shadow show on the desktop; WPF accepts this
            // combination only before the window is shown.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = false;
            // Keeps keyboard focus in whatever window the user is working in when the toast
            // appears.
            ShowActivated = false;
            Width = 380;
            SizeToContent = SizeToContent.Height;
            Title = "AI 教学动态";

            // The outer Margin gives the drop shadow room inside the transparent window so it is
            // not clipped.
            var root = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x22, 0x30)),
                BorderBrush = accentBrush,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 12),
                Margin = new Thickness(8),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 14, ShadowDepth = 2, Opacity = 0.6
                }
            };

            var stack = new StackPanel();

            // 标题栏 + 关闭按钮
            var dockPanel = new DockPanel { LastChildFill = true };

            var dimColor = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));
            var closeBtn = new Button
            {
                Content = "✕", Width = 24, Height = 24, FontSize = 12,
                Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = dimColor, Cursor = Cursors.Hand, ToolTip = "关闭"
            };
            closeBtn.Click += (_, _) => Close();
            // The two buttons are docked right before the title is added, so the title, as the
            // last child under LastChildFill, takes the remaining width; the close button ends up
            // rightmost with the bell to its left.
            DockPanel.SetDock(closeBtn, Dock.Right);
            dockPanel.Children.Add(closeBtn);

            // 提醒声音开关(小铃铛)
            var bell = new Button
            {
                Width = 24, Height = 24, FontSize = 12, Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 2, 0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = dimColor, Cursor = Cursors.Hand,
            };
            void RefreshBellIcon()
            {
                // The first read of SoundEnabled may load the preference file.
                bell.Content = SoundEnabled ? "🔔" : "🔕";
                bell.ToolTip = SoundEnabled ? "提醒声音: 开 (点一下关掉)" : "提醒声音: 关 (点一下打开)";
            }
            RefreshBellIcon();
            bell.Click += (_, _) =>
            {
                SoundEnabled = !SoundEnabled;
                RefreshBellIcon();
                if (SoundEnabled) PlayChime();   // 打开时预览一声, 让老师知道开了没
                // Restarts the countdown so that touching the bell gives a full interval again;
                // _closeTimer is assigned later in the constructor but is set before any click can
                // run this.
                _closeTimer.Stop();
                _closeTimer.Start();
            };
            DockPanel.SetDock(bell, Dock.Right);
            dockPanel.Children.Add(bell);

            dockPanel.Children.Add(new TextBlock
            {
                Text = title, FontSize = 13, FontWeight = FontWeights.Bold,
                Foreground = accentBrush, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            });
            stack.Children.Add(dockPanel);

            // 正文
            var bodyBlock = new TextBlock
            {
                Text = body, FontSize = 14, Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap, LineHeight = 21,
                Margin = new Thickness(0, 8, 0, 10)
            };
            stack.Children.Add(bodyBlock);

            var actRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var gotItBtn = new Button
            {
                Content = "知道了", Padding = new Thickness(14, 4, 14, 4), FontSize = 12,
                Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x2F, 0x40)),
                Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
            };
            gotItBtn.Click += (_, _) => Close();
            actRow.Children.Add(gotItBtn);
            stack.Children.Add(actRow);

            root.Child = stack;
            Content = root;

            // 定位到屏幕右下角(主显示器工作区)
            Loaded += (_, _) =>
            {
                // Loaded runs after layout, so ActualWidth and ActualHeight already reflect
                // SizeToContent; e.g. a work-area right edge of 1920 and a width of 380 give Left
                // = 1532.
                var area = SystemParameters.WorkArea;
                Left = area.Right - ActualWidth - 8;
                Top = area.Bottom - ActualHeight - 8;
            };

            _closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_closeTimerSeconds) };
            _closeTimer.Tick += (_, _) => Close();
            _closeTimer.Start();

            Closed += (_, _) =>
            {
                _closeTimer.Stop();
                if (ReferenceEquals(_current, this)) _current = null;
            };
        }

        /// <summary>显示/替换弹窗(同一时间只显示一条, 新消息顶掉旧的)。</summary>
        public static void Show(string title, string body, string url, string accent = null)
        {
            // Invoke runs synchronously on the UI thread; with no current Application nothing is
            // shown.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // Errors from closing the old toast are swallowed so the new one still appears.
                try { _current?.Close(); } catch { }
                _current = new TeacherToastWindow(title, body, accent);
                _current.Show();
                // PlayChime checks the sound preference itself.
                PlayChime();   // 提醒音: 老师发消息了, 桌面有声响
            });
        }

        // ---------------- 提醒声音 ----------------

        private static string PrefsPath =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CaopanAI", "teacher_toast.json");

        /// <summary>
        /// Null means the preference has not been loaded yet.
        /// </summary>
        private static bool? _soundEnabled;
        /// <summary>提醒声音开关(开/关); 持久化到 teacher_toast.json。</summary>
        public static bool SoundEnabled
        {
            get
            {
                if (_soundEnabled == null)
                {
                    // Set before reading, so a missing file, unreadable file or malformed JSON all
                    // leave sound on; only a JSON boolean false under "sound" turns it off, and a
                    // string "false" does not.
                    _soundEnabled = true;
                    try
                    {
                        if (System.IO.File.Exists(PrefsPath))
                        {
                            using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(PrefsPath));
                            if (doc.RootElement.TryGetProperty("sound", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.False)
                                _soundEnabled = false;
                        }
                    }
                    catch { }
                }
                return _soundEnabled.Value;
            }
            set
            {
                // The in-memory value changes first, so the toggle holds for this session even if
                // saving fails.
                _soundEnabled = value;
                try
                {
                    // Creates the folder the first time the preference is saved.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PrefsPath));
                    System.IO.File.WriteAllText(PrefsPath,
                        System.Text.Json.JsonSerializer.Serialize(new { sound = value }));
                }
                catch { }
            }
        }

        /// <summary>
        /// Created on the first chime and reused afterwards; its MemoryStream holds the whole WAV.
        /// </summary>
        private static System.Media.SoundPlayer _player;

        /// <summary>
        /// 提醒音: 合成一段温和的双音铃铛(内存 WAV, 指数衰减的正弦泛音) — 静音环境下
        /// 老师能听出"有消息",又不刺耳。SoundPlayer 内置支持 WAV, 零依赖。
        /// 开关关了不响; 播放失败退回系统提示音。</summary>
        public static void PlayChime()
        {
            // With sound off, this returns before any WAV is synthesized.
            if (!SoundEnabled) return;
            try
            {
                if (_player == null)
                {
                    _player = new System.Media.SoundPlayer(new System.IO.MemoryStream(BuildChimeWav()));
                    _player.Load();   // 预加载, 第一次播就不卡顿
                }
                _player.Play();
            }
            catch
            {
                // 极端情况(无音频设备等)退回系统提示音
                try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
            }
        }

        /// <summary>合成铃铛 WAV: 880Hz + 1174.66Hz(上扬双音), 首尾淡入淡出。</summary>
        private static byte[] BuildChimeWav()
        {
            const int rate = 44100;
            // [频率, 时长] — 上扬双音(A5 → D6), 短促有存在感不突兀
            var notes = new[] { (freq: 880.0, sec: 0.12), (freq: 1174.66, sec: 0.24) };
            int total = 0;
            // At 44100 Hz the notes take 5292 and 10584 samples, 15876 in total.
            foreach (var n in notes) total += (int)(rate * n.sec);
            var samples = new short[total];
            int offset = 0;
            // 264 samples of fade-in and 661 of tail fade, after truncation.
            int fadeIn = (int)(rate * 0.006);    // 6ms 淡入防爆音
            int tailFade = (int)(rate * 0.015);  // 15ms 末尾淡出
            foreach (var n in notes)
            {
                int len = (int)(rate * n.sec);
                for (int i = 0; i < len; i++)
                {
                    double t = (double)i / rate;
                    // Time and envelope restart at zero for each note, so each note gets its own
                    // attack: a linear ramp to 1, then exp(-7·seconds); 0.1 s after the ramp the
                    // level is about e^-0.7 ≈ 0.50.
                    double env = i < fadeIn ? (double)i / fadeIn : Math.Exp(-((double)(i - fadeIn) / rate) * 7.0);
                    // 末尾也淡出, 避免切声
                    if (len - i < tailFade) env *= (double)(len - i) / tailFade;
                    // The fundamental and its octave are weighted 0.85 and 0.15, which sum to 1,
                    // so |y| never exceeds 1.
                    double y = Math.Sin(2 * Math.PI * n.freq * t) * 0.85
                             + Math.Sin(2 * Math.PI * n.freq * 2 * t) * 0.15;   // 一点泛音, 温暖不尖
                    // The peak is at most 0.38 × 32767 ≈ 12451, so the cast to short cannot
                    // overflow.
                    samples[offset + i] = (short)(y * env * 0.38 * short.MaxValue);
                }
                // Notes are placed end to end with no gap.
                offset += len;
            }
            using var ms = new System.IO.MemoryStream();
            using (var bw = new System.IO.BinaryWriter(ms))
            {
                // Two bytes per 16-bit sample: 15876 × 2 = 31752.
                int dataSize = samples.Length * 2;
                // RIFF header (44 bytes)
                bw.Write(new[] { 'R', 'I', 'F', 'F' });
                // The RIFF size field counts everything after it: 36 header bytes plus the data.
                bw.Write(36 + dataSize);
                bw.Write(new[] { 'W', 'A', 'V', 'E' });
                bw.Write(new[] { 'f', 'm', 't', ' ' });
                // A PCM fmt chunk body is 16 bytes.
                bw.Write(16);
                bw.Write((short)1);          // PCM
                bw.Write((short)1);          // mono
                bw.Write(rate);
                // Sample rate × 1 channel × 2 bytes = 88200 bytes per second.
                bw.Write(rate * 2);           // byte rate
                bw.Write((short)2);           // block align
                bw.Write((short)16);          // bits
                bw.Write(new[] { 'd', 'a', 't', 'a' });
                bw.Write(dataSize);
                // BinaryWriter writes little-endian, the byte order WAV uses.
                foreach (var s in samples) bw.Write(s);
                bw.Flush();
                // The bytes are copied out before the writer's disposal closes the stream.
                return ms.ToArray();
            }
        }
    }
}
