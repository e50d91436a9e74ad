/*
 * Holds two fixed tables of named float weights and renders them, between blocks of text lines
 * taken from the string table, into one multi-line string. Both tables are static and are read by
 * BuildProfileContext at call time, so any runtime change to either dictionary shows up in the
 * next output.
 */
using System.Collections.Generic;
using System.Text;
using App.Text;

namespace DXRenderer;

public static class MasterShaderProfiles {
	/// <summary>
	/// Keys come from the string table and are set through the indexer, so if two of those calls
	/// return the same string, the later value silently replaces the earlier one instead of
	/// throwing. This table holds 19 entries.
	/// </summary>
	public static readonly Dictionary<string, float> WaveTessellation = new()
	{
		[StringTable.StringResource14()] = 0.6f,
		[StringTable.StringResource18()] = 0.3f,
		[StringTable.StringResource20()] = 0.4f,
		[StringTable.StringResource26()] = 0.5f,
		[StringTable.StringResource34()] = 0.45f,
		[StringTable.StringResource16()] = 0.55f,
		[StringTable.StringResource21()] = 0.7f,
		[StringTable.StringResource22()] = 0.35f,
		[StringTable.StringResource30()] = 0.5f,
		[StringTable.StringResource23()] = 0.5f,
		[StringTable.StringResource17()] = 1.0f,
		[StringTable.StringResource15()] = 0.5f,
		[StringTable.StringResource24()] = 0.5f,
		[StringTable.StringResource31()] = 1.0f,
		[StringTable.StringResource25()] = 1.0f,
		[StringTable.StringResource19()] = 1.0f,
		[StringTable.StringResource33()] = 0.5f,
		[StringTable.StringResource39()] = 0.8f,
		[StringTable.StringResource38()] = 0.0f,
	};

	/// <summary>
	/// This table has 20 entries. It carries the StringResource32 key, which WaveTessellation
	/// lacks, so the two printed listings differ by one line.
	/// </summary>
	public static readonly Dictionary<string, float> Spectrum3D = new()
	{
		[StringTable.StringResource14()] = 0.7f,
		[StringTable.StringResource18()] = 0.15f,
		[StringTable.StringResource20()] = 0.25f,
		[StringTable.StringResource26()] = 0.4f,
		[StringTable.StringResource34()] = 0.5f,
		[StringTable.StringResource16()] = 0.5f,
		[StringTable.StringResource21()] = 0.85f,
		[StringTable.StringResource22()] = 0.2f,
		[StringTable.StringResource30()] = 0.4f,
		[StringTable.StringResource23()] = 0.5f,
		[StringTable.StringResource32()] = 1.0f,
		[StringTable.StringResource17()] = 1.0f,
		[StringTable.StringResource15()] = 0.4f,
		[StringTable.StringResource24()] = 0.5f,
		[StringTable.StringResource31()] = 1.1f,
		[StringTable.StringResource25()] = 1.0f,
		[StringTable.StringResource19()] = 1.0f,
		[StringTable.StringResource33()] = 0.3f,
		[StringTable.StringResource39()] = 1.0f,
		[StringTable.StringResource38()] = 0.0f,
	};

	/// <summary>
	/// Emits fixed header lines, then the WaveTessellation listing, more fixed lines, the
	/// Spectrum3D listing and closing lines, with bare AppendLine calls separating the blocks.
	/// </summary>
	public static string BuildProfileContext() {
		var sb = new StringBuilder();
		sb.AppendLine(StringTable.StringResource560());
		sb.AppendLine();
		sb.AppendLine(StringTable.StringResource561());
		sb.AppendLine(StringTable.StringResource562());
		sb.AppendLine(StringTable.StringResource563());
		sb.AppendLine(StringTable.StringResource564());
		sb.AppendLine(StringTable.StringResource565());
		sb.AppendLine(StringTable.StringResource566());
		sb.AppendLine();
		sb.AppendLine(StringTable.StringResource567());
		foreach (KeyValuePair<string, float> kv in WaveTessellation) {
			// Each entry becomes one line of prefix, key, separator and value. The value's format
			// string is passed without a culture, so the current culture decides the decimal mark;
			// 0.6 may print with a comma.
			sb.AppendLine($"{StringTable.StringResource44()}{kv.Key}{StringTable.StringResource46()}{kv.Value.ToString(StringTable.StringResource6())}");
		}
		sb.AppendLine();
		sb.AppendLine(StringTable.StringResource568());
		sb.AppendLine(StringTable.StringResource569());
		sb.AppendLine(StringTable.StringResource570());
		sb.AppendLine();
		sb.AppendLine(StringTable.StringResource571());
		foreach (KeyValuePair<string, float> kv in Spectrum3D) {
			// Uses the same line shape as the first loop, so both listings read alike.
			sb.AppendLine($"{StringTable.StringResource44()}{kv.Key}{StringTable.StringResource46()}{kv.Value.ToString(StringTable.StringResource6())}");
		}
		sb.AppendLine();
		sb.AppendLine(StringTable.StringResource572());
		sb.AppendLine(StringTable.StringResource573());
		sb.AppendLine(StringTable.StringResource574());
		sb.AppendLine();
		sb.AppendLine(StringTable.StringResource575());
		sb.AppendLine(StringTable.StringResource576());
		sb.AppendLine(StringTable.StringResource577());
		sb.AppendLine(StringTable.StringResource578());
		sb.AppendLine(StringTable.StringResource579());
		sb.AppendLine(StringTable.StringResource580());
		sb.AppendLine(StringTable.StringResource581());
		// The trailing blank line means the result always ends with an empty line.
		sb.AppendLine();
		return sb.ToString();
	}
}
