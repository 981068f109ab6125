/*
 * Records each check result as a text line and mirrors it to the Unity console, keeping running
 * totals of passes, failures and skips. BeginFormat snapshots those totals and EndFormat subtracts
 * the snapshot to judge one format's section. Each BeginFormat therefore needs its EndFormat
 * before the next BeginFormat, because a second call overwrites the snapshot and sections cannot
 * nest. SummaryLine, FormatLines and Transcript only read the recorded state, and Reset clears the
 * totals, lines and per-format lists.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// One place a result goes on record, so that everything reading the results
/// sees the same thing.
///
/// Every line goes through Check, Skip, Note or Heading - nothing writes to the
/// transcript behind anyone's back.
/// </summary>
public class RoundTripReport
{
	public string logTag = "[RoundTrip]";

	public List<string> lines = new List<string>();

	public int passCount;
	public int failCount;
	public int skipCount;

	// Per-format tally, so the summary can say which formats were actually
	// exercised.
	public List<string> formatNames = new List<string>();
	public List<string> formatVerdicts = new List<string>();
	/// <summary>
	/// Totals as they stood at the last BeginFormat; EndFormat's verdict counts only what was added
	/// since.
	/// </summary>
	int formatPassAtStart;
	int formatFailAtStart;
	int formatSkipAtStart;

	public void Reset()
	{
		passCount = 0;
		failCount = 0;
		skipCount = 0;
		lines.Clear();
		formatNames.Clear();
		formatVerdicts.Clear();
	}

	public void Note( string text )
	{
		lines.Add( "      " + text );
		Debug.Log( logTag + " " + text );
	}

	public void Heading( string text )
	{
		lines.Add( "" );
		lines.Add( "== " + text + " ==" );
		Debug.Log( logTag + " ===== " + text + " =====" );
	}

	public void Check( string label, bool passed, string detail )
	{
		// For example, a failing check with detail "size off" becomes "FAIL  label  |  size off";
		// an empty detail leaves off the bar.
		string line = ( passed ? "PASS  " : "FAIL  " ) + label + ( string.IsNullOrEmpty( detail ) ? "" : "  |  " + detail );
		lines.Add( line );
		if ( passed )
		{
			passCount += 1;
			Debug.Log( logTag + " " + line );
		}
		else
		{
			failCount += 1;
			Debug.LogError( logTag + " " + line );
		}
	}

	public void Skip( string label, string reason )
	{
		skipCount += 1;
		string line = "SKIP  " + label + ( string.IsNullOrEmpty( reason ) ? "" : "  |  " + reason );
		lines.Add( line );
		Debug.LogWarning( logTag + " " + line );
	}

	public void BeginFormat( string name )
	{
		Heading( name );
		formatPassAtStart = passCount;
		formatFailAtStart = failCount;
		formatSkipAtStart = skipCount;
	}

	public void EndFormat( string name )
	{
		int fp = passCount - formatPassAtStart;
		int ff = failCount - formatFailAtStart;
		int fs = skipCount - formatSkipAtStart;
		string verdict;
		// Traced: 3 passes and 1 fail give "FAIL (1 of 4)". Skips alone give SKIPPED. Skips
		// alongside passes still give PASS, and the skip count does not appear. A section that
		// recorded nothing gives NOTHING RAN.
		if ( fs > 0 && fp == 0 && ff == 0 )
			verdict = "SKIPPED";
		else if ( ff == 0 && fp > 0 )
			verdict = "PASS (" + fp + ")";
		else if ( ff > 0 )
			verdict = "FAIL (" + ff + " of " + ( fp + ff ) + ")";
		else
			verdict = "NOTHING RAN";

		// Name and verdict are added as a pair, so both lists stay the same length and FormatLines
		// can index them together.
		formatNames.Add( name );
		formatVerdicts.Add( verdict );
		Debug.Log( logTag + " " + name + ": " + verdict );
	}

	public string SummaryLine()
	{
		int total = passCount + failCount + skipCount;
		if ( total == 0 )
			return "Not run yet.";
		// Failures outrank everything else, and the skip count is appended only when it is
		// nonzero.
		if ( failCount > 0 )
			return failCount + " check" + ( failCount == 1 ? "" : "s" ) + " FAILED  (" + passCount + " passed" + ( skipCount > 0 ? ", " + skipCount + " skipped" : "" ) + ")";
		if ( skipCount > 0 )
			return "All " + passCount + " checks passed, " + skipCount + " skipped";
		return "All " + passCount + " checks passed";
	}

	public string FormatLines()
	{
		StringBuilder sb = new StringBuilder();
		for ( int i = 0; i < formatNames.Count; i++ )
		{
			if ( sb.Length > 0 )
				sb.Append( '\n' );
			sb.Append( formatNames[ i ] ).Append( ": " ).Append( formatVerdicts[ i ] );
		}
		return sb.ToString();
	}

	public string Transcript()
	{
		StringBuilder sb = new StringBuilder();
		for ( int i = 0; i < lines.Count; i++ )
			sb.Append( lines[ i ] ).Append( '\n' );
		// The summary follows a blank line, so it stands apart from the last recorded line.
		sb.Append( '\n' ).Append( "RESULT: " ).Append( SummaryLine() ).Append( '\n' );
		return sb.ToString();
	}
}
