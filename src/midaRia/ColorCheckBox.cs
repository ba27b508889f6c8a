/*
 * Adds an AccentColor brush to the standard CheckBox as a dependency property, so styles,
 * templates and bindings can set a per-box colour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace midaRia
{
    public class ColorCheckBox : CheckBox
    {
        /// <summary>
        /// The default red brush is a single instance held in the metadata and shared by every
        /// ColorCheckBox that has no value of its own.
        /// </summary>
        public static readonly DependencyProperty AccentColorProperty =
            DependencyProperty.Register("AccentColor", typeof(SolidColorBrush), typeof(ColorCheckBox),
                new PropertyMetadata(new SolidColorBrush(Colors.Red)));

        public SolidColorBrush AccentColor
        {
            get { return (SolidColorBrush)GetValue(AccentColorProperty); }
            set { SetValue(AccentColorProperty, value); }
        }

    }
}
