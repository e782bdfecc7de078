/*
 * A settings page of the Settings hub (Sound, Scrolling, SettingsAdvanced), as W7Logon is one:
 * OnActivated shows the stored values, a change marks the page dirty and enables Apply, Apply
 * copies the values to ds.Settings and saves them, and leaving a changed page asks whether to
 * save. A control whose value a policy sets is shown but cannot be changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
    public abstract class SettingsPage : SimplePage
    {
        private Button _apply;
        private bool _dirty;

        protected SettingsPage(string nameId, string instrId, string iconFile) : base(nameId, instrId)
        {
            IconFile = iconFile;
        }

        /// <summary>Adds the Apply button; the pages call it after their controls.</summary>
        protected void AddApply()
        {
            _apply = AddButton("Apply", null, (s, e) => IsDirty = !Apply());
            _apply.IsEnabled = false;
        }

        protected bool IsDirty
        {
            get { return _dirty; }
            set { _dirty = value; _apply.IsEnabled = value; }
        }

        protected void OnChange(object sender, RoutedEventArgs e) { IsDirty = true; }

        /// <summary>A check box for the setting policy, captioned with the string captionId.</summary>
        protected PolicyControledCheckBox AddCheckBox(string captionId, string policy)
        {
            PolicyControledCheckBox box = new PolicyControledCheckBox { Content = InfraTools.GetString(captionId), ValuePolicy = policy, Margin = new Thickness(4) };
            box.IsEnabled = !box.IsSetByPolicy;
            box.Checked += OnChange;
            box.Unchecked += OnChange;
            AddElement(box);
            return box;
        }

        /// <summary>A number box for the setting policy, after its caption, the string captionId.</summary>
        protected PolicyControledTextBox AddNumberBox(string captionId, string policy)
        {
            AddText(captionId);
            PolicyControledTextBox box = new PolicyControledTextBox { ValuePolicy = policy, Width = 80, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(4) };
            box.IsEnabled = !box.IsSetByPolicy;
            box.TextChanged += (s, e) => IsDirty = true;
            AddElement(box);
            return box;
        }

        /// <summary>The number in box; false, after telling the user, when it holds none.</summary>
        protected static bool ReadNumber(TextBox box, out int value)
        {
            if (int.TryParse(box.Text, out value) && value >= 0) return true;
            MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("InvalidNumber"), InfraTools.GetString("Caption"), MessageBoxButton.OK);
            box.Focus();
            return false;
        }

        /// <summary>Shows the stored values.</summary>
        protected abstract void Load(SettingsStorage settings);

        /// <summary>Copies the shown values to settings; false when one is not valid.</summary>
        protected abstract bool Store(SettingsStorage settings);

        private bool Apply()
        {
            try
            {
                if (!Store(DS.Settings)) return false;
                DS.Settings.Save();
                return true;
            }
            catch (Exception e)
            {
                InfraTools.ShowError(Application.Current.MainWindow, e);
                return false;
            }
        }

        public override bool IsChangePossible(ref object page)
        {
            if (!IsDirty) return true;
            switch (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("SavePageConirm"), InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel))
            {
            case MessageBoxResult.No:
                IsDirty = false;
                return true;
            case MessageBoxResult.Yes:
                IsDirty = !Apply();
                return !IsDirty;
            default:
                return false;
            }
        }

        public override void OnActivated(IPage lastPage)
        {
            base.OnActivated(lastPage);
            DS.Links = "/" + DS.GetPage("StartPage").GetName() + "|StartPage/" +
                "\r\r/" + DS.GetPage("Settings").GetName() + "|Settings/" +
                "\r/" + DS.GetPage("Help").GetName() + "|Help/";
            // Showing the values raises the controls' change events, so the page is clean afterwards.
            Load(DS.Settings);
            IsDirty = false;
        }
    }
}
