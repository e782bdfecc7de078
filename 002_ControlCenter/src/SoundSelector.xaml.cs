/*
 * Holds a sound file path in SoundFile and plays it through a Windows Media Player ActiveX control
 * hosted in a WindowsFormsHost. The constructor looks up the player's type library in the registry
 * and turns playing off if it is missing; otherwise the player is created on the first Loaded
 * event and configured on each load. IsPlayEnabled is true only for an existing file with a .wav
 * extension and is re-announced whenever SoundFile changes. Browse sets SoundFile to the chosen path,
 * which the text box shows. Play raises PlayStarted, then stops, loads and starts the file.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

using System.Windows.Forms.Integration;

namespace ControlCenter
{
  public partial class SoundSelector : UserControl, INotifyPropertyChanged
  {
    public static DependencyProperty SoundFileProperty =
      DependencyProperty.Register("SoundFile",
                                    typeof(string),
                                    typeof(SoundSelector),
                                    new FrameworkPropertyMetadata(
                                                              null,
                                                              new PropertyChangedCallback(OnSoundFileChanged)));

    public string SoundFile
    {
      get { return GetValue(SoundFileProperty) as string; }
      set { SetValue(SoundFileProperty, value); }
    }

    /// <summary>
    /// This event is triggered, when user invokes _axWmp.Ctlcontrols.play command.
    /// </summary>
    public event EventHandler PlayStarted;

    protected void RaisePlayStarted(Object sender, EventArgs e)
    {
        if (PlayStarted != null)
            PlayStarted(sender, e);
    }

    public event EventHandler MediaFailed;

    protected void RaiseMediaFailed(Object sender, EventArgs e)
    {
      if (MediaFailed != null)
        MediaFailed(sender, e);
    }

    private void OnMediaFailed(object sender, EventArgs e)
    {
      RaiseMediaFailed(this, null);
    }

    /// <summary>
    /// IsPlayEnabled has no stored value, so this notice is what makes bindings re-read it. Nothing
    /// re-announces it when the file appears on or disappears from disk.
    /// </summary>
    private static void OnSoundFileChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
      (sender as SoundSelector).OnPropertyChanged(new PropertyChangedEventArgs(("IsPlayEnabled")));
    }

    public bool IsPlayEnabled
    {
      get { return  IsValidSoundFile(); }
    }

    public bool IsValidSoundFile()
    {
      if (SoundFile != null &&
          SoundFile.Length > 0 &&
          File.Exists(SoundFile) == true)
      {
        FileInfo fi = new FileInfo(SoundFile);
        // Compared as Windows does, ignoring case: "a.wav" and "a.WAV" both pass.
        if (string.Equals(fi.Extension, ".wav", StringComparison.OrdinalIgnoreCase))
        {
          return true;
        }
      }

      return false;
    }

    private AxWMPLib.AxWindowsMediaPlayer _axWmp;
    /// <summary>
    /// True until the first Loaded event, so the host and player are created once even if Loaded
    /// fires again.
    /// </summary>
    private bool _firstRun;
    /// <summary>
    /// When set, _axWmp is never created, and StopSound and Play return without using it.
    /// </summary>
    bool _wmpControlDisabled;

    public SoundSelector()
    {
      InitializeComponent();
      _firstRun = true;
      _wmpControlDisabled = false;

      /// Disable the player when the wmplayer.ocx type library is not registered.
      using Microsoft.Win32.RegistryKey typeLib = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"TypeLib\{6BF52A50-394A-11D3-B153-00C04F79FAA6}");
      if (typeLib == null)
        _wmpControlDisabled = true;
    }

    void _axWmp_ErrorEvent(object sender, EventArgs e)
    {
      // Player errors are passed on as MediaFailed, with this control as sender and null
      // EventArgs.
      RaiseMediaFailed(this, null);
    }

    /// <summary>
    /// When the player is enabled, call this only after the control has loaded, because _axWmp is
    /// created in UserControl_Loaded.
    /// </summary>
    public void StopSound()
    {
      if (!_wmpControlDisabled)
        _axWmp.Ctlcontrols.stop();
    }

    private void FileSelect(object sender, RoutedEventArgs e)
    {
      // CheckFileExists makes the dialog reject paths that do not exist, and the filter text comes
      // from InfraTools.GetString. Cancelling leaves the text box unchanged.
      System.Windows.Forms.OpenFileDialog fileDlg = new System.Windows.Forms.OpenFileDialog();
      fileDlg.CheckFileExists = true;
      fileDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
      fileDlg.Filter = InfraTools.GetString("FilterSound");
      fileDlg.DefaultExt = ".wav";
      fileDlg.ValidateNames = true;

      if (fileDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
      {
        SoundFile = fileDlg.FileName;
      }
    }

    private void Play(object sender, RoutedEventArgs e)
    {
      if (_wmpControlDisabled)
        return;
      
      // Raised before the player is touched, even if loading then fails.
      RaisePlayStarted(this, null);

      try
      {
        // Stopping first ends any sound already playing before URL is replaced. If any step
        // throws, the player is stopped and the InvalidSound message is shown over the main
        // window.
        _axWmp.Ctlcontrols.stop();
        _axWmp.URL = SoundFile;
        _axWmp.Ctlcontrols.play();
      }
      catch (System.Exception)
      {
        _axWmp.Ctlcontrols.stop();
        MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("InvalidSound"), InfraTools.GetString("Caption"), MessageBoxButton.OK);
      }
    }

    #region INotifyPropertyChanged Members

    public event PropertyChangedEventHandler PropertyChanged;

    public void OnPropertyChanged(PropertyChangedEventArgs e)
      {
          if (PropertyChanged != null)
              PropertyChanged(this, e);
      }

    #endregion

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      // Creates and hosts the player once and routes its ErrorEvent to MediaFailed.
      if (_firstRun && !_wmpControlDisabled)
      {
        WindowsFormsHost wfh = new WindowsFormsHost();
        _axWmp = new AxWMPLib.AxWindowsMediaPlayer();
        wfh.Child = _axWmp;
        soundElement.Children.Add(wfh);
        _axWmp.ErrorEvent += new EventHandler(_axWmp_ErrorEvent);
      }

      _firstRun = false;

      if (!_wmpControlDisabled)
      {
        // Applied on every load: no visible player UI and no context menu. With autoStart off,
        // setting URL in Play does not start sound until play() is called.
        _axWmp.uiMode = "invisible";
        _axWmp.enableContextMenu = false;
        _axWmp.settings.autoStart = false;
      }
    }
  }
}
