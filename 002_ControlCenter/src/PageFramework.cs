/*
 * The page framework: every page implements IPage; a hub shows its child pages through
 * PagePresenters; PageCache finds a page by id (its class name) in the source assemblies,
 * creates it once and initializes it before it is offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ControlCenter
{
    /// <summary>
    /// PageCache calls Initialize once, right after creating a page. PagePresenter reads the name,
    /// description, icon and links, and routes link clicks to LinkFired. GetProxyPage hands out a
    /// page only when IsAvailable is true.
    /// </summary>
    public interface IPage
    {
        bool NeedsUserVerified();
        void LinkFired(byte number);
        bool IsChangePossible(ref object page);
        string GetName();
        string GetDescription();
        Array GetLinks();
        BitmapSource GetIcon();
        BitmapSource GetIcon2();
        PagePresenter GetPresenter();
        void Initialize(DataSource ds);
        double GetMaxHeight();
        double GetMaxWidth();
        string GetId();
        void OnActivated(IPage lastPage);
        bool WillActivate();
        void CustomAction(string param);
        bool IsAvailable();
    }

    public delegate void PresenterReleasedHandler(IPagePresenter target);

    /// <summary>
    /// PagePresenter is the implementation shown. Release only raises OnRelease, so listeners do
    /// whatever cleanup is needed.
    /// </summary>
    public interface IPagePresenter
    {
        void Release();
        void SetLinks(string[] links);
        event PresenterReleasedHandler OnRelease;
    }

    /// <summary>Shows a child page's icon, name, description and links; a click opens the page.</summary>
    public class PagePresenter : Control, IPagePresenter
    {
        /// <summary>
        /// Setting ChildPage copies the page's name, description, icon and links into the display
        /// properties. Setting it to null returns early and leaves the previous values shown.
        /// </summary>
        public static readonly DependencyProperty ChildPageProperty = DependencyProperty.Register("ChildPage", typeof(IPage), typeof(PagePresenter), new PropertyMetadata(null, OnChildPageChanged));
        public static readonly DependencyProperty WasActivatedProperty = DependencyProperty.Register("WasActivated", typeof(bool), typeof(PagePresenter));
        public static readonly DependencyProperty PageNameProperty = DependencyProperty.Register("PageName", typeof(string), typeof(PagePresenter));
        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(PagePresenter));
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(BitmapSource), typeof(PagePresenter));
        /// <summary>
        /// SetLinks always stores a new list rather than changing the old one, so bindings see a
        /// changed value.
        /// </summary>
        public static readonly DependencyProperty LinksProperty = DependencyProperty.Register("Links", typeof(List<TextBlock>), typeof(PagePresenter));

        static PagePresenter()
        {
            // This makes the theme look up a default style keyed by the PagePresenter type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PagePresenter), new FrameworkPropertyMetadata(typeof(PagePresenter)));
        }

        public PagePresenter()
        {
            // An application resource named "EachPagePresenter" replaces the default style when it
            // exists. The null check allows the control to be created when no Application is
            // running.
            Style style = Application.Current == null ? null : Application.Current.TryFindResource("EachPagePresenter") as Style;
            if (style != null) Style = style;
        }

        public IPage ChildPage { get { return (IPage)GetValue(ChildPageProperty); } set { SetValue(ChildPageProperty, value); } }
        public bool WasActivated { get { return (bool)GetValue(WasActivatedProperty); } set { SetValue(WasActivatedProperty, value); } }
        /// <summary>
        /// These properties have no setters. Only OnChildPageChanged and SetLinks fill them,
        /// through SetValue.
        /// </summary>
        public string PageName { get { return (string)GetValue(PageNameProperty); } }
        public string Description { get { return (string)GetValue(DescriptionProperty); } }
        public BitmapSource Icon { get { return (BitmapSource)GetValue(IconProperty); } }
        public List<TextBlock> Links { get { return (List<TextBlock>)GetValue(LinksProperty); } }

        public event PresenterReleasedHandler OnRelease;

        private static void OnChildPageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PagePresenter p = (PagePresenter)d;
            IPage page = e.NewValue as IPage;
            if (page == null) return;
            p.SetValue(PageNameProperty, page.GetName());
            p.SetValue(DescriptionProperty, page.GetDescription());
            p.SetValue(IconProperty, page.GetIcon());
            Array links = page.GetLinks();
            // Elements of the links array that are not strings become null, and SetLinks skips
            // them, yet their position still counts. For example, {"A", 5, "B"} gives hyperlinks A
            // firing 0 and B firing 2.
            p.SetLinks(links == null ? new string[0] : links.Cast<object>().Select(o => o as string).ToArray());
        }

        /// <summary>One hyperlink per named link; the i-th calls ChildPage.LinkFired(i).</summary>
        public void SetLinks(string[] links)
        {
            List<TextBlock> list = new List<TextBlock>();
            for (int i = 0; i < links.Length; i++)
            {
                if (string.IsNullOrEmpty(links[i])) continue;
                // Each iteration captures its own copy of the index for its lambda. The byte cast
                // wraps in the default unchecked context, so a link at position 256 would fire 0.
                byte index = (byte)i;
                Hyperlink link = new Hyperlink(new Run(links[i]));
                // ChildPage is read when the click happens, not when the link is built. A page
                // swapped in later receives the click.
                link.Click += (s, e) => { if (ChildPage != null) ChildPage.LinkFired(index); };
                list.Add(new TextBlock(link));
            }
            SetValue(LinksProperty, list);
        }

        public void Release()
        {
            if (OnRelease != null) OnRelease(this);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Nothing happens for an already handled event, a presenter with no page, or a click
            // whose original source is a Hyperlink.
            if (e.Handled || ChildPage == null || e.OriginalSource is Hyperlink) return;
            // Navigation goes through the main window's DataSource.CurrentPage. Without a main
            // window or a DataSource context the click is ignored.
            DataSource ds = Application.Current.MainWindow == null ? null : Application.Current.MainWindow.DataContext as DataSource;
            if (ds != null) ds.CurrentPage = ChildPage;
        }
    }

    /// <summary>Pages are handed out as they are; NoProxy gives the page itself.</summary>
    public static class ProxyPage
    {
        public static IPage NoProxy(IPage page) { return page; }
    }

    public class PageCache
    {
        /// <summary>An assembly that holds pages and strings, loaded by name when first needed.</summary>
        public class AssemblySource
        {
            /// <summary>
            /// The assembly is cached after the first successful lookup. A failed lookup leaves it
            /// null, so the next access tries again.
            /// </summary>
            private Assembly _assembly;
            private bool _stringsLoaded;
            public AssemblySource(string assemblyName) { AssemblyName = assemblyName; }
            public string AssemblyName { get; private set; }
            /// <summary>
            /// IsLoaded tracks whether LoadStrings ran, not whether the assembly loaded. It is true
            /// after LoadStrings even when the assembly was not found.
            /// </summary>
            public bool IsLoaded { get { return _stringsLoaded; } }

            /// <summary>The assembly, or null when it cannot be loaded.</summary>
            public Assembly Assembly
            {
                get
                {
                    if (_assembly == null)
                    {
                        // Assemblies already in the domain are matched by simple name first, so a
                        // loaded assembly is not loaded a second time.
                        _assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == AssemblyName);
                        if (_assembly == null)
                            try { _assembly = Assembly.Load(new AssemblyName(AssemblyName)); }
                            catch (Exception)
                            {
                                // A plug-in is not in the program's deps file: load it from the program's folder.
                                try { _assembly = Assembly.LoadFrom(System.IO.Path.Combine(AppContext.BaseDirectory, AssemblyName + ".dll")); }
                                catch (Exception) { }
                            }
                    }
                    return _assembly;
                }
            }

            public void LoadStrings()
            {
                // The flag is set before the load, so strings are tried only once per source, even
                // when the assembly cannot be found.
                _stringsLoaded = true;
                if (Assembly != null) InfraTools.LoadStringsFromAssembly(Assembly);
            }
        }

        /// <summary>
        /// GetPage searches the sources in list order, and the first one that holds a matching type
        /// wins.
        /// </summary>
        private readonly List<AssemblySource> _sources;
        private readonly Dispatcher _dispatcher;
        private readonly DataSource _ds;
        /// <summary>
        /// Keys ignore case, so "update" and "Update" share one page instance.
        /// </summary>
        private readonly Dictionary<string, IPage> _pages = new Dictionary<string, IPage>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids that no source holds are remembered here. Later requests return null without
        /// scanning again, even if a source becomes loadable afterwards.
        /// </summary>
        private readonly HashSet<string> _missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private DateTime _preloadPausedUntil;

        public PageCache(List<AssemblySource> sources, Dispatcher dispatcher, DataSource ds)
        {
            _sources = sources;
            _dispatcher = dispatcher;
            _ds = ds;
        }

        /// <summary>The page when it was already created, else null.</summary>
        public IPage TryGetPage(string id)
        {
            IPage page;
            return _pages.TryGetValue(id, out page) ? page : null;
        }

        /// <summary>Creates the page if an assembly holds it; false when none does.</summary>
        public bool RequestPage(string id)
        {
            // RequestPage has the same effects as GetPage: the page is created, cached and
            // initialized.
            return GetPage(id) != null;
        }

        public IPage GetProxyPage(string id)
        {
            IPage page = GetPage(id);
            // The result is null both for an unknown id and for a page that is not available. An
            // unavailable page still stays cached.
            return page != null && page.IsAvailable() ? page : null;
        }

        /// <summary>Finds the IPage type named id (case-insensitive), creates it and initializes it once.</summary>
        public IPage GetPage(string id)
        {
            IPage page = TryGetPage(id);
            // A cached page, or an id already known to be missing, returns at once without
            // reflection.
            if (page != null || _missing.Contains(id)) return page;
            foreach (AssemblySource source in _sources)
            {
                Assembly asm = source.Assembly;
                if (asm == null) continue;
                Type type;
                try
                {
                    // The match is on the simple class name, with case ignored and the namespace
                    // disregarded. If two IPage types share a name, the first one GetTypes yields
                    // is used.
                    type = asm.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(IPage).IsAssignableFrom(t)
                        && t.Name.Equals(id, StringComparison.OrdinalIgnoreCase));
                }
                catch (ReflectionTypeLoadException) { continue; }
                if (type == null) continue;
                // The source's strings load before the page's constructor runs, so they are
                // available to it.
                if (!source.IsLoaded) source.LoadStrings();
                page = (IPage)Activator.CreateInstance(type);
                // The page is cached before Initialize. A GetPage(id) call made during Initialize
                // therefore returns this same instance instead of creating a second one.
                _pages[id] = page;
                page.Initialize(_ds);
                return page;
            }
            _missing.Add(id);
            return null;
        }

        /// <summary>Holds off background page loading while the user is active.</summary>
        public void PausePreload(TimeSpan time)
        {
            // The deadline is the current local time plus the given span. A new call replaces the
            // deadline rather than adding to it.
            _preloadPausedUntil = DateTime.Now + time;
        }
    }
}
