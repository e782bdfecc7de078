/*
 * Adds a policy lock flag to a RadioButton. ValuePolicy holds semicolon-separated policy names,
 * and each time it changes the names are tested in order with InfraTools.IsOverridenByPolicy. The
 * read-only IsSetByPolicy flag is true as soon as one is overridden and false otherwise. Disabling
 * or graying the button is left to whatever reads the flag.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;


namespace ControlCenter
{
    /// <summary>
    /// Extends functionality of RadioButton, so when bound to a specific policy
    /// the radiobutton is disabled and grayed.
    /// </summary>
    public class PolicyControledRadioButton : RadioButton
    {
        /// <summary>
        /// Gets or sets a policy name, which can determine radio button state.
        /// </summary>
        [Category("Common Properties")]
        [Description("Gets or sets a policy name, which can determine radio button state.")]
        public string ValuePolicy
        {   
            get { return (string)GetValue(ValuePolicyProperty); }
            set { SetValue(ValuePolicyProperty, value); }
        }

        /// <summary>
        /// Tells, whether this radio button is determined by policy setting or not.
        /// </summary>
        [Category("Common Properties")]
        [Description("Tells, whether this radio button is determined by policy setting or not.")]
        public bool IsSetByPolicy
        {
          get { return (bool)GetValue(IsSetByPolicyProperty); }
          // Private setter: the value is written only by OnValuePolicyChanged.
          private set { SetValue(IsSetByPolicyPropertyKey, value); }
        }

        /// <summary>
        /// Dependency property for ValuePolicy.
        /// </summary>
        public static readonly DependencyProperty ValuePolicyProperty =
            DependencyProperty.Register("ValuePolicy", typeof(string), typeof(PolicyControledRadioButton),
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
                                              typeof(PolicyControledRadioButton),
                                              new FrameworkPropertyMetadata(false,
                                                                            FrameworkPropertyMetadataOptions.None));

        /// <summary>
        /// Public handle created from the private key; bindings can read it, but SetValue with it
        /// throws.
        /// </summary>
        public static readonly DependencyProperty IsSetByPolicyProperty = IsSetByPolicyPropertyKey.DependencyProperty;

        /// <summary>
        /// The only place the flag is computed. It is not rechecked until ValuePolicy is given a
        /// different value; the empty default triggers no call.
        /// </summary>
        private static void OnValuePolicyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PolicyControledRadioButton pcb = (PolicyControledRadioButton)d;
            string valuePolicy = (string)e.NewValue;
            
            if (valuePolicy != null)
            {
              // Split keeps empty pieces, so a trailing ';' adds an empty name to the checks. For
              // "X;Y" with only X overridden, the first pass returns true.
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
            // Null value, or every name checked without a match.
            pcb.IsSetByPolicy = false;
        }
    }
}
