/*
 * Adds a ValuePolicy string of semicolon-separated policy names to a CheckBox and derives the
 * read-only IsSetByPolicy flag from it. Each change of ValuePolicy splits the list and checks the
 * names in order with InfraTools.IsOverridenByPolicy. The flag becomes true at the first match and
 * false otherwise. Nothing here changes IsEnabled; the class only exposes the flag for styles or
 * bindings to read.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;


namespace ControlCenter
{
    /// <summary>
    /// Extends functionality of CheckBox, so when bound to a specific policy
    /// the check box is disabled and grayed.
    /// </summary>
    public class PolicyControledCheckBox: CheckBox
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
          // The setter is private, so only OnValuePolicyChanged changes the value; other code can
          // only read or bind to it.
          private set { SetValue(IsSetByPolicyPropertyKey, value); }
        }

        /// <summary>
        /// Dependency property for ValuePolicy.
        /// </summary>
        public static readonly DependencyProperty ValuePolicyProperty =
            DependencyProperty.Register("ValuePolicy", typeof(string), typeof(PolicyControledCheckBox),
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
                                              typeof(PolicyControledCheckBox),
                                              new FrameworkPropertyMetadata(false,
                                                                            FrameworkPropertyMetadataOptions.None));

        /// <summary>
        /// Public handle for bindings and styles; it comes from the private key, so SetValue with
        /// it throws and the value stays under this class's control.
        /// </summary>
        public static readonly DependencyProperty IsSetByPolicyProperty = IsSetByPolicyPropertyKey.DependencyProperty;

        /// <summary>
        /// The flag is recomputed only here, on a change of ValuePolicy. The default empty string
        /// raises no change, so a box without a policy keeps the false default without any lookup.
        /// </summary>
        private static void OnValuePolicyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PolicyControledCheckBox pcb = (PolicyControledCheckBox)d;
            string valuePolicy = (string)e.NewValue;
            
            if (valuePolicy != null)
            {
              // Split keeps empty entries, so "A;;B" also passes an empty name to
              // IsOverridenByPolicy. For "A;B" with only B overridden, the flag is set on the
              // second pass.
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
            // Reached for a null value or when no name matched.
            pcb.IsSetByPolicy = false;
        }
    }
}
