// Stand-in for MelnoTec.Common.Base.CSV (maker's CSV reader and field quoting helper).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelnoTec.Common.Base.CSV
{
	public class CsvData
	{
		public string[] Headers { get; set; } = new string[0];
		public List<string[]> Data { get; set; } = new List<string[]>();
	}

	/// <summary>Reads separated text; fields may be enclosed in Bracket chars (doubled inside), which may hold separators and line breaks.</summary>
	public class CsvReader
	{
		public char Separator { get; set; } = ';';
		public char Bracket { get; set; } = '"';
		/// <summary>First record is the header line.</summary>
		public bool Header { get; set; }

		public void Read(string text, ref CsvData data)
		{
			if (data == null) data = new CsvData();
			var rows = Parse(text ?? string.Empty);
			if (Header && rows.Count > 0)
			{
				data.Headers = rows[0];
				rows.RemoveAt(0);
			}
			data.Data = rows;
		}

		private List<string[]> Parse(string text)
		{
			var rows = new List<string[]>();
			var row = new List<string>();
			var field = new StringBuilder();
			bool quoted = false, any = false;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (quoted)
				{
					if (c == Bracket)
					{
						if (i + 1 < text.Length && text[i + 1] == Bracket) { field.Append(c); i++; }
						else quoted = false;
					}
					else field.Append(c);
					continue;
				}
				if (c == Bracket) { quoted = true; any = true; }
				else if (c == Separator) { row.Add(field.ToString()); field.Clear(); any = true; }
				else if (c == '\r' || c == '\n')
				{
					if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
					if (any || field.Length > 0) { row.Add(field.ToString()); rows.Add(row.ToArray()); }
					row.Clear(); field.Clear(); any = false;
				}
				else { field.Append(c); any = true; }
			}
			if (any || field.Length > 0) { row.Add(field.ToString()); rows.Add(row.ToArray()); }
			return rows;
		}
	}

	public static class CSVHelper
	{
		/// <summary>The value as one CSV field: enclosed in bracket chars (inner ones doubled) if forced or if it holds the separator, a bracket or a line break.</summary>
		public static string GetCSVString(string value, char separator, char bracket = '"', bool alwaysBracket = false)
		{
			value = value ?? string.Empty;
			bool need = alwaysBracket || value.IndexOf(separator) >= 0 || value.IndexOf(bracket) >= 0 || value.IndexOfAny(new[] { '\r', '\n' }) >= 0;
			if (!need) return value;
			string b = bracket.ToString();
			return b + value.Replace(b, b + b) + b;
		}
	}
}
