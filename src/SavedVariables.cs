using System.Text;
using System.Text.RegularExpressions;

namespace AlveVex.Desktop;

/// <summary>
/// Reads the subset of Lua that WoW's SavedVariables files are written in:
/// top-level name=value assignments, nested tables, strings, numbers, bools,
/// nil.
/// </summary>
public static class SavedVariables
{
	/// <summary>Top-level name to value. Unknown syntax anywhere discards nothing else - the assignment that broke is skipped, the rest still parse.</summary>
	public static Dictionary<string, object> Read(string path)
	{
		// Latin-1 maps every byte to one char, so nothing is lost before Str decodes the UTF-8
		// itself.
		var text = File.ReadAllText(path, Encoding.Latin1);
		var top = new Dictionary<string, object>();
		// Only assignments starting at column 0 count as top-level; indented "name =" lines inside
		// tables do not match because the pattern is anchored to the line start.
		foreach (Match match in Regex.Matches(text, @"^([A-Za-z_]\w*)\s*=\s*", RegexOptions.Multiline))
		{
			var reader = new Reader(text, match.Index + match.Length);
			try
			{
				// A later assignment to the same name replaces the earlier one.
				top[match.Groups[1].Value] = reader.Value();
			}
			catch (FormatException)
			{
				// One value this comma-and-terminator scanner cannot follow, a
				// mixed-type nested table, say. Keep what parsed rather than
				// throw one file's whole read away over it.
			}
		}
		return top;
	}

	/// <summary>
	/// A Lua value read as a list, if it is one - {1 = a, 2 = b} rather than
	/// {a=1, b=2}.
	/// </summary>
	public static List<object?> List(object? v)
	{
		if (v is not Dictionary<object, object?> table)
		{
			return [];
		}
		var items = new List<object?>();
		// Stops at the first missing index, so {1=a, 3=c} yields just [a].
		for (long i = 1; table.TryGetValue(i, out var value); i++)
		{
			items.Add(value);
		}
		return items;
	}

	/// <summary>
	/// A variants table's entries, whichever encoding the file's own Lua
	/// used: a <c>{name = {price, seen}}</c> table as nested Lua tables, or
	/// one <c>"Name=price/seen|Name=price/seen|..."</c> string split on
	/// <c>|</c>, <c>=</c> and <c>/</c>.
	/// </summary>
	public static IEnumerable<(string Name, double Price, long Seen)> Variants(object? v)
	{
		if (v is Dictionary<object, object?> table)
		{
			foreach (var (varName, detail) in table)
			{
				var pair = List(detail);
				// Both the price and the seen count may be integer or float in the Lua; the seen
				// count is truncated toward a long.
				if (varName is string name && pair.Count >= 2 && pair[0] is long or double && pair[1] is long or double)
				{
					yield return (name, Convert.ToDouble(pair[0], System.Globalization.CultureInfo.InvariantCulture), Convert.ToInt64(pair[1], System.Globalization.CultureInfo.InvariantCulture));
				}
			}
			yield break;
		}
		if (v is not string text)
		{
			yield break;
		}
		foreach (var entry in text.Split('|', StringSplitOptions.RemoveEmptyEntries))
		{
			// An entry with more than one '=' or '/' is skipped whole rather than split apart.
			if (entry.Split('=') is not [var name, var rest] ||
				rest.Split('/') is not [var priceText, var seenText] ||
				!double.TryParse(priceText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var price) ||
				!long.TryParse(seenText, out var seen))
			{
				continue;
			}
			yield return (name, price, seen);
		}
	}

	/// <summary>
	/// An auction scan's prices, from whichever encoding the scanning account's
	/// addon wrote - <c>"prices"</c> as nested Lua tables, or
	/// <c>"packed"</c> as a single <c>";"</c>/<c>":"</c>/<c>","</c> string -
	/// normalised to one shape either way, so the read over both encodings
	/// lives in one place instead of being re-derived at each caller.
	/// </summary>
	public static Dictionary<object, object>? ScanPrices(Dictionary<object, object?> scan)
	{
		if (scan.GetValueOrDefault("prices") is Dictionary<object, object> prices)
		{
			return prices;
		}
		if (scan.GetValueOrDefault("packed") is not string packed)
		{
			return null;
		}
		var rows = new Dictionary<object, object>();
		foreach (var entry in packed.Split(';', StringSplitOptions.RemoveEmptyEntries))
		{
			// The limit of 6 keeps any ':' in the last field (the "v" text) intact. Fewer than six
			// fields skips the entry.
			var fields = entry.Split(':', 6);
			if (fields.Length < 6 || !long.TryParse(fields[0], out var id) || !long.TryParse(fields[1], out var min) || !long.TryParse(fields[2], out var listed))
			{
				continue;
			}
			// The minimum price and the count listed take positions 1 and 2, the same shape a nested
			// "prices" table gives, so callers can read either encoding alike.
			var row = new Dictionary<object, object?> { [1L] = min, [2L] = listed };
			if (fields[3] != "")
			{
				var timeLeft = new Dictionary<object, object?>();
				foreach (var item in fields[3].Split(',', StringSplitOptions.None))
				{
					if (item.Split('=', StringSplitOptions.None) is [var band, var count] && long.TryParse(band, out var b) && long.TryParse(count, out var c))
					{
						timeLeft[b] = c;
					}
				}
				row["tl"] = timeLeft;
			}
			if (fields[4] != "")
			{
				var details = new Dictionary<object, object?>();
				var values = fields[4].Split(',', StringSplitOptions.None);
				for (var n = 0; n < values.Length; n++)
				{
					if (long.TryParse(values[n], out var item))
					{
						// Positions stay aligned with the packed order: an unparsable value leaves
						// a gap at n+1 rather than shifting later ones down.
						details[(long)(n + 1)] = item;
					}
				}
				row["d"] = details;
			}
			if (fields[5] != "")
			{
				row["v"] = fields[5];
			}
			rows[id] = row;
		}
		return rows;
	}

	/// <summary>Scans one file left to right, the cursor only ever moving forward.</summary>
	private sealed class Reader(string s, int i)
	{
		private static readonly Regex Num = new(@"\G-?\d+(\.\d+)?([eE][-+]?\d+)?", RegexOptions.Compiled);
		private static readonly Regex Name = new(@"\G[A-Za-z_]\w*\s*=", RegexOptions.Compiled);

		public object? Value()
		{
			Ws();
			if (i >= s.Length)
			{
				throw new FormatException("end of file");
			}
			switch (s[i])
			{
				case '{':
					return Table();
				case '"':
					return Str();
			}
			if (string.CompareOrdinal(s, i, "true", 0, 4) == 0)
			{
				i += 4;
				return true;
			}
			if (string.CompareOrdinal(s, i, "false", 0, 5) == 0)
			{
				i += 5;
				return false;
			}
			if (string.CompareOrdinal(s, i, "nil", 0, 3) == 0)
			{
				i += 3;
				return null;
			}
			var match = Num.Match(s, i);
			// Regex.Match with a start index can find a number further on; the Index check
			// together with \G keeps a match only at the cursor.
			if (!match.Success || match.Index != i)
			{
				throw new FormatException("unexpected " + s.Substring(i, Math.Min(20, s.Length - i)));
			}
			i += match.Length;
			// Integers stay long so they can serve as table keys; anything with a fraction or
			// exponent becomes double.
			return match.Value.IndexOfAny(['.', 'e', 'E']) < 0
				? long.Parse(match.Value, System.Globalization.CultureInfo.InvariantCulture)
				: double.Parse(match.Value, System.Globalization.CultureInfo.InvariantCulture);
		}

		private string Str()
		{
			i++;
			var end = s.IndexOf('"', i);
			if (end < 0)
			{
				throw new FormatException("unterminated string");
			}
			if (s.IndexOf('\\', i, end - i) < 0)
			{
				// The file was read as Latin-1, so each char holds one raw byte; re-encoding to
				// Latin-1 recovers those bytes for UTF-8 decoding. Example: "é" on disk as C3 A9
				// arrives as two chars and comes back as one.
				var plain = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(s.Substring(i, end - i)));
				i = end + 1;
				return plain;
			}
			// WoW writes non-ASCII strings as \ddd (decimal) byte escapes.
			var bytes = new List<byte>();
			while (s[i] != '"')
			{
				if (s[i] == '\\')
				{
					var c = s[i + 1];
					if (char.IsDigit(c))
					{
						var j = i + 1;
						var n = 0;
						// A decimal escape takes at most three digits, so "\1234" is byte 123
						// followed by the character '4'. Values over 255 wrap when cast to byte.
						while (j < s.Length && j < i + 4 && char.IsDigit(s[j]))
						{
							n = (n * 10) + (s[j++] - '0');
						}
						bytes.Add((byte)n);
						i = j;
					}
					else
					{
						bytes.Add((byte)(c switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => c }));
						i += 2;
					}
				}
				else
				{
					bytes.Add((byte)s[i++]);
				}
			}
			i++;
			return Encoding.UTF8.GetString(bytes.ToArray());
		}

		private Dictionary<object, object?> Table()
		{
			i++;
			var list = new Dictionary<object, object?>();
			long next = 1;
			while (true)
			{
				Ws();
				if (i >= s.Length)
				{
					throw new FormatException("end of file");
				}
				if (s[i] == '}')
				{
					i++;
					return list;
				}
				if (s[i] == '[')
				{
					i++;
					var key = Value();
					Ws();
					// The closing bracket and '=' are skipped without being checked.
					i++; // ]
					Ws();
					i++; // =
					var value = Value();
					if (key is not null)
					{
						// A whole-number double key such as [2.0] is stored as 2L, so List and the
						// long-keyed lookups find it alongside implicit positions.
						list[key is double d && d == Math.Floor(d) ? (long)d : key] = value;
					}
				}
				else if (Name.Match(s, i) is { Success: true } named && named.Index == i)
				{
					i += named.Length;
					list[named.Value.TrimEnd('=', ' ', '\t')] = Value();
				}
				else
				{
					// Positional entries count from 1 independently of any explicit [n] keys, so a
					// later positional value overwrites an explicit key with the same number.
					list[next++] = Value();
				}
			}
		}

		private void Ws()
		{
			while (i < s.Length)
			{
				var c = s[i];
				// Commas and semicolons count as whitespace, which is why tables never check for
				// separators; a missing separator is accepted too.
				if (c is ' ' or '\t' or '\r' or '\n' or ',' or ';')
				{
					i++;
					continue;
				}
				// A "--" comment runs to the end of its line. A "--" inside a string is never
				// reached here, because Str consumes strings whole.
				if (i + 1 < s.Length && s[i] == '-' && s[i + 1] == '-')
				{
					var nl = s.IndexOf('\n', i);
					i = nl < 0 ? s.Length : nl + 1;
					continue;
				}
				break;
			}
		}
	}
}
