// Stand-in for the MaterialDesignThemes package (MaterialDesignThemes.Wpf), which the NuGet registry
// here does not serve. It holds only what the program's XAML and code use: PackIcon with its Kind,
// the PackIconKind values named there, Card and the HintAssist.Hint attached property.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Close,
        Send,
        WindowMaximize,
        WindowMinimize,
        WindowRestore,
    }

    /// <summary>An icon drawn as a glyph for its Kind.</summary>
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(PackIconKind.Close, FrameworkPropertyMetadataOptions.AffectsRender));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        private static string Glyph(PackIconKind kind) => kind switch
        {
            PackIconKind.Close => "✕",
            PackIconKind.Send => "➤",
            PackIconKind.WindowMaximize => "□",
            PackIconKind.WindowMinimize => "—",
            PackIconKind.WindowRestore => "❐",
            _ => "?",
        };

        protected override Size MeasureOverride(Size constraint) => new(16, 16);

        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            var text = new System.Windows.Media.FormattedText(Glyph(Kind),
                System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface("Segoe UI Symbol"), 13,
                Foreground ?? System.Windows.Media.Brushes.Black, 1.0);
            dc.DrawText(text, new Point((ActualWidth - text.Width) / 2, (ActualHeight - text.Height) / 2));
        }
    }

    /// <summary>A content control with a bordered, padded surface.</summary>
    public class Card : ContentControl
    {
        public Card()
        {
            BorderBrush = System.Windows.Media.Brushes.LightGray;
            BorderThickness = new Thickness(1);
            Background = System.Windows.Media.Brushes.White;
            Template = (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ContentControl'>" +
                "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' " +
                "BorderThickness='{TemplateBinding BorderThickness}' Padding='{TemplateBinding Padding}' CornerRadius='4'>" +
                "<ContentPresenter/></Border></ControlTemplate>");
        }
    }

    /// <summary>Hint text for input controls; kept as their ToolTip when none is set.</summary>
    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
            "Hint", typeof(object), typeof(HintAssist), new PropertyMetadata(null, OnHintChanged));

        public static object? GetHint(DependencyObject d) => d.GetValue(HintProperty);
        public static void SetHint(DependencyObject d, object? value) => d.SetValue(HintProperty, value);

        private static void OnHintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement fe && fe.ToolTip == null) fe.ToolTip = e.NewValue;
        }
    }
}
