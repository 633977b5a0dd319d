using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;

namespace FennoNo.SmartJobManager.Windows.UI
{
    /// <summary>
    /// Shows one script question with a button for each field the user can choose. Closing it ends
    /// the wait in NotificationProvider.ShowQuestion; UserAnswered tells whether a field was chosen.
    /// </summary>
    public partial class QuestionWindow : Window
    {
        private readonly NotificationProviderBlockObject _answerBlock;

        public QuestionWindow(NotificationProviderBlockObject answerBlock)
        {
            this._answerBlock = answerBlock;
            InitializeComponent();
            WindowTools.AlignToBottomRight(this);
        }

        public string QuestionName => this._answerBlock.Question.Name;

        /// <summary>
        /// Hidden fields are answered by the server's own values and are not offered.
        /// </summary>
        public List<Field> Fields => this._answerBlock.Question.Fields.Where(x => x.Type != FieldTypes.Hidden).ToList();

        public string WindowIcon => "/SmartJobManager;component/UI/Images/AppIcons/" + Constants.Branding + ".ico";

        /// <summary>
        /// Raised on the worker thread that prints; the window opens on the dispatcher without
        /// blocking that thread, which waits in ShowQuestion for the answer.
        /// </summary>
        public static void NotificationProvider_QuestionDisplayRequested(object sender, NotificationProviderBlockObject e)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => new QuestionWindow(e).Show()));
        }

        private void FieldButton_Click(object sender, RoutedEventArgs e)
        {
            // Set through a Field reference: the base Value, which the answers read and the
            // ButtonField and DataSetField values are kept in.
            var field = (Field)((FrameworkElement)sender).DataContext;
            field.Value = true;
            this._answerBlock.UserAnswered = true;
            Close();
        }

        private void DismissButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void QuestionWindowElement_Closed(object sender, EventArgs e)
        {
            this._answerBlock.Value = true;
        }
    }
}
