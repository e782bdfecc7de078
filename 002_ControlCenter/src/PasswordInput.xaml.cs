/*
 * Keeps one string value, the Text dependency property, mirrored into a plain TextBox and a masked
 * PasswordBox. An edit in either box writes back to Text, and Synchronize then copies Text into
 * the other box, measures the plain and masked strings and raises PropertyChanged for TxtWidth and
 * PwdWidth. Whichever box IsMasked hides gets a reported width of zero. The IsSynchronizing flag
 * stops the re-entry that setting the boxes would otherwise cause. When IsReadOnly is set, holding
 * the left button at least 250 ms and then moving starts a copy-only drag of the value as HTML and
 * text.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ControlCenter
{
  /// <summary> 
  /// Provides means for entering value, which should be hidden by default.
  /// Display is set through IsMasked property.  
  /// Also, value can be read only by using IsReadOnly property.
  /// </summary>
  public partial class PasswordInput : UserControl, INotifyPropertyChanged
  {
    public PasswordInput()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Gets or sets text, which is to be entered in specific control.
    /// </summary>
    public string Text
    {
      get 
      { 
        return (string)GetValue(TextProperty); 
      }

      set 
      { 
        SetValue(TextProperty, value);
      } 
    }

    /// <summary>
    /// Gets masked [replaced by *] text of specific control.
    /// </summary>
    public string MaskedText
    {
      get 
      {
        if (Text != null)
        {
          // One PasswordChar per character of Text, so "abc" gives three PasswordChar characters;
          // Synchronize measures this string as the PasswordBox content width. A null Text gives
          // an empty string.
          return new string(passwordBox.PasswordChar, Text.Length);
        }
        return "";
      }
    }

    /// <summary>
    /// Text property. Holds text, which is to be entered in specific control.
    /// </summary>
    public static readonly DependencyProperty TextProperty = 
      DependencyProperty.Register("Text", 
                                  typeof(string), 
                                  typeof(PasswordInput), 
                                  new PropertyMetadata(
                                  OnTextChanged));   

    /// <summary>
    /// Gets or sets type of access for specific control.
    /// True - control's text should be read only and non-selectable.
    /// False - allow reading/writing control's text.
    /// </summary>
    public bool IsReadOnly
    {
      get { return (bool)GetValue(IsReadOnlyProperty); }
      set { SetValue(IsReadOnlyProperty, value); }
    }

    /// <summary>
    /// IsReadOnly property. Holds type of access for specific control.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty =
      DependencyProperty.Register("IsReadOnly",
                                  typeof(bool),
                                  typeof(PasswordInput),
                                  new PropertyMetadata());

    /// <summary>
    /// IsMasked property. Holds masked flag.
    /// True - entered text in display as plain text.
    /// False - entered text in display as 'pwd' text.
    /// </summary>
    public static readonly DependencyProperty IsMaskedProperty =
      DependencyProperty.Register("IsMasked", 
                                  typeof(bool), 
                                  typeof(PasswordInput), 
                                  new PropertyMetadata(
                                  OnMaskedChanged));

    /// <summary>
    /// Gets or sets masked flag for the control.
    /// </summary>
    public bool IsMasked
    {
      get 
      { 
        return (bool)GetValue(IsMaskedProperty); 
      }

      set 
      {
        SetValue(IsMaskedProperty, value); 
      } 
    }
    /// <summary>
    /// Gets password box width.
    /// </summary>
    public double PwdWidth
    {
      get 
      { 
        // Zero while IsMasked is true; otherwise the larger of the panel's actual width and the
        // measured masked width plus 20. For example, a panel of 100 and a masked width of 130
        // give 150.
        return IsMasked ? 0 : Math.Max(layoutRoot.ActualWidth, (_minPwdWidth + 20)); 
      }
    }

    /// <summary>
    /// Gets text box width.
    /// </summary>
    public double TxtWidth
    {
      get 
      {
        // Mirror of PwdWidth: the plain text width plus 20 or the panel width, whichever is
        // larger, and zero when IsMasked is false.
        return IsMasked ? Math.Max(layoutRoot.ActualWidth, (_minTxtWidth + 20)) : 0;  
      }
    }

    private static void OnMaskedChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
      // Only raises the two notices. Both widths are computed from the stored measurements when
      // read, so toggling IsMasked needs no remeasure.
      PasswordInput sinput = (PasswordInput)sender;
      sinput.OnPropertyChanged("PwdWidth");
      sinput.OnPropertyChanged("TxtWidth");
    }

    /// <summary>
    /// Synchronization flag. Turns on synchronization state.
    /// </summary>
    public bool IsSynchronizing
    {
      get
      {        
        return _isSynchronizing;
      }
      set
      { 
        _isSynchronizing = value;
      }
    }

    private static void OnTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
      // Runs for every change of Text, including changes made from the box handlers, so a value
      // assigned from outside also reaches both boxes.
      PasswordInput sinput = (PasswordInput)sender;
      sinput.Synchronize();
    }

    /// <summary>
    /// True only while Synchronize runs; box change events fired during it reach Synchronize again,
    /// and that inner call returns at once.
    /// </summary>
    private bool _isSynchronizing;       /// sync flag
    /// <summary>
    /// True when the last value copied into the PasswordBox was longer than 1024 characters. The
    /// PasswordBox then holds an empty string, and its change events are not written back to Text.
    /// </summary>
    private bool _syncoff;
    /// <summary>
    /// Environment.TickCount in milliseconds at the last left-button press; OnMouseMove waits 250
    /// ms after it before dragging.
    /// </summary>
    private int _leftButtonDownTime;
    /// <summary>
    /// Value of Text just before the PasswordBox last replaced it; once it is non-empty, the
    /// PasswordBox gets the current Text back when the box becomes visible.
    /// </summary>
    private string _lastPassword;
    /// <summary>
    /// Both are set by Synchronize from FormattedText, and PwdWidth and TxtWidth add 20 to them.
    /// </summary>
    private double _minPwdWidth;         /// width of pwd box
    private double _minTxtWidth;         /// width of txt box
 
    #region INotifyPropertyChanged implementation

    /// <summary>
    /// INotifyPropertyChanged.PropertyChanged event support.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged for the given property name.
    /// </summary>
    protected void OnPropertyChanged(string name)
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(name));
      }
    }
    #endregion
      
    #region InputChanged event implementation

    /// <summary>
    /// InputChanged event. 
    /// </summary>
    public event EventHandler InputChanged;

    /// <summary>
    /// Handles notification when user input is detected.
    /// </summary>
    protected void OnInputChanged()
    {
      if (InputChanged != null)
      {
        // Raised with null EventArgs by the two box handlers when a box's content differs from
        // Text.
        InputChanged(this, null);
      }
    }
    #endregion
 
    /// <summary>
    /// Syncs Password and TextBox with Text
    /// and updates their widths.
    /// </summary>
    public void Synchronize()
    {
      // Does nothing while a sync is already running or before the named boxes exist.
      if (IsSynchronizing || 
          textBox == null || 
          passwordBox == null)
      {
        return;
      }

      IsSynchronizing = true;

      // Copies only on difference, so the box handlers then see equal values and do not write
      // back.
      if (textBox.Text != Text)
      {
        textBox.Text = Text;
      }

      if (passwordBox.Password != Text)
      {
        // A value over 1024 characters is kept out of the PasswordBox. The box is cleared, and
        // _syncoff makes OnPasswordChanged ignore the resulting event, so Text keeps the long
        // value.
        _syncoff = (Text != null && Text.Length > 1024);
        passwordBox.Password = _syncoff ? "" : (Text ?? "");
      }

      /// update TextBox.
      Typeface typeface = new Typeface(FontFamily,
                                       FontStyle,
                                       FontWeight,
                                       FontStretch);

      // Measures in the control's own font and the current thread's culture, so TxtWidth can grow
      // to fit the text.
      FormattedText fmtText = new FormattedText(Text ?? "",
                                                Thread.CurrentThread.CurrentCulture,
                                                FlowDirection.LeftToRight,
                                                typeface,
                                                FontSize,
                                                Foreground);

      _minTxtWidth = fmtText.Width;
      OnPropertyChanged("TxtWidth");

      /// update PasswordBox.
      fmtText = new FormattedText(MaskedText,
                                  Thread.CurrentThread.CurrentCulture,
                                  FlowDirection.LeftToRight,
                                  typeface,
                                  FontSize,
                                  Foreground);

      _minPwdWidth = fmtText.Width;
      OnPropertyChanged("PwdWidth");

      IsSynchronizing = false;
    }

    /// <summary>
    /// Handles user's input in TextBox.
    /// </summary>
    private void OnTextChanged(object sender, TextChangedEventArgs e)
      {
          // Setting Text runs the property callback, which copies the typed value into the
          // PasswordBox; Synchronize then remeasures both widths before clients are told.
          if (Text != textBox.Text)
          {
              Text = textBox.Text;             /// set new value
              Synchronize();                    /// to sync width properties correctly

              OnInputChanged();                 /// notify clients
          }
      }

    /// <summary>
    /// Handles user's input in PasswordBox.
    /// </summary>
     private void OnPasswordChanged(object sender, RoutedEventArgs e)
      {
          // Ignored while _syncoff is set, so clearing an over-long value from the PasswordBox
          // does not wipe Text. The old Text is saved first as _lastPassword.
          if ((Text != passwordBox.Password) && !_syncoff) 
          {
              _lastPassword = Text;
              Text = passwordBox.Password;      /// set new value
              Synchronize();                    /// to sync width properties correctly

              OnInputChanged();                 /// notify clients
          }
      }

    /// <summary>
    /// Handles resync when user switches between password and text mode.
    /// </summary>
     private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
     {
        // On becoming visible with a saved non-empty value, the box gets the current Text back,
        // so the edits made since are kept.
        if ((bool)e.NewValue && _lastPassword != null && _lastPassword.Length > 0)
        {
          passwordBox.Password = Text ?? "";
        }
     }

     /// <summary>
     /// Remembers when the left mouse button was pressed.
     /// </summary>
     private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) 
     {
        // A preview event, so the press time is recorded even when an inner box handles the press
        // itself.
        _leftButtonDownTime = Environment.TickCount;
     }

     /// <summary>
     /// Handles mouse move event and initiates drag action with HTML and text formats.
     /// </summary>
     private void OnMouseMove(object sender, MouseEventArgs e) 
     {
        // Dragging is offered only in read-only mode, with the button still down, and 250 ms or
        // more after the press.
        if (!IsReadOnly) return;    /// nothing to do

        if (e.LeftButton != MouseButtonState.Pressed) return;   /// mouse is not down

        if ((Environment.TickCount - _leftButtonDownTime) < 250) return;  /// button is released too fast

        // Both boxes stop accepting drops and select all their text before the drag begins.
        passwordBox.AllowDrop = false;                          /// no text can be dropped in
        textBox.AllowDrop = false;
        textBox.SelectAll();
        passwordBox.SelectAll();                          
        
        // The same Text goes in as HTML from InfraTools.HtmlClipboardData and as plain and Unicode
        // text, so a drop target can choose a format.
        DataObject obj = new DataObject();

        obj.SetData("HTML Format", InfraTools.HtmlClipboardData(Text));   /// add HTML format      
        obj.SetData("Text", Text);
        obj.SetData("UnicodeText", Text);

        // DoDragDrop runs later at Background priority instead of inside the mouse handler, with
        // textBox as source and Copy as the only effect. Any exception from it is caught and the
        // drag ends.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, 
                               (System.Windows.Threading.DispatcherOperationCallback)
                               delegate(object arg) 
                               {

                                 /// do drag later on the dispatcher
                                 try
                                 {
                                   System.Windows.DragDrop.DoDragDrop(textBox, obj, DragDropEffects.Copy);
                                 }
                                 catch (System.Exception)
                                 {
                                   /// some strange error, ignore
                                 }
                                 return null;
                               }, null);  
     }

     /// <summary>
     /// Handles loading event.
     /// </summary>
     private void OnLoaded(object sender, RoutedEventArgs e)
     {
       // Sends the first width notices after load, because both widths read
       // layoutRoot.ActualWidth, which is zero until layout has run.
       OnPropertyChanged("PwdWidth");      /// inital sync
       OnPropertyChanged("TxtWidth");
     }
  }
}
