// Stand-in for FontAwesome.WPF (that package is not served here): a TextBlock that shows an icon's
// glyph in the "FontAwesome" font family, and turns while Spin is set.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FontAwesome.WPF
{
    /// <summary>
    /// The icons the tray program uses; each value is the icon's code point in FontAwesome 4.7.
    /// </summary>
    public enum FontAwesomeIcon
    {
        None = 0,
        Language = 0xf1ab,
        InfoCircle = 0xf05a,
        Book = 0xf02d,
        Pause = 0xf04c,
        Play = 0xf04b,
        Server = 0xf233,
        Times = 0xf00d,
        Lock = 0xf023,
        Unlock = 0xf09c,
        CircleOutlineNotch = 0xf1ce,
        Eye = 0xf06e,
        EyeSlash = 0xf070
    }

    public class FontAwesome : TextBlock
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon),
            typeof(FontAwesomeIcon), typeof(FontAwesome),
            new PropertyMetadata(FontAwesomeIcon.None, (d, e) => ((FontAwesome)d).Text = ((char)(int)e.NewValue).ToString()));

        public static readonly DependencyProperty SpinProperty = DependencyProperty.Register(nameof(Spin),
            typeof(bool), typeof(FontAwesome),
            new PropertyMetadata(false, (d, e) => ((FontAwesome)d).OnSpinChanged((bool)e.NewValue)));

        public FontAwesome()
        {
            FontFamily = new FontFamily("FontAwesome");
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = new RotateTransform();
        }

        public FontAwesomeIcon Icon
        {
            get => (FontAwesomeIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public bool Spin
        {
            get => (bool)GetValue(SpinProperty);
            set => SetValue(SpinProperty, value);
        }

        private void OnSpinChanged(bool spin)
        {
            // A null animation stops the turn and leaves the angle at its base value.
            var turn = spin ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever } : null;
            RenderTransform.BeginAnimation(RotateTransform.AngleProperty, turn);
        }
    }
}
