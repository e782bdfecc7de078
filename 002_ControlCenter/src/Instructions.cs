/*
 * Turns a marked-up instruction string into a FlowDocument of paragraphs, plain runs and
 * hyperlinks, and reports link clicks as a bubbling routed event. Setting Instruction runs
 * OnInstructionChange, which updates IsNotEmpty and stores the built document in
 * InstructionDocumentProperty. Each hyperlink executes the shared LinkActivated command with its
 * target as the parameter. The constructor binds that command to LinkActivate, which raises
 * LinkActivatedEvent carrying the target string.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;

namespace ControlCenter {
    public class Instructions : Control {
        public static DependencyProperty InstructionProperty;
        public static DependencyProperty InstructionDocumentProperty;
        public static DependencyProperty IsNotEmptyProperty;
        public static readonly ICommand LinkActivated;
        public static readonly RoutedEvent LinkActivatedEvent;

        public bool IsNotEmpty {
            get { return (bool) GetValue(IsNotEmptyProperty); }
            set { SetValue(IsNotEmptyProperty, value); }
        }
        public string InstructionDocument {
            get { return (string) GetValue(InstructionDocumentProperty); }
            set { SetValue(InstructionDocumentProperty, value); }
        }
        public string Instruction {
            get { return (string) GetValue(InstructionProperty); }
            set { SetValue(InstructionProperty, value); }
        }
        /// <summary>
        /// For a null value, IsNotEmpty becomes false and the document built before is left in
        /// place. An empty string still builds a document holding one empty run.
        /// </summary>
        private static void OnInstructionChange(DependencyObject sender,
            DependencyPropertyChangedEventArgs e) {
            String instruction = (string) e.NewValue;
            sender.SetValue(IsNotEmptyProperty, !String.IsNullOrEmpty(instruction));
            if (instruction == null)
                return;

            Instructions i = sender as Instructions;

            FlowDocument doc = new FlowDocument();
            // Fonts are copied from the control only when Instruction changes, so later font
            // changes on the control do not reach a document that is already built.
            doc.FontSize = i.FontSize;
            doc.FontStretch = i.FontStretch;
            doc.FontFamily = i.FontFamily;
            doc.FontStyle = i.FontStyle;
            doc.FontWeight = i.FontWeight;
            doc.TextAlignment = TextAlignment.Left;
            // The language id from UnmanagedUtils.InfraGetLangId sets the document's culture, and
            // hyphenation depends on that culture.
            System.Globalization.CultureInfo culture =
                new System.Globalization.CultureInfo(UnmanagedUtils.InfraGetLangId());
            doc.Language = XmlLanguage.GetLanguage(culture.IetfLanguageTag);
            doc.IsHyphenationEnabled = true;

            Paragraph par = new Paragraph();
            // Segments are split on '/'. A segment with exactly one '|' becomes a link written as
            // text|target. A segment that is a lone carriage return closes the current paragraph.
            // Any other segment, including one with several '|', is kept as literal text. For
            // example, "Open /Settings|cfg/" followed by a carriage return and "/Done" gives a
            // paragraph with the run "Open " and a link "Settings" with target "cfg", then a
            // paragraph with the run "Done".
            String[] paras = instruction.Split('/');
            foreach (String para in paras) {
                String[] links = para.Split('|');
                if (links.Length == 2) {
                    Hyperlink h = new Hyperlink(new Run(links[0]));
                    h.Command = LinkActivated;
                    h.CommandParameter = links[1];
                    par.Inlines.Add(h);
                } else if (para == "\r") {
                    doc.Blocks.Add(par);
                    par = new Paragraph();
                } else {
                    par.Inlines.Add(new Run(para));
                }
            }
            // The last paragraph is added even when it is empty, as happens when the text ends
            // with a carriage-return segment.
            doc.Blocks.Add(par);

            sender.SetValue(InstructionDocumentProperty, doc);

            return;
        }
        static Instructions() {
            InstructionProperty = DependencyProperty.Register("Instruction",
                typeof(String), typeof(Instructions),
                new PropertyMetadata(
                  new PropertyChangedCallback(OnInstructionChange)));
            InstructionDocumentProperty = DependencyProperty.Register("InstructionDocument",
                typeof(FlowDocument), typeof(Instructions));
            IsNotEmptyProperty = DependencyProperty.Register("IsNotEmpty",
                typeof(bool), typeof(Instructions));
            // All links of all instances share one command. Because it is routed, the
            // CommandBinding of the nearest enclosing Instructions control handles it.
            LinkActivated = new RoutedCommand("LinkActivate", typeof(Instructions));
            // Handlers receive RoutedPropertyChangedEventArgs<String> and read the link target
            // from NewValue.
            LinkActivatedEvent = EventManager.RegisterRoutedEvent("LinkActivated",
                RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<String>),
                typeof(Instructions));

            // Makes WPF look up the control's template in a theme style keyed by the Instructions
            // type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Instructions),
                                                     new FrameworkPropertyMetadata(
                                                         typeof(Instructions)));
        }

        public Instructions() {
            // Wireup commands to command names
            CommandBindings.Add(new CommandBinding(LinkActivated, LinkActivate));
        }

        public virtual void LinkActivate(object sender, ExecutedRoutedEventArgs e) {
            // OldValue is always an empty string, and only NewValue carries the target taken from
            // the hyperlink's CommandParameter.
            RoutedPropertyChangedEventArgs<String> args = new
                RoutedPropertyChangedEventArgs<String>("", (String) e.Parameter);
            args.RoutedEvent = Instructions.LinkActivatedEvent;
            RaiseEvent(args);
        }
    }
}
