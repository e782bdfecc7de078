/*
 * The attached properties that PromptAdorner reads from the element it adorns: the font and the
 * colours of the hint text. Each has a plain default (the system message font, grey on transparent).
 */
using System.Windows;
using System.Windows.Media;

namespace ControlCenter
{
    /// <summary>
    /// Each Get/Set pair follows the static accessor pattern that XAML needs to set these as
    /// attached properties (for example InputPrompt.PromptColor) on any element. The values live on
    /// the element that carries them, not on this class.
    /// </summary>
    public static class InputPrompt
    {
        /// <summary>
        /// The default is read from SystemFonts once, when the registration runs during type
        /// initialization. A later change of the system message font does not change this default.
        /// </summary>
        public static readonly DependencyProperty PromptFontFamilyProperty = DependencyProperty.RegisterAttached(
            "PromptFontFamily", typeof(FontFamily), typeof(InputPrompt), new PropertyMetadata(SystemFonts.MessageFontFamily));
        /// <summary>
        /// Unlike the weight and stretch, which default to normal, the style defaults to italic.
        /// </summary>
        public static readonly DependencyProperty PromptFontStyleProperty = DependencyProperty.RegisterAttached(
            "PromptFontStyle", typeof(FontStyle), typeof(InputPrompt), new PropertyMetadata(FontStyles.Italic));
        public static readonly DependencyProperty PromptFontWeightProperty = DependencyProperty.RegisterAttached(
            "PromptFontWeight", typeof(FontWeight), typeof(InputPrompt), new PropertyMetadata(FontWeights.Normal));
        public static readonly DependencyProperty PromptFontStretchProperty = DependencyProperty.RegisterAttached(
            "PromptFontStretch", typeof(FontStretch), typeof(InputPrompt), new PropertyMetadata(FontStretches.Normal));
        /// <summary>
        /// The size is a double in device-independent units of 1/96 inch, the same unit as
        /// FontSize. It defaults to the system message font size, captured at registration.
        /// </summary>
        public static readonly DependencyProperty PromptFontSizeProperty = DependencyProperty.RegisterAttached(
            "PromptFontSize", typeof(double), typeof(InputPrompt), new PropertyMetadata(SystemFonts.MessageFontSize));
        /// <summary>
        /// The default is the shared, frozen Brushes.Gray instance, so every element without its
        /// own value uses the same brush object.
        /// </summary>
        public static readonly DependencyProperty PromptColorProperty = DependencyProperty.RegisterAttached(
            "PromptColor", typeof(Brush), typeof(InputPrompt), new PropertyMetadata(Brushes.Gray));
        /// <summary>
        /// A transparent default lets whatever lies under the hint show through unless an element
        /// sets its own brush.
        /// </summary>
        public static readonly DependencyProperty PromptBackColorProperty = DependencyProperty.RegisterAttached(
            "PromptBackColor", typeof(Brush), typeof(InputPrompt), new PropertyMetadata(Brushes.Transparent));

        /// <summary>
        /// GetValue returns the metadata default when the element has no local or inherited value.
        /// These getters therefore return null only when null was set explicitly.
        /// </summary>
        public static FontFamily GetPromptFontFamily(DependencyObject o) { return (FontFamily)o.GetValue(PromptFontFamilyProperty); }
        public static void SetPromptFontFamily(DependencyObject o, FontFamily value) { o.SetValue(PromptFontFamilyProperty, value); }
        public static FontStyle GetPromptFontStyle(DependencyObject o) { return (FontStyle)o.GetValue(PromptFontStyleProperty); }
        public static void SetPromptFontStyle(DependencyObject o, FontStyle value) { o.SetValue(PromptFontStyleProperty, value); }
        public static FontWeight GetPromptFontWeight(DependencyObject o) { return (FontWeight)o.GetValue(PromptFontWeightProperty); }
        public static void SetPromptFontWeight(DependencyObject o, FontWeight value) { o.SetValue(PromptFontWeightProperty, value); }
        public static FontStretch GetPromptFontStretch(DependencyObject o) { return (FontStretch)o.GetValue(PromptFontStretchProperty); }
        public static void SetPromptFontStretch(DependencyObject o, FontStretch value) { o.SetValue(PromptFontStretchProperty, value); }
        public static double GetPromptFontSize(DependencyObject o) { return (double)o.GetValue(PromptFontSizeProperty); }
        public static void SetPromptFontSize(DependencyObject o, double value) { o.SetValue(PromptFontSizeProperty, value); }
        public static Brush GetPromptColor(DependencyObject o) { return (Brush)o.GetValue(PromptColorProperty); }
        public static void SetPromptColor(DependencyObject o, Brush value) { o.SetValue(PromptColorProperty, value); }
        public static Brush GetPromptBackColor(DependencyObject o) { return (Brush)o.GetValue(PromptBackColorProperty); }
        public static void SetPromptBackColor(DependencyObject o, Brush value) { o.SetValue(PromptBackColorProperty, value); }
    }
}
