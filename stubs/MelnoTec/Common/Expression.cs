// Stand-in for MelnoTec.Common.Expression (maker's template expression evaluator): replaces ${name.property} placeholders by values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MelnoTec.Common.Expression
{
	/// <summary>Variables of an evaluation (name → value).</summary>
	public class EvaluationVars : Dictionary<string, object>
	{
		public EvaluationVars() : base(StringComparer.OrdinalIgnoreCase) { }
	}

	public static class ExpressionProcessing
	{
		private static readonly Regex s_placeholder = new Regex(@"\$\{\s*([A-Za-z_]\w*(?:\.\w+|\[[^\]]+\])*)\s*\}");

		/// <summary>The template with each ${var}, ${var.Prop} or ${var[key]} replaced; an unknown variable is an error.</summary>
		public static string Process(string template, EvaluationVars vars)
		{
			if (template == null) return null;
			return s_placeholder.Replace(template, m => System.Convert.ToString(Evaluate(m.Groups[1].Value, vars), CultureInfo.CurrentCulture));
		}

		/// <summary>Evaluates each expression ("${...}" or a bare variable path); one that yields false or nothing (a missing key, an empty value) is unmet; an unknown variable is an error.</summary>
		public static void Process(string[] expressions, EvaluationVars vars)
		{
			foreach (string e in expressions ?? new string[0])
			{
				if (string.IsNullOrWhiteSpace(e)) continue;
				string t = e.Trim();
				object r = t.Contains("${") ? Process(t, vars) : Evaluate(t, vars);
				string s = System.Convert.ToString(r, CultureInfo.InvariantCulture);
				if (r is bool b ? !b : s.Length == 0 || string.Equals(s, "false", StringComparison.OrdinalIgnoreCase))
					throw new InvalidOperationException(tr._("The condition '{0}' is not met.", t));
			}
		}

		private static object Evaluate(string path, EvaluationVars vars)
		{
			var parts = Regex.Matches(path, @"\w+|\[[^\]]+\]");
			if (!vars.TryGetValue(parts[0].Value, out object cur))
				throw new KeyNotFoundException(tr._("Unknown variable '{0}'", parts[0].Value));
			for (int i = 1; i < parts.Count && cur != null; i++)
			{
				string p = parts[i].Value;
				if (p.StartsWith("["))
				{
					string key = p.Substring(1, p.Length - 2).Trim('"', '\'');
					cur = cur is System.Collections.IDictionary d ? d[key] : cur is IDictionary<string, object> g ? (g.TryGetValue(key, out object v) ? v : null) : cur.GetType().GetProperty("Item")?.GetValue(cur, new object[] { key });
				}
				else
					cur = cur.GetType().GetProperty(p, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(cur);
			}
			return cur;
		}
	}
}
