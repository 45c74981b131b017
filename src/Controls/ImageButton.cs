/*
 * The static constructor registers three string dependency properties and overrides the default
 * style key, so the control takes a style keyed by its own type rather than Button's. Each CLR
 * property only forwards to GetValue and SetValue.
 */
using System.Windows;
using System.Windows.Controls;

namespace Client.Controls
{
    /// <summary>
    /// Button that carries three image paths as dependency properties (normal, hover, pressed),
    /// shown by the template of its style in Themes/Generic.xaml, which App.xaml merges.
    /// </summary>
    public class ImageButton : Button
    {
        static ImageButton()
        {
            // Registered without metadata, so each image path is null until set.
            ImageNormalProperty = DependencyProperty.Register("ImageNormal", typeof(string), typeof(ImageButton));
            ImageHoverProperty = DependencyProperty.Register("ImageHover", typeof(string), typeof(ImageButton));
            ImagePressedProperty = DependencyProperty.Register("ImagePressed", typeof(string), typeof(ImageButton));
            // Without this override the control would keep using Button's default style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageButton), new FrameworkPropertyMetadata(typeof(ImageButton)));
        }

        public static readonly DependencyProperty ImageNormalProperty;
        public static readonly DependencyProperty ImageHoverProperty;
        public static readonly DependencyProperty ImagePressedProperty;

        public string ImageHover
        {
            get
            {
                // Bindings and styles set the value through the dependency property directly,
                // bypassing this wrapper, so any logic added here would not run for them.
                return (string)GetValue(ImageHoverProperty);
            }
            set
            {
                SetValue(ImageHoverProperty, value);
            }
        }

        public string ImageNormal
        {
            get
            {
                return (string)GetValue(ImageNormalProperty);
            }
            set
            {
                SetValue(ImageNormalProperty, value);
            }
        }

        public string ImagePressed
        {
            get
            {
                return (string)GetValue(ImagePressedProperty);
            }
            set
            {
                SetValue(ImagePressedProperty, value);
            }
        }
    }
}
