/*
 * Estimates how text wraps into rows from per-character widths, and maps vertical pixel positions
 * to paragraph indices. Widths come from two-level tables indexed by the character code's high
 * byte and then its low byte. ComputePagePositions counts wrapped rows per newline-separated
 * paragraph, builds a map from row to paragraph, and turns each pixel position into a paragraph
 * index plus a fractional row.
 */
using System;

static partial class MatrixTables {

	// text transformation utils
	public static double[] ComputePagePositions(int[] positions, String text, double secondsPerChar, int collumns)	{
		double[] adjustedTimes = new double[positions.Length];
		
		int[] newlineBreaks = CountLinesPerParagraph(text, secondsPerChar, collumns);
		
		// get total length
		int length = 0;
		for (int b=0; b<newlineBreaks.Length; b++) {
			length += newlineBreaks[b];
		}
		// Paragraphs wrapping to 2 and 1 rows give the map [0, 0, 1].
		int[] postionsMap = new int[length];
		
		int c = 0;
		for (int i=0; i<newlineBreaks.Length; i++) {
			for (int j=0; j<newlineBreaks[i]; j++) {
				postionsMap[c] = i;
				c++;
			}
		}

		int referenceX = 50;
		double referencelineHeight = 1.2;
		double pixelsTime = referencelineHeight * secondsPerChar;
		
		for (int i=0; i<positions.Length; i++)
		{
			// Pixel offset below referenceX, converted to rows using referencelineHeight *
			// secondsPerChar pixels per row.
			double y = (positions[i] - referenceX) / pixelsTime;
			
			// The cast truncates toward zero; rows above the first or past the last map to the
			// first or last row.
			adjustedTimes[i] = postionsMap[Math.Max(0, Math.Min((int)y, length - 1))] + (y % 1);
		}
		
		return adjustedTimes;
	}
	
	public static int[] CountLinesPerParagraph(String text, double secondsPerChar, int collumns)
	{
		String[] sentences = text.Split(new char[]{'\n'});
		
		int[] sentenceLength = new int[sentences.Length];
		
		for (int s=0; s<sentences.Length; s++) {
			sentenceLength[s] = CountWrappedRows(sentences[s], secondsPerChar, collumns);
		}
		
		return sentenceLength;
	}
	
	public static int CountWrappedRows(String sentence, double secondsPerChar, int collumns)
	{
		// Starts at one, so an empty paragraph still takes a row.
		int breaks = 1;
		int currentColumns = 0;

		
		foreach (char c in sentence.ToCharArray()) {
			
			// Width is scaled by secondsPerChar and rounded to whole columns.
			int currentChar = (int)Math.Round(GetGlyphWidth(c)*secondsPerChar);
			
			// A character that would overflow starts a new row carrying its own width. With 10
			// columns and widths of 4, rows fill 4 and 8, and the third character opens row two at
			// 4.
			if (currentColumns + currentChar > collumns) {
				breaks ++;
				currentColumns = currentChar;
			} else {
				currentColumns += currentChar;
			}
		}
		return breaks;
	}

	public static float GetSecondaryGlyphWidth(int c)
	{
		int i = c >> 8;
		// A one-element block gives all 256 codes in that block the same width.
		if (SecondaryGlyphWidths[i].Length == 1)
		{
			return SecondaryGlyphWidths[i][0];
		}
		else
		{
			return SecondaryGlyphWidths[i][c & 255];
		}
	}

	public static float GetGlyphWidth(int c) {
		int i = c >> 8;
		if (PrimaryGlyphWidths[i].Length == 1) {
			return PrimaryGlyphWidths[i][0];
		}
		else {
			return PrimaryGlyphWidths[i][c & 255];
		}
	}
}
