// Stand-in for the WQL query processor of the WMI service, the subset the project sends:
// "select * | a, b from Class [where ...]" with = != <> < > <= >=, and, or, not, parentheses, is [not] null, numbers,
// 'text' or "text" with backslash escapes, true/false (a boolean also compares to 'True' or 1); a bare class name;
// "associators of {path} [where ResultClass = C AssocClass = A Role = R ResultRole = RR]". Strings compare without case.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace System.Management
{
	internal static class Wql
	{
		internal static List<ManagementObject> Run(ManagementScope scope, string query)
		{
			string text = (query ?? "").Trim();
			if (text.StartsWith("associators", StringComparison.OrdinalIgnoreCase))
				return Associators(scope, text);
			Parser parser = new Parser(text);
			if (parser.Tokens.Count == 1 && parser.Tokens[0].Kind == 'w')
				return scope.Store.Select(scope, parser.Tokens[0].Text, null, null);
			parser.Expect("select");
			List<string> properties = null;
			if (!parser.Accept("*"))
			{
				properties = new List<string>();
				do
					properties.Add(parser.Word());
				while (parser.Accept(","));
			}
			parser.Expect("from");
			string className = parser.Word();
			Predicate<Dictionary<string, object>> where = null;
			if (parser.Accept("where"))
				where = parser.Or();
			parser.End();
			return scope.Store.Select(scope, className, where, properties == null ? null : properties.ToArray());
		}

		private static List<ManagementObject> Associators(ManagementScope scope, string text)
		{
			int open = text.IndexOf('{');
			int close = text.LastIndexOf('}');
			if (open < 0 || close < open || !text.Substring(0, open).Trim().Equals("associators of", StringComparison.OrdinalIgnoreCase))
				throw new ManagementException(ManagementStatus.InvalidQuery, "ExecQuery");
			Parser parser = new Parser(text.Substring(close + 1));
			Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (parser.Accept("where"))
				while (!parser.AtEnd)
				{
					string name = parser.Word();
					if (parser.Accept("="))
						options[name] = parser.Word();
				}
			string resultClass, assocClass, role, resultRole;
			options.TryGetValue("ResultClass", out resultClass);
			options.TryGetValue("AssocClass", out assocClass);
			options.TryGetValue("Role", out role);
			options.TryGetValue("ResultRole", out resultRole);
			ManagementPath path = new ManagementPath(text.Substring(open + 1, close - open - 1).Trim());
			return scope.Store.Related(scope, path, resultClass, assocClass, resultRole, role, false);
		}

		internal struct Token
		{
			internal char Kind; // w word, n number, s string, p punctuation
			internal string Text;
		}

		internal class Parser
		{
			internal List<Token> Tokens = new List<Token>();
			private int position;

			internal Parser(string text)
			{
				for (int i = 0; i < text.Length; )
				{
					char c = text[i];
					Token token = new Token();
					int start = i;
					if (Char.IsWhiteSpace(c))
					{
						i++;
						continue;
					}
					if (Char.IsLetter(c) || c == '_')
					{
						while (i < text.Length && (Char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '$'))
							i++;
						token.Kind = 'w';
						token.Text = text.Substring(start, i - start);
					}
					else if (Char.IsDigit(c) || (c == '-' && i + 1 < text.Length && Char.IsDigit(text[i + 1])))
					{
						for (i++; i < text.Length && (Char.IsDigit(text[i]) || text[i] == '.'); i++)
						{
						}
						token.Kind = 'n';
						token.Text = text.Substring(start, i - start);
					}
					else if (c == '\'' || c == '"')
					{
						StringBuilder value = new StringBuilder();
						for (i++; i < text.Length && text[i] != c; i++)
						{
							if (text[i] == '\\' && i + 1 < text.Length)
								i++;
							value.Append(text[i]);
						}
						if (i++ >= text.Length)
							throw new ManagementException(ManagementStatus.InvalidQuery, "ExecQuery");
						token.Kind = 's';
						token.Text = value.ToString();
					}
					else
					{
						string two = i + 1 < text.Length ? text.Substring(i, 2) : "";
						token.Kind = 'p';
						token.Text = two == "<=" || two == ">=" || two == "!=" || two == "<>" ? two : c.ToString();
						if ("=<>(),*!".IndexOf(token.Text[0]) < 0 || token.Text == "!")
							throw new ManagementException(ManagementStatus.InvalidQuery, "ExecQuery");
						i += token.Text.Length;
					}
					Tokens.Add(token);
				}
			}

			internal bool AtEnd
			{
				get { return position >= Tokens.Count; }
			}

			internal bool Accept(string text)
			{
				if (AtEnd || Tokens[position].Kind == 's' || String.Compare(Tokens[position].Text, text, true) != 0)
					return false;
				position++;
				return true;
			}

			internal void Expect(string text)
			{
				if (!Accept(text))
					throw new ManagementException(ManagementStatus.InvalidQuery, "ExecQuery");
			}

			internal void End()
			{
				if (!AtEnd)
					throw new ManagementException(ManagementStatus.InvalidQuery, "ExecQuery");
			}

			internal string Word()
			{
				if (AtEnd || Tokens[position].Kind != 'w')
					throw new ManagementException(ManagementStatus.InvalidQuery, "ExecQuery");
				return Tokens[position++].Text;
			}

			internal Predicate<Dictionary<string, object>> Or()
			{
				Predicate<Dictionary<string, object>> left = And();
				while (Accept("or"))
				{
					Predicate<Dictionary<string, object>> a = left, b = And();
					left = delegate(Dictionary<string, object> v) { return a(v) || b(v); };
				}
				return left;
			}

			private Predicate<Dictionary<string, object>> And()
			{
				Predicate<Dictionary<string, object>> left = Not();
				while (Accept("and"))
				{
					Predicate<Dictionary<string, object>> a = left, b = Not();
					left = delegate(Dictionary<string, object> v) { return a(v) && b(v); };
				}
				return left;
			}

			private Predicate<Dictionary<string, object>> Not()
			{
				if (Accept("not"))
				{
					Predicate<Dictionary<string, object>> inner = Not();
					return delegate(Dictionary<string, object> v) { return !inner(v); };
				}
				if (Accept("("))
				{
					Predicate<Dictionary<string, object>> inner = Or();
					Expect(")");
					return inner;
				}
				string property = Word();
				if (Accept("is"))
				{
					bool negated = Accept("not");
					Expect("null");
					return delegate(Dictionary<string, object> v) { return (Value(v, property) == null) != negated; };
				}
				if (AtEnd || Tokens[position].Kind != 'p')
					throw new ManagementException(ManagementStatus.InvalidQuery, "ExecQuery");
				string op = Tokens[position++].Text;
				object literal = Literal();
				return delegate(Dictionary<string, object> v) { return Compare(Value(v, property), op, literal); };
			}

			private object Literal()
			{
				if (AtEnd)
					throw new ManagementException(ManagementStatus.InvalidQuery, "ExecQuery");
				Token token = Tokens[position++];
				if (token.Kind == 's')
					return token.Text;
				if (token.Kind == 'n')
					return Decimal.Parse(token.Text, CultureInfo.InvariantCulture);
				if (token.Kind == 'w' && (token.Text.ToLower() == "true" || token.Text.ToLower() == "false"))
					return token.Text.ToLower() == "true";
				if (token.Kind == 'w' && token.Text.ToLower() == "null")
					return null;
				throw new ManagementException(ManagementStatus.InvalidQuery, "ExecQuery");
			}

			private static object Value(Dictionary<string, object> values, string property)
			{
				object value;
				values.TryGetValue(property, out value);
				return value;
			}
		}

		private static bool Compare(object value, string op, object literal)
		{
			if (literal == null)
				return op == "=" ? value == null : (op == "!=" || op == "<>") && value != null;
			if (value == null)
				return false;
			int c;
			try
			{
				if (value is bool)
					c = ((bool)value).CompareTo(literal is string ? ((string)literal == "1" || Boolean.Parse((string)literal)) : Convert.ToBoolean(literal));
				else if (value is string || value is Array)
					c = String.Compare(WmiStore.Text(value), WmiStore.Text(literal), true);
				else
					c = Convert.ToDecimal(value).CompareTo(Convert.ToDecimal(literal, CultureInfo.InvariantCulture));
			}
			catch (Exception e)
			{
				if (e is FormatException || e is InvalidCastException || e is OverflowException)
					throw new ManagementException(ManagementStatus.InvalidQuery, "ExecQuery");
				throw;
			}
			switch (op)
			{
				case "=": return c == 0;
				case "!=":
				case "<>": return c != 0;
				case "<": return c < 0;
				case ">": return c > 0;
				case "<=": return c <= 0;
				case ">=": return c >= 0;
			}
			throw new ManagementException(ManagementStatus.InvalidQuery, "ExecQuery");
		}
	}
}
