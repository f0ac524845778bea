/*
 * Cleans an attribute line by collapsing whitespace and stripping leading non-letters. It then
 * rewrites small decimal percentages, keeping only the last integer digit.
 */
using System.Text.RegularExpressions;

namespace RokAccountNotes.Services;

public static class ArmamentAttributeNormalizer
{
    public static string Normalize(string value)
    {
        string text = Regex.Replace((value ?? "").Trim(), @"\s+", " ");
        text = Regex.Replace(text, @"^[^A-Za-z]*", "");
        return Regex.Replace(text,
            @"(?<![\d.,])(?:\+\s*)?(?<integer>\d{1,2})(?<fraction>[.,]\d+)\s*%",
            match =>
            {
                string integer = match.Groups["integer"].Value;
                // For example "12.5 %" becomes "+2.5%", and "+ 3,4%" becomes "+3,4%"; the
                // lookbehind leaves longer numbers such as "123.5%" untouched.
                return $"+{integer[^1]}{match.Groups["fraction"].Value}%";
            });
    }
}
