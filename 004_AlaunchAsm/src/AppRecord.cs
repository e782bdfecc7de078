/*
 * One record of a launcher entry (AppRecord: its type, title, file and parameters, shown as an
 * editable row with its titleField) and the ordered records of one entry (AppRecordsList), which
 * converts to and from the user's QlClr.ApplicationRecord array.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using QlClr;

namespace AlaunchAsm
{
    public class AppRecord : UserControl
    {
        public TextBox titleField = new TextBox { Width = 160, Margin = new Thickness(2) };
        private readonly TextBox _fileField = new TextBox { Width = 240, Margin = new Thickness(2) };
        /// <summary>AppList hands in its launcher; a record needs nothing of it.</summary>
        public AppRecord(AppLauncher launcher)
        {
            titleField.SetBinding(TextBox.TextProperty, new Binding("AppTitle") { Source = this, Mode = BindingMode.TwoWay });
            _fileField.SetBinding(TextBox.TextProperty, new Binding("AppFile") { Source = this, Mode = BindingMode.TwoWay });
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(titleField);
            row.Children.Add(_fileField);
            Content = row;
        }

        public ApplicationRecordType Type { get; set; }
        // Dependency properties, so that the bound boxes show values set after the binding.
        public static readonly DependencyProperty AppTitleProperty = DependencyProperty.Register("AppTitle", typeof(string), typeof(AppRecord));
        public static readonly DependencyProperty AppFileProperty = DependencyProperty.Register("AppFile", typeof(string), typeof(AppRecord));
        public string AppTitle { get { return (string)GetValue(AppTitleProperty); } set { SetValue(AppTitleProperty, value); } }
        public string AppFile { get { return (string)GetValue(AppFileProperty); } set { SetValue(AppFileProperty, value); } }
        public string AppParameters { get; set; }
    }

    public class AppRecordsList : ObservableCollection<AppRecord>
    {
        public static AppRecordsList FromRecords(AppLauncher launcher, ApplicationRecord[] records)
        {
            AppRecordsList list = new AppRecordsList();
            foreach (ApplicationRecord r in records)
                list.Add(new AppRecord(launcher) { Type = r.mType, AppTitle = r.mTitle, AppFile = r.mApplication, AppParameters = r.mParameters });
            return list;
        }

        public ApplicationRecord[] ToRecords()
        {
            List<ApplicationRecord> records = new List<ApplicationRecord>();
            foreach (AppRecord r in this)
                records.Add(new ApplicationRecord(r.Type) { mTitle = r.AppTitle, mApplication = r.AppFile, mParameters = r.AppParameters });
            return records.ToArray();
        }
    }
}
