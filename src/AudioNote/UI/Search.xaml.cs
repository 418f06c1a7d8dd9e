/*
 * Finds matches of the search box text inside the BetterTextBox held in textPad, which must be
 * assigned before any search runs. Every find rescans the whole text, turns the search box red
 * when nothing matches, and hands the chosen match to textPad.SetSearchResult. A length of zero
 * there clears the highlight at the caret; option changes, Enter and closing all go through these
 * same calls.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;

namespace AudioNote.UI {
  public partial class Search : UserControl {
    public BetterTextBox textPad;
    public static RoutedUICommand FindNext = new RoutedUICommand(NoteStrings.FindNext_Text, NoteStrings.FindNext_Name, typeof(Search), new InputGestureCollection());

    public Search() {
      InitializeComponent();
    }
    
    void PossiblyFocusFindTextBox(object ignore, DependencyPropertyChangedEventArgs e){
      if(SearchTextBox.IsVisible)
        Keyboard.Focus(SearchTextBox);
    }
    
    /// <summary>
    /// Collects match starts in ascending order. The scan resumes one past the last hit, so
    /// overlaps count: "aa" in "aaa" gives 0 and 1. Whole-word mode needs whitespace or a text end
    /// on both sides, so punctuation counts as part of a word. Without the early return, empty text
    /// would match at every position.
    /// </summary>
    List<int> IndicesOfResults() {
      List<int> result = new List<int>();
      if(SearchTextBox.Text.Length == 0)
        return result;
      int index = -1;
      while((index = textPad.Text.IndexOf(SearchTextBox.Text, index + 1, MatchCaseCheckBox.IsChecked == true ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase)) != -1) {
        if(WholeWordCheckBox.IsChecked == true) {
          if((index == 0 || char.IsWhiteSpace(textPad.Text[index - 1])) &&
             (index + SearchTextBox.Text.Length == textPad.Text.Length ||
              char.IsWhiteSpace(textPad.Text[index + SearchTextBox.Text.Length])))
            result.Add(index);
        } else result.Add(index);
      }
      return result;
    }

    void FindPrevious_Click(object sender, RoutedEventArgs e) {
      List<int> allResults = IndicesOfResults();
      
      SearchTextBox.Background = allResults.Count > 0 ? Brushes.White : Brushes.Red;
      
      if(allResults.Count == 0) {
        textPad.SetSearchResult(textPad.CaretIndex, 0);
        return;
      }
      
      // Takes the last match before the caret, wrapping to the final match. With nothing
      // highlighted, a match at the caret qualifies; with a result shown, it must start strictly
      // earlier. For example, with the caret at 10, a match at 10 is chosen only when nothing is
      // highlighted.
      for(int i=allResults.Count-1; i>=0; --i) {
        int val = allResults[i];
        if(val < textPad.CaretIndex + (textPad.IsShowingSearchResult() ? 0 : 1)) {
          textPad.SetSearchResult(val, SearchTextBox.Text.Length);
          return;
        }
      }
      
      textPad.SetSearchResult(allResults[allResults.Count - 1], SearchTextBox.Text.Length);
    }
    
    public void FindNext_Click(object sender, RoutedEventArgs e) {
      List<int> allResults = IndicesOfResults();
      
      SearchTextBox.Background = allResults.Count > 0 ? Brushes.White : Brushes.Red;
      
      if(allResults.Count == 0) {
        textPad.SetSearchResult(textPad.CaretIndex, 0);
        return;
      }
      
      foreach(int val in allResults) {
        // Mirrors the backward search: the first match at or after the caret wins, or strictly
        // after it while a result is shown, and it wraps to the first match.
        if(val > textPad.CaretIndex - (textPad.IsShowingSearchResult() ? 0 : 1)) {
          textPad.SetSearchResult(val, SearchTextBox.Text.Length);
          return;
        }
      }
      
      textPad.SetSearchResult(allResults[0], SearchTextBox.Text.Length);
    }

    /// <summary>
    /// Clearing the highlight first lets a match that starts at the caret be found again under the
    /// new options.
    /// </summary>
    void SearchOption_Click(object sender, RoutedEventArgs e) {
      textPad.SetSearchResult(textPad.CaretIndex, 0);
      FindNext_Click(sender, e);
    }

    void Close_Click(object sender, RoutedEventArgs e) {
      this.Visibility = Visibility.Hidden;
      textPad.SetSearchResult(textPad.CaretIndex, 0);
      Keyboard.Focus(textPad);
    }

    void OnPreviewKeyDown(object sender, KeyEventArgs e) {
      // Enter runs find-next, and that handler never reads its event arguments.
      if(e.Key == Key.Return)
        FindNext_Click(sender, null);
    }
  }
}
