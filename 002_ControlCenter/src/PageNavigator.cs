/*
 * Exposes page-link captions as dependency properties and turns four link commands into one
 * bubbling LinkActivated event that carries the chosen index. The static constructor creates the
 * commands and the event, then registers ten PageLink properties and stores them in
 * PageLinkProperty, which the PageLink0 to PageLink3 wrappers index. Each instance binds
 * Link0Activated through Link3Activated to its own handlers. Each handler raises
 * LinkActivatedEvent with its link index as the new value.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ControlCenter {
    public class PageNavigator : Control {
        /// <summary>
        /// Indexed by link number: entry i is the property registered as "PageLink" + i. Entries 0
        /// to 3 have CLR wrappers, and entries 4 to 9 can be reached only through GetValue and
        /// SetValue with this list.
        /// </summary>
        public static List<DependencyProperty> PageLinkProperty;
        public static DependencyProperty ActivePageProperty;
        /// <summary>
        /// One routed command per link. When executed from inside a PageNavigator, each reaches
        /// that instance's CommandBindings.
        /// </summary>
        public static readonly ICommand Link0Activated;
        public static readonly ICommand Link1Activated;
        public static readonly ICommand Link2Activated;
        public static readonly ICommand Link3Activated;
        public static readonly RoutedEvent LinkActivatedEvent;

        public String PageLink0 {
            get { return (String)GetValue(PageLinkProperty[0]); }
            set { SetValue(PageLinkProperty[0], value); }
        }
        public String PageLink1 {
            get { return (String) GetValue(PageLinkProperty[1]); }
            set { SetValue(PageLinkProperty[1], value); }
        }
        public String PageLink2 {
            get { return (String) GetValue(PageLinkProperty[2]); }
            set { SetValue(PageLinkProperty[2], value); }
        }
        public String PageLink3 {
            get { return (String)GetValue(PageLinkProperty[3]); }
            set { SetValue(PageLinkProperty[3], value); }
        }
        public String ActivePage {
            get { return (String)GetValue(ActivePageProperty); }
            set { SetValue(ActivePageProperty, value); }
        }
        static PageNavigator() {
            Link0Activated = new RoutedCommand("Link0Activated", typeof(PageNavigator));
            Link1Activated = new RoutedCommand("Link1Activated", typeof(PageNavigator));
            Link2Activated = new RoutedCommand("Link2Activated", typeof(PageNavigator));
            Link3Activated = new RoutedCommand("Link3Activated", typeof(PageNavigator));
            // Handlers receive RoutedPropertyChangedEventArgs<byte> and read the link index, 0 to
            // 3, from NewValue.
            LinkActivatedEvent = EventManager.RegisterRoutedEvent("LinkActivated",
                RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<byte>),
                typeof(PageNavigator));

            // Makes WPF look up the control's template in a theme style keyed by the PageNavigator
            // type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PageNavigator),
                                                     new FrameworkPropertyMetadata(
                                                         typeof(PageNavigator)));
            // The list is filled here, before any instance exists, so the PageLink wrappers always
            // find their entries.
            PageLinkProperty = new List<DependencyProperty>(10);
            // Registering the same property name twice on a type throws, so this loop may run only
            // once, which the static constructor ensures.
            for (int i = 0; i < 10; i++)
                PageLinkProperty.Insert(i,
                    DependencyProperty.Register("PageLink" + i, typeof(String), typeof(PageNavigator)));
            ActivePageProperty =
                DependencyProperty.Register("ActivePage", typeof (String), typeof (PageNavigator));
        }

        public PageNavigator() {
            // Wireup commands to command names
            CommandBindings.Add(new CommandBinding(Link0Activated, Link0Activate));
            CommandBindings.Add(new CommandBinding(Link1Activated, Link1Activate));
            CommandBindings.Add(new CommandBinding(Link2Activated, Link2Activate));
            CommandBindings.Add(new CommandBinding(Link3Activated, Link3Activate));
        }

        /// <summary>
        /// OldValue is always 0, so for link 0 the old and new values are equal; handlers tell
        /// links apart only by NewValue.
        /// </summary>
        public virtual void Link0Activate(object sender, ExecutedRoutedEventArgs e) {
            RoutedPropertyChangedEventArgs<byte> args =
                new RoutedPropertyChangedEventArgs<byte>(0x00, 0);
            args.RoutedEvent = PageNavigator.LinkActivatedEvent;
            RaiseEvent(args);
        }
        /// <summary>
        /// Same as Link0Activate, but with index 1.
        /// </summary>
        public virtual void Link1Activate(object sender, ExecutedRoutedEventArgs e) {
            RoutedPropertyChangedEventArgs<byte> args =
                new RoutedPropertyChangedEventArgs<byte>(0x00, 1);
            args.RoutedEvent = PageNavigator.LinkActivatedEvent;
            RaiseEvent(args);
        }
        /// <summary>
        /// Same as Link0Activate, but with index 2.
        /// </summary>
        public virtual void Link2Activate(object sender, ExecutedRoutedEventArgs e) {
            RoutedPropertyChangedEventArgs<byte> args =
                new RoutedPropertyChangedEventArgs<byte>(0x00, 2);
            args.RoutedEvent = PageNavigator.LinkActivatedEvent;
            RaiseEvent(args);
        }
        /// <summary>
        /// Same as Link0Activate, but with index 3.
        /// </summary>
        public virtual void Link3Activate(object sender, ExecutedRoutedEventArgs e) {
            RoutedPropertyChangedEventArgs<byte> args =
                new RoutedPropertyChangedEventArgs<byte>(0x00, 3);
            args.RoutedEvent = PageNavigator.LinkActivatedEvent;
            RaiseEvent(args);
        }
    }
}
