/*
 * Stand-in for Telerik UI for WPF (not served by any registry here). It holds only the types and
 * members the console calls, built on plain WPF controls, under Telerik's assembly name and XAML
 * namespace so that the program's XAML and code compile and run unchanged.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.TransitionEffects")]

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A window whose content is shown in a plain WPF window.
    /// </summary>
    public class RadWindow : HeaderedContentControl
    {
        private Window _host;

        public ResizeMode ResizeMode { get; set; } = ResizeMode.CanResize;

        public event EventHandler<WindowPreviewClosedEventArgs> PreviewClosed;

        public event EventHandler<WindowClosedEventArgs> Closed;

        public void Show()
        {
            if (_host == null)
            {
                _host = new Window { Width = Width, Height = Height, ResizeMode = ResizeMode, Content = this };
                _host.Closing += (_, _) => PreviewClosed?.Invoke(this, new WindowPreviewClosedEventArgs());
                _host.Closed += (_, _) => Closed?.Invoke(this, new WindowClosedEventArgs());
            }
            _host.Title = Header?.ToString();
            _host.Show();
        }

        public void Close()
        {
            _host?.Close();
        }
    }

    public class WindowPreviewClosedEventArgs : EventArgs
    {
    }

    public class WindowClosedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Shows its content; the transition is kept but not animated.
    /// </summary>
    public class RadTransitionControl : ContentControl
    {
        public TransitionEffects.SlideAndZoomTransition Transition { get; set; }
    }

    /// <summary>
    /// A text box bound two-way to Value; no upper limit unless Maximum is set.
    /// </summary>
    public class RadNumericUpDown : RangeBase
    {
        static RadNumericUpDown()
        {
            MaximumProperty.OverrideMetadata(typeof(RadNumericUpDown), new FrameworkPropertyMetadata(double.MaxValue));
            var textBox = new FrameworkElementFactory(typeof(TextBox));
            textBox.SetBinding(TextBox.TextProperty, new Binding(nameof(Value))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay
            });
            TemplateProperty.OverrideMetadata(typeof(RadNumericUpDown),
                new FrameworkPropertyMetadata(new ControlTemplate(typeof(RadNumericUpDown)) { VisualTree = textBox }));
        }

        public static readonly DependencyProperty ShowButtonsProperty = DependencyProperty.Register(
            nameof(ShowButtons), typeof(bool), typeof(RadNumericUpDown), new PropertyMetadata(true));

        public bool ShowButtons
        {
            get => (bool)GetValue(ShowButtonsProperty);
            set => SetValue(ShowButtonsProperty, value);
        }
    }

    public class RadRadioButton : RadioButton
    {
    }

    public class RadListBox : ListBox
    {
    }

    public class Label : System.Windows.Controls.Label
    {
    }

    /// <summary>
    /// true gives Collapsed, false Visible.
    /// </summary>
    public class InvertedBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is true ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is Visibility visibility && visibility != Visibility.Visible;
    }

    public static class ParentOfTypeExtensions
    {
        /// <summary>
        /// The nearest visual ancestor of type T, or null.
        /// </summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            var parent = element == null ? null : VisualTreeHelper.GetParent(element);
            while (parent != null && parent is not T)
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }
    }

    public class FluentTheme
    {
    }

    public static class StyleManager
    {
        public static FluentTheme ApplicationTheme { get; set; }
    }

    public class FluentPalette
    {
        public enum ColorVariation
        {
            Light,
        }

        public static FluentPalette Palette { get; } = new FluentPalette();

        public ColorVariation Variation { get; private set; }

        public Thickness FocusThickness { get; set; }

        public double FontSize { get; set; }

        public static void LoadPreset(ColorVariation variation)
        {
            Palette.Variation = variation;
        }
    }
}

namespace Telerik.Windows.Controls.TransitionEffects
{
    public class SlideAndZoomTransition
    {
    }
}
