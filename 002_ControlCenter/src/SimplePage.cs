/*
 * The plainest pages of the Control Center (EnrollPage, Welcome, Export, LogonAnimation, and the
 * settings pages on SettingsPage): texts, controls and buttons, all from Strings/Resources.xaml,
 * with the IPage members such a page leaves as they are. A page's id is its class name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ControlCenter
{
    public abstract class SimplePage : UserControl, IPage
    {
        private readonly StackPanel _panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        private readonly string _nameId, _instrId;
        /// <summary>The page's icon in the skin folder, or null for none.</summary>
        protected string IconFile;

        /// <summary>The page's name and side-panel instruction are the strings nameId and instrId.</summary>
        protected SimplePage(string nameId, string instrId)
        {
            _nameId = nameId;
            _instrId = instrId;
            Content = _panel;
        }

        protected DataSource DS { get { return (DataSource)DataContext; } }

        protected void AddText(string textId)
        {
            _panel.Children.Add(new TextBlock { Text = InfraTools.GetString(textId), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
        }

        protected void AddElement(UIElement element) { _panel.Children.Add(element); }

        /// <summary>A button captioned with the string captionId that runs command (with no parameter), else clicked.</summary>
        protected Button AddButton(string captionId, ICommand command, RoutedEventHandler clicked)
        {
            Button button = new Button { Content = InfraTools.GetString(captionId), Command = command, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Center };
            if (clicked != null) button.Click += clicked;
            _panel.Children.Add(button);
            return button;
        }

        public virtual bool NeedsUserVerified() { return false; }
        public void LinkFired(byte number) { }
        public virtual bool IsChangePossible(ref object page) { return true; }
        public string GetName() { return InfraTools.GetString(_nameId); }
        public string GetDescription() { return ""; }
        public Array GetLinks() { return new string[0]; }
        public BitmapSource GetIcon()
        {
            return IconFile == null ? null : new BitmapImage(new Uri(Skin.GetSkinPath() + "/" + IconFile, UriKind.RelativeOrAbsolute));
        }

        public BitmapSource GetIcon2() { return null; }
        public PagePresenter GetPresenter() { return new PagePresenter { ChildPage = this }; }
        public void Initialize(DataSource ds) { DataContext = ds; }
        public double GetMaxHeight() { return ActualHeight; }
        public double GetMaxWidth() { return ActualWidth; }
        public string GetId() { return GetType().Name; }

        public virtual void OnActivated(IPage lastPage)
        {
            DS.Instructions = InfraTools.GetString(_instrId);
            DS.Links = "";
        }

        public bool WillActivate() { return true; }
        public void CustomAction(string param) { }
        public bool IsAvailable() { return true; }
    }
}
