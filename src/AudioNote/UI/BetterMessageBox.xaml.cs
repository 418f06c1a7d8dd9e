/*
 * A WPF window stands in for the system message box. ShowMessageBox builds a window, collapses the
 * buttons and icons the caller did not ask for, resets the shared result, beeps and shows the
 * window modally. Btn_Click writes the clicked button's result into the static ret and closes the
 * window, which ends ShowDialog so ShowMessageBox can return ret. Because ret is shared by every
 * instance, it must be reset before each showing; closing the window without a button leaves it at
 * None.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;

namespace AudioNote.UI {
    public sealed partial class BetterMessageBox : Window {
        /// <summary>
        /// Static, so it outlives each window: ShowMessageBox resets it to None just before
        /// showing, and Btn_Click overwrites it.
        /// </summary>
        static MessageBoxResult ret = MessageBoxResult.None;
        [DllImport("user32.dll", EntryPoint = "MessageBeep", CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool MessageBeep(uint type);

        public BetterMessageBox() {
            InitializeComponent();
        }

        /// <summary>
        /// Shared handler for all four buttons; the sender is compared by reference to each one.
        /// Setting ret before Close matters, because Close ends ShowDialog and ShowMessageBox reads
        /// ret right after.
        /// </summary>
        void Btn_Click(object sender, RoutedEventArgs e) {
            lock (this) {
                if (sender == OkButton) {
                    ret = MessageBoxResult.OK;
                }
                if (sender == YesButton) {
                    ret = MessageBoxResult.Yes;
                }
                if (sender == NoButton) {
                    ret = MessageBoxResult.No;
                }
                if (sender == CancelButton) {
                    ret = MessageBoxResult.Cancel;
                }
            }
            this.Close();
        }

        public static MessageBoxResult ShowMessageBox(Window owner, string text, string title, MessageBoxButton button, MessageBoxImage icon) {
            BetterMessageBox w = new UI.BetterMessageBox();

            w.Owner = owner;
            w.Title = title;
            w.MessageText.Text = text;

            // Each case collapses the buttons outside the requested set, e.g. YesNo hides OK and
            // Cancel.
            switch (button) {
                case MessageBoxButton.OK:
                    w.CancelButton.Visibility = Visibility.Collapsed;
                    w.YesButton.Visibility = Visibility.Collapsed;
                    w.NoButton.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.OKCancel:
                    w.YesButton.Visibility = Visibility.Collapsed;
                    w.NoButton.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.YesNo:
                    w.OkButton.Visibility = Visibility.Collapsed;
                    w.CancelButton.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.YesNoCancel:
                    w.OkButton.Visibility = Visibility.Collapsed;
                    break;
            }

            // Error and Stop share Hand's value, Warning shares Exclamation's and Information
            // shares Asterisk's, so they land in those cases; any other value throws before the
            // window is shown.
            switch (icon) {
                case MessageBoxImage.Question:
                    w.HandIcon.Visibility = Visibility.Collapsed;
                    w.AsteriskIcon.Visibility = Visibility.Collapsed;
                    w.ExclamationIcon.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxImage.Hand:
                    w.QuestionIcon.Visibility = Visibility.Collapsed;
                    w.AsteriskIcon.Visibility = Visibility.Collapsed;
                    w.ExclamationIcon.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxImage.Exclamation:
                    w.HandIcon.Visibility = Visibility.Collapsed;
                    w.AsteriskIcon.Visibility = Visibility.Collapsed;
                    w.QuestionIcon.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxImage.Asterisk:
                    w.HandIcon.Visibility = Visibility.Collapsed;
                    w.QuestionIcon.Visibility = Visibility.Collapsed;
                    w.ExclamationIcon.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxImage.None:
                    w.HandIcon.Visibility = Visibility.Collapsed;
                    w.QuestionIcon.Visibility = Visibility.Collapsed;
                    w.ExclamationIcon.Visibility = Visibility.Collapsed;
                    w.AsteriskIcon.Visibility = Visibility.Collapsed;
                    break;
                default:
                    throw new NotImplementedException(icon.ToString() + " not implemented");
            }

            // Without this reset, a dialog closed from its title bar would return the previous
            // dialog's answer.
            ret = MessageBoxResult.None;
            PlayImageSound(icon);
            // Blocks until the window closes, so ret is final when it is read.
            w.ShowDialog();
            return ret;
        }

        /// <summary>
        /// MessageBoxImage values match the MessageBeep sound constants (Hand 16, Question 32,
        /// Exclamation 48, Asterisk 64), so the icon is passed through as its number; None is 0, so
        /// both branches send the icon's own value.
        /// </summary>
        public static void PlayImageSound(MessageBoxImage icon) {
            switch (icon) {
                case MessageBoxImage.None:
                MessageBeep(0);
                break;
                default:
                MessageBeep((uint)icon);
                break;
            }
        }
    }
}
