/*
 * Shows which of three strength flags applies to the password in an attached PasswordBox.
 * Assigning a box to Password subscribes to its PasswordChanged event. Each change tests the text
 * against the strong pattern first and then the medium one, sets the matching Weak, Medium or
 * Strong flag to Visible and the other two to Hidden. All three flags start Hidden and are hidden
 * again for an empty password.
 */
using System.Windows;
using System.Windows.Controls;

using System.Text.RegularExpressions;

namespace ControlCenter
{
  public partial class PwdStrength : UserControl
  {
    private Regex strongRegex;
    private Regex mediumRegex;
    
    /// <summary>
    /// A non-null box gets this control's handler on its PasswordChanged; a null value subscribes
    /// nothing.
    /// </summary>
    public static DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(PasswordBox), typeof(PwdStrength), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnPasswordChanged)));
    public static DependencyProperty WeakProperty = DependencyProperty.Register("Weak", typeof(Visibility), typeof(PwdStrength), new PropertyMetadata(Visibility.Hidden));
    public static DependencyProperty MediumProperty = DependencyProperty.Register("Medium", typeof(Visibility), typeof(PwdStrength), new PropertyMetadata(Visibility.Hidden));
    public static DependencyProperty StrongProperty = DependencyProperty.Register("Strong", typeof(Visibility), typeof(PwdStrength), new PropertyMetadata(Visibility.Hidden));

    public PasswordBox Password
    {
      get { return GetValue(PasswordProperty) as PasswordBox; }
      set { SetValue(PasswordProperty, value); }
    }

    public Visibility Weak
    {
      get { return (Visibility)GetValue(WeakProperty); }
      set { SetValue(WeakProperty, value); }
    }

    public Visibility Medium
    {
      get { return (Visibility)GetValue(MediumProperty); }
      set { SetValue(MediumProperty, value); }
    }

    public Visibility Strong
    {
      get { return (Visibility)GetValue(StrongProperty); }
      set { SetValue(StrongProperty, value); }
    }
    
    private static void OnPasswordChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
      PwdStrength control = sender as PwdStrength;

      if (e.NewValue != null)
      {
        PasswordBox pb = (PasswordBox)e.NewValue;
        // From here on, every edit in that box reclassifies its password.
        pb.PasswordChanged += new RoutedEventHandler(control.box_PasswordChanged);
      }
    }

    private void box_PasswordChanged(object sender, RoutedEventArgs e)
    {
      PasswordBox pb = sender as PasswordBox;
      string pwd = pb.Password;

      // An empty password shows no level at all, rather than weak.
      if (string.IsNullOrEmpty(pwd))
      {
        SetValue(StrongProperty, Visibility.Hidden);
        SetValue(MediumProperty, Visibility.Hidden);
        SetValue(WeakProperty, Visibility.Hidden);
      }
      else if (strongRegex.IsMatch(pwd))
      {
        // Strong is tested before medium, so a password that meets both shows only Strong.
        SetValue(StrongProperty, Visibility.Visible);
        SetValue(MediumProperty, Visibility.Hidden);
        SetValue(WeakProperty, Visibility.Hidden);
      }
      else if (mediumRegex.IsMatch(pwd))
      {
        SetValue(StrongProperty, Visibility.Hidden);
        SetValue(MediumProperty, Visibility.Visible);
        SetValue(WeakProperty, Visibility.Hidden);
      }
      else
      {
        SetValue(StrongProperty, Visibility.Hidden);
        SetValue(MediumProperty, Visibility.Hidden);
        SetValue(WeakProperty, Visibility.Visible);
      }
    }

    public PwdStrength()
    {
      // Strong needs at least 8 characters with an upper-case letter, a lower-case letter, a digit
      // and a non-word character; for example, "Abcdef1!". Medium needs at least 7 characters with
      // any two of upper, lower and digit; for example, "abcdef1" or "Abcdefg1". Any other
      // non-empty text, such as "abcdefgh", is weak. The letter classes cover ASCII only.
      strongRegex = new Regex("^(?=.{8,})(?=.*[A-Z])(?=.*[a-z])(?=.*[0-9])(?=.*\\W).*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
      mediumRegex = new Regex("^(?=.{7,})(((?=.*[A-Z])(?=.*[a-z]))|((?=.*[A-Z])(?=.*[0-9]))|((?=.*[a-z])(?=.*[0-9]))).*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
      
      InitializeComponent();
    }
  }
}
