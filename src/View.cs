/*
 * Base window class and static helpers that build dark-themed WPF controls from hex colour
 * strings. Every colour goes through B, which turns a string into a frozen brush, and the builders
 * nest into each other: Row builds on Stack, Logo uses Row, Gap and Txt, and the button builders
 * share three control templates parsed once from XAML. Subclass windows get the font, background,
 * centring and embedded icon from the protected constructor. The static helpers can also be called
 * without any window instance.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ZalleZa
{
  /// <summary>
  /// The constructor is protected, so only subclasses can create a View window, while the public
  /// static builders are usable from any code.
  /// </summary>
  public class View : Window
  {
    /// <summary>
    /// Eight-digit values carry alpha first, as ColorConverter reads them: in PanelBg "#CC13141E",
    /// 0xCC = 204 of 255, about 80% opaque.
    /// </summary>
    public const string White = "#FAFAFA"; public const string Muted = "#9E9DB2"; public const string Purple = "#9462FF"; public const string Accent = "#B99AFF";
    public const string PanelBg = "#CC13141E"; public const string CardBg = "#D9171825"; public const string RowBg = "#BF141521"; public const string TagBg = "#242538"; public const string Line = "#2D2D42";
    public const string Night = "#09090D"; public const string Green = "#4ADE95"; public const string Gold = "#FFC36C"; public const string Cyan = "#61F4FD"; public const string Danger = "#F43F5E";
    /// <summary>
    /// Each call parses and allocates a new brush, and an unparsable string throws. Named colours
    /// such as "Transparent" also parse. Freeze makes the brush immutable, so it can be shared
    /// freely.
    /// </summary>
    public static SolidColorBrush B(string s) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(s)); b.Freeze(); return b; }
    /// <summary>
    /// Loads "&lt;name&gt;.png" from the assembly's embedded resources and decodes it at the given
    /// pixel width, keeping the aspect ratio. OnLoad caching is needed because the stream is
    /// disposed when the using block ends, so the pixels must be read during EndInit.
    /// </summary>
    public static BitmapImage Art(string name, int width) { var b = new BitmapImage(); using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name + ".png")) { b.BeginInit(); b.CacheOption = BitmapCacheOption.OnLoad; b.DecodePixelWidth = width; b.StreamSource = s; b.EndInit(); b.Freeze(); } return b; }
    /// <summary>
    /// Only the left value is required, so M(12) gives a left margin of 12 and zero elsewhere, not
    /// a uniform 12.
    /// </summary>
    public static Thickness M(double l, double t = 0, double r = 0, double b = 0) => new Thickness(l, t, r, b);
    /// <summary>
    /// A WPF element can have only one parent, so passing an element that is already in another
    /// panel throws.
    /// </summary>
    public static StackPanel Stack(params UIElement[] items) { var p = new StackPanel(); foreach (var i in items) p.Children.Add(i); return p; }
    /// <summary>
    /// This reuses Stack and switches it to horizontal, centring the row vertically in its slot.
    /// </summary>
    public static StackPanel Row(params UIElement[] items) { var p = Stack(items); p.Orientation = Orientation.Horizontal; p.VerticalAlignment = VerticalAlignment.Center; return p; }
    /// <summary>
    /// With bold set, text is SemiBold rather than Bold. Text wraps by default.
    /// </summary>
    public static TextBlock Txt(string text, double size = 14, string color = White, bool bold = false) => new TextBlock { Text = text, FontSize = size, Foreground = B(color), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Returns the same element typed as T, so a margin can be set inline inside another builder
    /// call. For example, Gap(x, 8) gives x a left margin of 8 only.
    /// </summary>
    public static T Gap<T>(T el, double l = 0, double t = 0, double r = 0, double b = 0) where T : FrameworkElement { el.Margin = M(l, t, r, b); return el; }
    /// <summary>
    /// The pad value applies on all four sides, and the border is always 1 pixel.
    /// </summary>
    public static Border Box(UIElement content, string bg = PanelBg, int pad = 16, int radius = 10, string border = Line) => new Border { Background = B(bg), CornerRadius = new CornerRadius(radius), Padding = new Thickness(pad), BorderBrush = B(border), BorderThickness = new Thickness(1), Child = content };
    /// <summary>
    /// The fixed right margin of 5 spaces pills apart when several sit in a Row.
    /// </summary>
    public static Border TagPill(string text, string bg = TagBg, string color = "#C8C7DA") => new Border { Background = B(bg), CornerRadius = new CornerRadius(4), Padding = M(7, 2, 7, 3), Margin = M(0, 0, 5, 0), BorderBrush = B("#33344D"), BorderThickness = new Thickness(1), Child = new TextBlock { Text = text, FontSize = 11, Foreground = B(color), FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center } };
    /// <summary>
    /// Order matters here. The right element is added first and docked right, and content is added
    /// last, so with DockPanel's default LastChildFill it takes the remaining width.
    /// </summary>
    public static DockPanel Ends(UIElement content, UIElement right) { var d = new DockPanel(); DockPanel.SetDock(right, Dock.Right); d.Children.Add(right); d.Children.Add(content); return d; }
    /// <summary>
    /// The primary flag switches between a solid violet and a translucent dark button.
    /// </summary>
    public static Button Btn(string text, Action action, bool primary = false)
    {
      var b = new Button { Template = ButtonTemplate, Content = text, Foreground = B(White), FontSize = 13, FontWeight = FontWeights.SemiBold, Padding = M(15, 6, 15, 7), MinHeight = 36, HorizontalContentAlignment = HorizontalAlignment.Center, Cursor = Cursors.Hand, Background = B(primary ? "#7C3AED" : "#CC1B1C2B"), BorderBrush = B(primary ? "#A87FFF" : "#373752"), VerticalAlignment = VerticalAlignment.Center };
      // The sender and event args are dropped, so the action gets no information about the click.
      b.Click += (s, e) => action();
      return b;
    }
    /// <summary>
    /// This is a fixed 36×36 square meant for a single glyph. The danger flag swaps in translucent
    /// red fill and border tints.
    /// </summary>
    public static Button IconBtn(string glyph, string tooltip, Action action, bool danger = false)
    {
      var b = new Button { Template = ButtonTemplate, Content = glyph, ToolTip = tooltip, Foreground = B(White), FontSize = 13, FontWeight = FontWeights.SemiBold, Padding = M(0, 0, 0, 0), Width = 36, Height = 36, HorizontalContentAlignment = HorizontalAlignment.Center, Cursor = Cursors.Hand, Background = B(danger ? "#33F43F5E" : "#CC1B1C2B"), BorderBrush = B(danger ? "#88F43F5E" : "#373752"), VerticalAlignment = VerticalAlignment.Center };
      b.Click += (s, e) => action();
      return b;
    }
    /// <summary>
    /// The label and colours are fixed from `on` at creation. Clicking only runs the action and
    /// does not flip the button, so showing a new state means building a new button.
    /// </summary>
    public static Button ToggleBtn(bool on, string onLabel, string offLabel, Action action)
    {
      var b = new Button { Template = ButtonTemplate, Content = on ? onLabel : offLabel, Foreground = B(White), FontSize = 12, FontWeight = FontWeights.SemiBold, Padding = M(14, 5, 14, 6), MinWidth = 96, MinHeight = 32, HorizontalContentAlignment = HorizontalAlignment.Center, Cursor = Cursors.Hand, Background = B(on ? "#7C3AED" : "#232436"), BorderBrush = B(on ? "#A87FFF" : "#3D3D58"), VerticalAlignment = VerticalAlignment.Center };
      b.Click += (s, e) => action();
      return b;
    }
    public static Button NavBtn(string text, Action action, bool active = false)
    {
      // The active background "#309462FF" is Purple at alpha 0x30, about 19% opaque. Inactive
      // buttons are transparent and show only the template's hover tint.
      var b = new Button { Template = NavTemplate, Content = text, Foreground = B(active ? White : "#C2C1D4"), FontSize = 13, FontWeight = active ? FontWeights.SemiBold : FontWeights.Medium, Padding = M(12, 6, 12, 6), MinHeight = 32, Cursor = Cursors.Hand, Background = B(active ? "#309462FF" : "Transparent"), VerticalAlignment = VerticalAlignment.Center };
      b.Click += (s, e) => action(); return b;
    }
    public static Button CardBtn(UIElement content, Action action, string bg = CardBg, string border = Line, int pad = 14)
    {
      // Both content alignments stretch, so the supplied content fills the whole card inside its
      // padding.
      var b = new Button { Template = CardButtonTemplate, Content = content, Padding = new Thickness(pad), Cursor = Cursors.Hand, Background = B(bg), BorderBrush = B(border), HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
      b.Click += (s, e) => action();
      return b;
    }
    /// <summary>
    /// The caret uses the Accent colour so it stays visible on the near-black field background.
    /// </summary>
    public static TextBox Field(string value) { return new TextBox { Text = value, Padding = M(12, 7, 12, 7), Background = B("#E60D0E17"), BorderBrush = B("#42415E"), BorderThickness = new Thickness(1), CaretBrush = B(Accent), Foreground = B(White), VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13, MinHeight = 38 }; }
    public static StackPanel Logo(double scale = 1)
    {
      // Stretch.Uniform fits the path into 30×34 times the scale while keeping its shape, so scale
      // 2 gives 60×68 with 48-point text and a 16 gap. The F0 prefix selects the EvenOdd fill
      // rule.
      var gem = new System.Windows.Shapes.Path { Fill = B(Purple), Stretch = Stretch.Uniform, Width = 30 * scale, Height = 34 * scale, Data = Geometry.Parse("F0 M24,1 L46,13 35,19 24,13 13,19 13,25 24,19 46,23 46,39 24,51 2,39 2,13 Z M24,30 L14,35 24,40 35,34 35,32 Z") };
      var p = Row(gem, Gap(Txt("ZalleZa", 24 * scale, White, true), 8 * scale));
      // Forcing left-to-right keeps the gem before the text even inside a right-to-left parent.
      p.FlowDirection = FlowDirection.LeftToRight; p.HorizontalAlignment = HorizontalAlignment.Left; return p;
    }
    /// <summary>
    /// Later triggers win when several are true. A focused, hovered button shows a white border
    /// rather than the hover violet, and a disabled button's 0.45 opacity overrides the pressed
    /// 0.78.
    /// </summary>
    static readonly ControlTemplate ButtonTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border Name='bg' CornerRadius='8' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bg' Property='BorderBrush' Value='#C6A8FF'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='bg' Property='BorderBrush' Value='White'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='bg' Property='Opacity' Value='0.78'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='bg' Property='Opacity' Value='0.45'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
    /// <summary>
    /// The hover trigger replaces the Background that NavBtn set on the named border, so even an
    /// active button shows the translucent white hover tint.
    /// </summary>
    static readonly ControlTemplate NavTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border Name='bg' CornerRadius='6' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bg' Property='Background' Value='#26FFFFFF'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='bg' Property='Opacity' Value='0.75'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
    /// <summary>
    /// Hover changes both the border and the fill of the card, and pressing dims the whole card.
    /// </summary>
    static readonly ControlTemplate CardButtonTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border Name='bg' CornerRadius='10' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Stretch' VerticalAlignment='Stretch'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bg' Property='BorderBrush' Value='#A87FFF'/><Setter TargetName='bg' Property='Background' Value='#E61E1E32'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='bg' Property='Opacity' Value='0.82'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
    /// <summary>
    /// These defaults are set before any subclass constructor body runs, so subclasses can still
    /// override them.
    /// </summary>
    protected View() { FontFamily = new FontFamily("Segoe UI"); Background = B(Night); Foreground = B(White); WindowStartupLocation = WindowStartupLocation.CenterScreen; UseLayoutRounding = true;
      // A missing resource gives a null stream and no icon. Any exception during decoding is
      // swallowed, so the window still opens with the default icon.
      try { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("zalleza.ico")) if (s != null) Icon = BitmapFrame.Create(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad); } catch { }
    }
  }
}
