/*
 * Single-line or multiline text editing with a caret, an optional selection, length and digit
 * filtering, and word-wise movement and deletion. Every editing method first calls PushUndo, which
 * records the text and caret from before the edit, then changes Text and CaretIndex directly.
 * Quick runs of single-character edits share one undo step. Forced edits always add a new step, so
 * they undo one at a time. Undo and Redo swap whole snapshots between the two stacks.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Text;

namespace App.Region
{
  public sealed class TextEditor
  {
    public int CaretIndex;
    public bool DigitsOnly;
    public bool Multiline;
    public float FontSize;
    private long lastEditTick;
    /// <summary>
    /// Oldest snapshots are dropped once more than this many are held.
    /// </summary>
    private const int MaxHistory = 60;
    /// <summary>
    /// Non-forced edits that come within this many milliseconds of the previous edit join its undo
    /// step.
    /// </summary>
    private const int MergeWindowMs = 700;
    public string Text = "";
    /// <summary>
    /// -1 means there is no selection; otherwise the selection runs between this index and
    /// CaretIndex, in either order.
    /// </summary>
    public int AnchorIndex = -1;
    public int MaxLength = 200;
    /// <summary>
    /// Each entry holds the whole text and the caret position from before an edit.
    /// </summary>
    private readonly List<(string, int)> undoStack = new List<(string, int)>();
    private readonly List<(string, int)> redoStack = new List<(string, int)>();

    public TextEditor()
    {
    }

    public TextEditor(int maxLength, bool digitsOnly = false)
    {
      MaxLength = maxLength;
      DigitsOnly = digitsOnly;
    }

    public bool IsEmpty => Text.Length == 0;

    public bool HasSelection => AnchorIndex >= 0 && AnchorIndex != CaretIndex;

    public (int, int) SelectionRange
    {
      // Gives a useful range only while HasSelection is true; with no anchor, the start would be
      // -1.
      get { return (Math.Min(AnchorIndex, CaretIndex), Math.Max(AnchorIndex, CaretIndex)); }
    }

    public string GetSelectedText
    {
      get
      {
        if (!HasSelection)
          return "";
        (int start, int end) = SelectionRange;
        return Text.Substring(start, end - start);
      }
    }

    public void ClearSelection()
    {
      AnchorIndex = -1;
    }

    public void SelectAll()
    {
      if (Text.Length == 0)
      {
        AnchorIndex = -1;
        CaretIndex = 0;
        return;
      }
      AnchorIndex = 0;
      CaretIndex = Text.Length;
    }

    public bool DeleteSelection()
    {
      if (!HasSelection)
        return false;
      (int start, int end) = SelectionRange;
      Text = Text.Remove(start, end - start);
      CaretIndex = start;
      AnchorIndex = -1;
      return true;
    }

    /// <summary>
    /// When extending, the current caret becomes the anchor if there is none. If the caret moves
    /// back onto the anchor, the selection collapses to nothing.
    /// </summary>
    public void MoveCaret(int index, bool extendSelection)
    {
      index = Math.Clamp(index, 0, Text.Length);
      if (extendSelection)
      {
        if (AnchorIndex < 0)
          AnchorIndex = CaretIndex;
        CaretIndex = index;
        if (AnchorIndex == CaretIndex)
        {
          AnchorIndex = -1;
          return;
        }
      }
      else
      {
        CaretIndex = index;
        AnchorIndex = -1;
      }
    }

    public void SelectWordAt(int index)
    {
      int length = Text.Length;
      if (length == 0)
      {
        AnchorIndex = -1;
        CaretIndex = 0;
        return;
      }
      // Clamps to the last character rather than to Length, because the index is used to read a
      // character. For "ab cd" at index 4, the scan widens to start 3 and end 5, which selects
      // "cd".
      index = Math.Clamp(index, 0, length - 1);
      if (!IsWordChar(Text[index]))
      {
        MoveCaret(index, false);
        return;
      }

      int start = index;
      int end = index + 1;
      while (start > 0 && IsWordChar(Text[start - 1]))
        start--;
      while (end < length && IsWordChar(Text[end]))
        end++;
      AnchorIndex = start;
      CaretIndex = end;
    }

    public void SetText(string? text, bool caretToEnd = true)
    {
      // Text longer than MaxLength is cut to its first MaxLength characters, and null becomes
      // empty. Undo history is left untouched.
      Text = text == null || text.Length <= MaxLength ? text ?? "" : text.Substring(0, MaxLength);
      CaretIndex = caretToEnd ? Text.Length : Math.Clamp(CaretIndex, 0, Text.Length);
      AnchorIndex = -1;
    }

    public void Clear()
    {
      Text = "";
      CaretIndex = 0;
      AnchorIndex = -1;
      ClearHistory();
    }

    public void ClampCaret()
    {
      CaretIndex = Math.Clamp(CaretIndex, 0, Text.Length);
    }

    /// <summary>
    /// Backspace arrives as '\b' and goes to Backspace. '\r' and other control characters are
    /// dropped, and '\n' is kept only when Multiline is set.
    /// </summary>
    public void InsertChar(char c)
    {
      if (c == '\b')
      {
        Backspace();
        return;
      }
      if (c == '\r')
        return;
      if (c == '\n')
      {
        if (!Multiline)
          return;
      }
      else if (char.IsControl(c))
        return;
      if (DigitsOnly && !char.IsDigit(c))
        return;
      // When the text is full, a typed character can still replace a selection; otherwise it is
      // ignored.
      if (!HasSelection && Text.Length >= MaxLength)
        return;
      // Typing over a selection forces a new undo step. Plain typing can merge into the current
      // burst.
      PushUndo(HasSelection);
      DeleteSelection();
      // Checked again after the selection is removed, because removing it is what can make room.
      if (Text.Length >= MaxLength)
        return;
      ClampCaret();
      Text = Text.Insert(CaretIndex, c.ToString());
      CaretIndex++;
    }

    /// <summary>
    /// Pasted text goes through the same filters as typed characters, and it is cut off once the
    /// length limit is reached. With MaxLength 5, Text "abc" and the input "xyz", only "xy" is
    /// inserted.
    /// </summary>
    public void InsertText(string? text)
    {
      if (string.IsNullOrEmpty(text))
        return;
      PushUndo(true);
      DeleteSelection();
      ClampCaret();
      StringBuilder builder = new StringBuilder();
      foreach (char c in text)
      {
        if (c == '\r')
          continue;
        if (c == '\n')
        {
          if (!Multiline)
            continue;
        }
        else if (char.IsControl(c))
          continue;
        if (DigitsOnly && !char.IsDigit(c))
          continue;
        if (Text.Length + builder.Length >= MaxLength)
          break;
        builder.Append(c);
      }
      if (builder.Length == 0)
        return;
      Text = Text.Insert(CaretIndex, builder.ToString());
      CaretIndex += builder.Length;
    }

    public void Backspace()
    {
      // Not forced, so a quick run of backspaces becomes one undo step.
      PushUndo(false);
      if (DeleteSelection())
        return;
      ClampCaret();
      if (CaretIndex <= 0)
        return;
      Text = Text.Remove(CaretIndex - 1, 1);
      CaretIndex--;
    }

    public void DeleteForward()
    {
      PushUndo(false);
      if (DeleteSelection())
        return;
      ClampCaret();
      if (CaretIndex >= Text.Length)
        return;
      Text = Text.Remove(CaretIndex, 1);
    }

    /// <summary>
    /// Skips the whitespace before the caret, then the word before it. For "foo bar " from index 8,
    /// the result is 4, the start of "bar".
    /// </summary>
    public static int FindWordStart(string text, int index)
    {
      int i = Math.Clamp(index, 0, text.Length);
      while (i > 0 && char.IsWhiteSpace(text[i - 1]))
        i--;
      while (i > 0 && !char.IsWhiteSpace(text[i - 1]))
        i--;
      return i;
    }

    /// <summary>
    /// Skips the rest of the current word, then the whitespace after it. For "foo bar" from index
    /// 0, the result is 4.
    /// </summary>
    public static int FindWordEnd(string text, int index)
    {
      int length = text.Length;
      int i = Math.Clamp(index, 0, length);
      while (i < length && !char.IsWhiteSpace(text[i]))
        i++;
      while (i < length && char.IsWhiteSpace(text[i]))
        i++;
      return i;
    }

    public void MoveToWordBoundary(int direction, bool extendSelection)
    {
      MoveCaret(direction < 0 ? FindWordStart(Text, CaretIndex) : FindWordEnd(Text, CaretIndex), extendSelection);
    }

    public void DeleteWordBackward()
    {
      // Word deletions are forced, so each one can be undone on its own.
      PushUndo(true);
      if (DeleteSelection())
        return;
      ClampCaret();
      int start = FindWordStart(Text, CaretIndex);
      if (start >= CaretIndex)
        return;
      Text = Text.Remove(start, CaretIndex - start);
      CaretIndex = start;
    }

    public void DeleteWordForward()
    {
      PushUndo(true);
      if (DeleteSelection())
        return;
      ClampCaret();
      int end = FindWordEnd(Text, CaretIndex);
      if (end <= CaretIndex)
        return;
      Text = Text.Remove(CaretIndex, end - CaretIndex);
    }

    private void PushUndo(bool force)
    {
      long now = Environment.TickCount64;
      if (undoStack.Count > 0)
      {
        // No entry is added when the text has not changed since the last snapshot, or when a
        // non-forced edit falls inside the merge window. Updating the tick lets a continuous burst
        // keep merging.
        if (undoStack[undoStack.Count - 1].Item1 == Text || !force && now - lastEditTick < MergeWindowMs)
        {
          lastEditTick = now;
          return;
        }
      }
      undoStack.Add((Text, CaretIndex));
      if (undoStack.Count > MaxHistory)
        undoStack.RemoveAt(0);
      // A new edit makes the redo entries invalid, so they are discarded.
      redoStack.Clear();
      lastEditTick = now;
    }

    public bool Undo()
    {
      if (undoStack.Count == 0)
        return false;
      (string, int) entry = undoStack[undoStack.Count - 1];
      undoStack.RemoveAt(undoStack.Count - 1);
      redoStack.Add((Text, CaretIndex));
      Text = entry.Item1;
      CaretIndex = Math.Clamp(entry.Item2, 0, Text.Length);
      AnchorIndex = -1;
      // Resetting the tick means the next edit starts a fresh undo step instead of merging into
      // the restored state.
      lastEditTick = 0;
      return true;
    }

    public bool Redo()
    {
      if (redoStack.Count == 0)
        return false;
      (string, int) entry = redoStack[redoStack.Count - 1];
      redoStack.RemoveAt(redoStack.Count - 1);
      undoStack.Add((Text, CaretIndex));
      Text = entry.Item1;
      CaretIndex = Math.Clamp(entry.Item2, 0, Text.Length);
      AnchorIndex = -1;
      lastEditTick = 0;
      return true;
    }

    public void ClearHistory()
    {
      undoStack.Clear();
      redoStack.Clear();
      lastEditTick = 0;
    }

    public void MoveLeft()
    {
      MoveCaret(CaretIndex - 1, false);
    }

    public void MoveRight()
    {
      MoveCaret(CaretIndex + 1, false);
    }

    public void MoveToStart()
    {
      MoveCaret(0, false);
    }

    public void MoveToEnd()
    {
      MoveCaret(Text.Length, false);
    }

    public void MoveTo(int index)
    {
      MoveCaret(index, false);
    }

    /// <summary>
    /// A word is any run of non-whitespace characters, so punctuation counts as part of a word.
    /// </summary>
    internal static bool IsWordChar(char c)
    {
      return !char.IsWhiteSpace(c);
    }
  }
}
