using System.Collections.Generic;
using Synevel;

// LedColorPattern and TestPatterns: Used for test modes on both the D1 and D3 respectively.
// New patterns can be added to the "LED_PATTERN" enumerated type.

public class TestPatterns
{
	/// <summary>
	/// Numeric values are fixed, so a new pattern needs a new number rather than a reused one;
	/// SOLID is 0, which makes it the default of a new LedColorPattern.
	/// </summary>
	public enum LED_PATTERN
	{
		SOLID = 0,              // Solid color used to show color in areas around display
        V_STRIPE1 = 1,          // Vertical stripes for pixel test pattern
		V_STRIPE2 = 2,          // Vertical stripes for pixel test pattern
        H_STRIPE1 = 3,          // Horizontal stripes for pixel test pattern
		H_STRIPE2 = 4,          // Horizontal stripes for pixel test pattern
		SINGLE_LED_TEST = 5,    // Rotate through every channel on a board
		WHITE = 6               // Whole tile white

	}

	public struct LedColorPattern
	{
		public byte CircuitNumber;
		public LED_PATTERN Pattern;
		
		public LedColorPattern(byte circuitNumber, LED_PATTERN pattern)
		{
			CircuitNumber = circuitNumber;
			Pattern = pattern;
		}
	}

	int currentPatternIndex;

	List<LedColorPattern> patterns;

	/// <summary>
	/// Builds five patterns per position in array order, then one WHITE step, so three positions
	/// give sixteen entries and an empty array gives only WHITE. Duplicate circuit numbers are kept
	/// as separate steps.
	/// </summary>
	public TestPatterns(LedBoard.LED_POSITION[] ledPositions)
	{
		this.patterns = new List<LedColorPattern>();
		this.currentPatternIndex = 0;

		foreach (LedBoard.LED_POSITION position in ledPositions)
		{
			patterns.Add(new LedColorPattern(position.CircuitNumber, LED_PATTERN.V_STRIPE1));
			patterns.Add(new LedColorPattern(position.CircuitNumber, LED_PATTERN.V_STRIPE2));
			patterns.Add(new LedColorPattern(position.CircuitNumber, LED_PATTERN.H_STRIPE1));
			patterns.Add(new LedColorPattern(position.CircuitNumber, LED_PATTERN.H_STRIPE2));
			patterns.Add(new LedColorPattern(position.CircuitNumber, LED_PATTERN.SOLID));
		}

		// add one final step to get everything totally white (used for alignment/D31 patterns)
		patterns.Add(new LedColorPattern(0, LED_PATTERN.WHITE));
	}

	/// <summary>
	/// Advances with wrap-around, so after the last entry (WHITE) it returns to the first. The list
	/// never has fewer than one entry, so indexing cannot go out of range.
	/// </summary>
	public LedColorPattern GetNextPattern()
	{
		if (currentPatternIndex == patterns.Count - 1)
			currentPatternIndex = 0;
		else
			currentPatternIndex++;

		return patterns[currentPatternIndex];      
	}

	public LedColorPattern GetCurrentPattern()
	{
		return patterns[currentPatternIndex];
	}

	/// <summary>
	/// Steps back with wrap-around, so from index 0 it jumps to the final WHITE entry.
	/// </summary>
	public LedColorPattern GetPreviousPattern()
	{
		if (currentPatternIndex == 0)
			currentPatternIndex = patterns.Count - 1;
		else
			currentPatternIndex--;

		return patterns[currentPatternIndex];
	}
}
