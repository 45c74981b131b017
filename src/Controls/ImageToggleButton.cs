/*
 * A ToggleButton with three string dependency properties, one image per state: normal, hover and
 * checked. A style or template can bind to them. The static constructor registers the properties.
 * It also overrides the default style key, so WPF looks up a theme style keyed by
 * ImageToggleButton instead of using the ToggleButton style.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Client.Controls
{
    public class ImageToggleButton : ToggleButton
    {
        static ImageToggleButton()
        {
            // The properties are registered without metadata, so each one reads null until it is
            // set.
            ImageNormalProperty = DependencyProperty.Register("ImageNormal", typeof(string), typeof(ImageToggleButton));
            ImageHoverProperty = DependencyProperty.Register("ImageHover", typeof(string), typeof(ImageToggleButton));
            ImageCheckedProperty = DependencyProperty.Register("ImageChecked", typeof(string), typeof(ImageToggleButton));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageToggleButton), new FrameworkPropertyMetadata(typeof(ImageToggleButton)));
        }

        public static readonly DependencyProperty ImageNormalProperty;
        public static readonly DependencyProperty ImageHoverProperty;
        public static readonly DependencyProperty ImageCheckedProperty;

        /// <summary>
        /// These CLR wrappers only forward to GetValue and SetValue. XAML, bindings and styles set
        /// the dependency property directly and bypass the wrappers, so logic added here would not
        /// run in those cases.
        /// </summary>
        public string ImageHover
        {
            get
            {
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

        public string ImageChecked
        {
            get
            {
                return (string)GetValue(ImageCheckedProperty);
            }
            set
            {
                SetValue(ImageCheckedProperty, value);
            }
        }
    }
}
