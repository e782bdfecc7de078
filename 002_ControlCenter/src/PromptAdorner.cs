/*
 * Draws a hint string over an input element while it is empty, with size, font and colours taken
 * from the InputPrompt attached properties of the adorned element. The constructor hooks the
 * element's PreviewKeyDown, so the first key press removes the adorner from its layer and gives
 * focus back to the element. GotElementFocus does the same removal when it is attached to a focus
 * event. MeasureOverride sizes the adorner to the hint text and can raise the element's MinWidth.
 * OnRender repaints the background and the centred text on each draw, but draws nothing over a
 * TextBox that already holds text.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ControlCenter {
    internal class PromptAdorner : Adorner {
        private string promptText;
        /// <summary>
        /// Transparent, zero-width outline, so DrawRectangle paints only the prompt background
        /// fill.
        /// </summary>
        private static Pen backPen = new Pen(Brushes.Transparent, 0);
        /// <summary>
        /// Shared by every instance: X stays at 5, and OnRender sets Y again just before each draw.
        /// </summary>
        private static Point startPoint = new Point(5, 0);
        private readonly UIElement _element;

        public PromptAdorner(UIElement element, string text) : base(element) {
            _element = element;
            promptText = text;
            // Mouse clicks pass through the hint to the element underneath.
            IsHitTestVisible = false;

            // Remove this adorner on the first KeyDown
            element.PreviewKeyDown += element_KeyDown;
        }

        protected override Size MeasureOverride(Size constraint) {
            FormattedText ft = new FormattedText(promptText,
                Application.Current.Dispatcher.Thread.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(InputPrompt.GetPromptFontFamily(AdornedElement),
                             InputPrompt.GetPromptFontStyle(AdornedElement),
                             InputPrompt.GetPromptFontWeight(AdornedElement),
                             InputPrompt.GetPromptFontStretch(AdornedElement)),
                InputPrompt.GetPromptFontSize(AdornedElement),
                InputPrompt.GetPromptColor(AdornedElement));

            // The width is the text width plus 20, so text 80 wide asks for 100, capped by the
            // constraint. The height is the text height, also capped.
            Size size = new Size(Math.Min(ft.Width + 20, constraint.Width),
                Math.Min(ft.Height, constraint.Height));
            // A MaxWidth of 0 counts as no limit; any other MaxWidth clips the width. MinWidth is
            // then raised so the element is never narrower than its hint. This change is made on
            // the element itself and stays after the adorner is removed.
            if (((FrameworkElement)AdornedElement).MaxWidth != 0 && ((FrameworkElement)AdornedElement).MaxWidth < size.Width)
                size.Width = ((FrameworkElement)AdornedElement).MaxWidth;
            if (((FrameworkElement)AdornedElement).MinWidth < size.Width)
                ((FrameworkElement)AdornedElement).MinWidth = size.Width;

            return size;
        }

        private void element_KeyDown(object sender, KeyEventArgs e) {
            AdornerLayer adornerLayer =
                AdornerLayer.GetAdornerLayer(AdornedElement);
            // GetAdornerLayer returns null when no adorner layer sits above the element, and then
            // nothing is removed.
            if (adornerLayer != null) {
                adornerLayer.Remove(this);
                AdornedElement.Focus();
            }
        }
        public void GotElementFocus(object o, RoutedEventArgs a) {
            AdornerLayer element =
                AdornerLayer.GetAdornerLayer(AdornedElement);
            if (element != null) {
                element.Remove(this);
                AdornedElement.Focus();
            }
        }
        protected override void OnRender(DrawingContext drawingContext) {
            TextBox tb = _element as TextBox;
            if ((tb != null) && (!String.IsNullOrEmpty(tb.Text)))
                return;

            FormattedText ft = new FormattedText(promptText,
                Application.Current.Dispatcher.Thread.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(InputPrompt.GetPromptFontFamily(AdornedElement),
                             InputPrompt.GetPromptFontStyle(AdornedElement),
                             InputPrompt.GetPromptFontWeight(AdornedElement),
                             InputPrompt.GetPromptFontStretch(AdornedElement)),
                InputPrompt.GetPromptFontSize(AdornedElement),
                InputPrompt.GetPromptColor(AdornedElement));

            drawingContext.DrawRectangle(
                InputPrompt.GetPromptBackColor(AdornedElement),
                backPen,
                new Rect(AdornedElement.RenderSize));

            // Centres the text vertically: an element 24 high with text 16 high gives Y = 4.
            // MaxTextWidth makes the text wrap at the element width less 10.
            startPoint.Y = (AdornedElement.RenderSize.Height - ft.Height) / 2;
            ft.MaxTextWidth = AdornedElement.RenderSize.Width - 10;
            drawingContext.DrawText(ft, startPoint);
        }
    }
}
