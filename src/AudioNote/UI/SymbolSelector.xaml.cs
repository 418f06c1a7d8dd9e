/*
 * Shows symbol categories in a list and the chosen category's symbol string in DescriptionBlock.
 * Hovering over a visible character turns the cursor into a hand, and a left click passes that
 * character to the listener set through SetListener. The category names are the keys of
 * categoriesToSymbols, so the list and the dictionary can't drift apart. When no listener is set,
 * clicks and category changes only update the display.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace AudioNote.UI {
  public sealed partial class SymbolSelector : UserControl {
    public ObservableCollection<string> CategoryItems;
    private ISymbolSelectorListener selectionHandler;
    /// <summary>
    /// Maps each category's display name to the string of symbols shown for it. Every key has to be
    /// unique.
    /// </summary>
    private Dictionary<string, string> categoriesToSymbols = new Dictionary<string, string>() {
      {NoteStrings.SymbolCategoryBrackets, SymbolSets.Selector_Brackets },
      {NoteStrings.SymbolCategoryArrows, SymbolSets.Selector_Arrows },
      {NoteStrings.SymbolCategoryMath, SymbolSets.Selector_Math },
      {NoteStrings.SymbolCategoryGreek, SymbolSets.Selector_Greek },
      {NoteStrings.SymbolCategorySigns, SymbolSets.Selector_Signs },
      {NoteStrings.SymbolCategoryCurrency, SymbolSets.Selector_Currency },
      {NoteStrings.SymbolCategoryPuzzle, SymbolSets.Selector_Puzzle },
    };
    public SymbolSelector() {
      InitializeComponent();
      Categories = new ObservableCollection<string>(categoriesToSymbols.Keys);
      CategoryList.ItemsSource = Categories;
    }
    internal ISymbolSelectorListener GetListener() { return selectionHandler; }
    internal void SetListener(ISymbolSelectorListener value) { selectionHandler = value; }
    public ObservableCollection<string> Categories {
      get { return CategoryItems; }
      set { CategoryItems = value; }
    }
    internal interface ISymbolSelectorListener {
      void SymbolSelected(char symbol);
      void CategoryChanged(string newCategory);
    }

    /// <summary>
    /// Reads only the first newly selected item. It shows that category's symbol string and passes
    /// the same string, not the category name, to the listener.
    /// </summary>
    void categoryList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      DescriptionBlock.Text = categoriesToSymbols[(string)e.AddedItems[0]];
      if(selectionHandler != null)
        selectionHandler.CategoryChanged(categoriesToSymbols[(string)e.AddedItems[0]]);
    }

    void OnPreviewMouseMove(object sender, MouseEventArgs e) {
      char c = CharacterFromPosition(e.MouseDevice.GetPosition(sender as IInputElement));
      if(c > '\0' && !char.IsWhiteSpace(c))
        DescriptionBlock.Cursor = Cursors.Hand;
      else
        DescriptionBlock.Cursor = Cursors.Arrow;
    }

    void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      char c = CharacterFromPosition(e.MouseDevice.GetPosition(sender as IInputElement));
      if(c > '\0' && !char.IsWhiteSpace(c) && selectionHandler != null)
        selectionHandler.SymbolSelected(c);
    }

    /// <summary>
    /// Finds the character under a point, with ' ' meaning none. It prefers the character just
    /// after the pointer. When that is missing or whitespace, it falls back to the one before,
    /// which may itself be whitespace, so callers filter whitespace too.
    /// </summary>
    char CharacterFromPosition(Point point) {
      TextPointer textPointer = DescriptionBlock.GetPositionFromPoint(point, false);
      if(textPointer == null) return ' ';
      string text = textPointer.GetTextInRun(LogicalDirection.Forward);
      if(text.Length != 0 && !char.IsWhiteSpace(text[0]))
        return text[0];
      text = textPointer.GetTextInRun(LogicalDirection.Backward);
      if(text.Length == 0)
        return ' ';
      return text[text.Length - 1];
    }
  }
}
