/*
 * Lets the user pick a trim position in seconds on a slider that mirrors the main window's
 * playback slider. Callers read GetPosition after checking DialogResult.
 */
using System;
using System.Windows;

namespace AudioNote.UI {
  public sealed partial class TrimAudioWindow : Window {
    public TrimAudioWindow() {
      InitializeComponent();
    }

    public double GetPosition() { return PositionSlider.Value; }
    
    void Window_Loaded(object sender, RoutedEventArgs e) {
      // Copies the range and ticks from the main playback slider, then starts the position at its
      // maximum, the end of the audio.
      PositionSlider.Maximum = MainWindow.Instance.PlaybackSlider.Maximum;
      PositionSlider.TickFrequency = MainWindow.Instance.PlaybackSlider.TickFrequency;
      PositionSlider.TickPlacement = MainWindow.Instance.PlaybackSlider.TickPlacement;
      PositionSlider.Value = PositionSlider.Maximum;
    }

    private void OK_Click(object sender, RoutedEventArgs e) {
      DialogResult = true;
      Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) {
      DialogResult = false;
      Close();
    }
    
    void trimValue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
      // Splits seconds into whole minutes and zero-padded seconds; 125.7 gives 2 and "05".
      TimeLabel.Text = String.Format(NoteStrings.Trim_TimeFormat, (int)(PositionSlider.Value / 60), ((int)(PositionSlider.Value % 60)).ToString(@"00"));
    }
  }
}
