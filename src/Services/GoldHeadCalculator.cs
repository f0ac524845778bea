/*
 * Sums level costs between a current and a target four-digit skill string, where each digit is a
 * level from 0 to 5 and the first digit is at least 1. Levels of 0 are counted as 1.
 */
using System.Linq;
namespace RokAccountNotes.Services;
public static class GoldHeadCalculator {
	static readonly int[] Costs = [10,10, 15,15, 30,30, 40,40, 45,45, 50,50, 75,75, 80,80];
	public static bool TryCalculate(string current, string target, out int required, out string error) {
		required = 0; error = "";
		current = current.Trim(); target = target.Trim();
		if (!Valid(current) || !Valid(target)) { error = "Enter four digits from 0 to 5 in each field. The first skill must be at least 1."; return false; }
		int start = 0, end = 0;
		for (int i=0;i<4;i++) {
			int a = Math.Max(1, current[i]-'0'), b = Math.Max(1, target[i]-'0');
			if (b < a) { error = "Target skills cannot be lower than current skills."; return false; }
			start += a-1; end += b-1;
		}
		// Costs is indexed by the total levels gained across all four skills combined. For 1111 to
		// 2111, start is 0 and end is 1, which gives 10.
		for (int i=start;i<end;i++) required += Costs[i];
		return true;
	}
	static bool Valid(string value) => value.Length is 4 && value[0] is >= '1' and <= '5' && value.All(c => c is >= '0' and <= '5');
}
