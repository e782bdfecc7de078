/*
 * Gives a TextBox the same policy lock as the check box: a semicolon-separated ValuePolicy list is
 * checked name by name with InfraTools.IsOverridenByPolicy, and the private-set IsSetByPolicy flag
 * becomes true at the first match. It also drops typed characters that are not digits. The flag
 * does not disable the box by itself.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;
using System.Windows.Input;


namespace ControlCenter
{
  /// <summary>
  /// Extends functionality of TextBox, so when bound to a specific policy
  /// the textbox is disabled and grayed.
  /// </summary>
  public class PolicyControledTextBox : TextBox
  {
    /// <summary>
    /// Gets or sets a policy name, which can determine check box state.
    /// </summary>
    [Category("Common Properties")]
    [Description("Gets or sets a policy name, which can determine check box state.")]
    public string ValuePolicy
    {
      get { return (string)GetValue(ValuePolicyProperty); }
      set { SetValue(ValuePolicyProperty, value); }
    }

    /// <summary>
    /// Tells, whether this check box is determined by policy setting or not.
    /// </summary>
    [Category("Common Properties")]
    [Description("Tells, whether this check box is determined by policy setting or not.")]
    public bool IsSetByPolicy
    {
      get { return (bool)GetValue(IsSetByPolicyProperty); }
      // Only OnValuePolicyChanged sets this; outside code can read or bind to it.
      private set { SetValue(IsSetByPolicyPropertyKey, value); }
    }

    /// <summary>
    /// Dependency property for ValuePolicy.
    /// </summary>
    public static readonly DependencyProperty ValuePolicyProperty =
        DependencyProperty.Register("ValuePolicy", typeof(string), typeof(PolicyControledTextBox),
        new FrameworkPropertyMetadata("",
            FrameworkPropertyMetadataOptions.None,
            new PropertyChangedCallback(OnValuePolicyChanged)));

    /// <summary>
    /// DependencyPropertyKey for IsSetByPolicy. Cannot be be set,
    /// as stated by design guidelines.
    /// </summary>
    private static readonly DependencyPropertyKey IsSetByPolicyPropertyKey =
      DependencyProperty.RegisterReadOnly("IsSetByPolicy",
                                          typeof(bool),
                                          typeof(PolicyControledTextBox),
                                          new FrameworkPropertyMetadata(false,
                                                                        FrameworkPropertyMetadataOptions.None));

    /// <summary>
    /// Read-only handle from the private key, so external SetValue calls throw.
    /// </summary>
    public static readonly DependencyProperty IsSetByPolicyProperty = IsSetByPolicyPropertyKey.DependencyProperty;

    /// <summary>
    /// Runs only on a change of ValuePolicy; the empty default never triggers a lookup.
    /// </summary>
    private static void OnValuePolicyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      PolicyControledTextBox pcb = (PolicyControledTextBox)d;
      string valuePolicy = (string)e.NewValue;

      if (valuePolicy != null)
      {
        // Empty entries survive the split, so "A;" checks "A" and then an empty name. The loop
        // stops at the first overridden name.
        string[] policies = valuePolicy.Split(';');

        foreach (string policy in policies)
        {
          if (InfraTools.IsOverridenByPolicy(policy))
          {
            pcb.IsSetByPolicy = true;
            return;
          }
        }
      }
      // Reached for a null value or when no listed name is overridden.
      pcb.IsSetByPolicy = false;
    }

    /// <summary>
    /// Runs the base handling first, then marks non-digit input as handled, which keeps it out of
    /// the text. Char.IsDigit accepts any Unicode decimal digit, not only 0 to 9.
    /// </summary>
    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
      base.OnPreviewTextInput(e);

      char chr = System.Convert.ToChar(e.Text);
      if (! Char.IsDigit(chr))
        e.Handled = true;
    }
  }
}
