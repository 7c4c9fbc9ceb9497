// Stand-in for the SQL of Exchange's OLE DB provider (ExOLEDB), in the forms that are sent to it:
// SELECT "name" [as alias], ... FROM "url" (the folder's direct children)
// [WHERE "name" op literal [AND ...]] [GROUP BY "name"], where op is = <> != < <= > >= and a literal
// is 'text', true/false, a number or CAST("date" as 'dateTime'). A comparison on a property the child
// lacks is false. GROUP BY gives one row per distinct value, the other columns from its first child.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MailStore
{
	internal class Query
	{
		class Token
		{
			public char Kind;	// q "quoted", s 'string', w word or number, p punctuation
			public string Text;
		}

		class Condition
		{
			public string Name;
			public string Op;
			public object Literal;
		}

		public List<string> Columns = new List<string>();
		public List<string> Names = new List<string>();
		public string From;
		List<Condition> where = new List<Condition>();
		string groupBy;
		List<Token> tokens;
		int pos;

		public static Query Parse(string sql)
		{
			Query q = new Query();
			q.tokens = Tokenize(sql);
			q.Expect("SELECT");
			do
			{
				// Only quoted property names are accepted, so SELECT * fails here with a syntax
				// error, although ExOLEDB accepts it.
				string column = q.Next('q').Text;
				string name = column;
				if (q.SkipWord("AS"))
					name = q.Any().Text;
				q.Columns.Add(column);
				q.Names.Add(name);
			}
			while (q.Skip(","));
			q.Expect("FROM");
			// FROM takes only a quoted URL, so a SCOPE(...) clause, which ExOLEDB accepts, fails
			// here with a syntax error.
			q.From = q.Next('q').Text;
			if (q.SkipWord("WHERE"))
			{
				do
				{
					Condition c = new Condition();
					c.Name = q.Next('q').Text;
					// Only punctuation operators are read, so a LIKE condition, which ExOLEDB
					// supports, fails here with a syntax error.
					c.Op = q.Next('p').Text;
					c.Literal = q.Literal();
					q.where.Add(c);
				}
				while (q.SkipWord("AND"));
			}
			if (q.SkipWord("GROUP"))
			{
				q.Expect("BY");
				q.groupBy = q.Next('q').Text;
			}
			// ORDER BY, which ExOLEDB accepts, is not parsed, so a query that contains it ends
			// here in a syntax error.
			if (q.pos < q.tokens.Count)
				throw Store.Error("Syntax error near " + q.tokens[q.pos].Text, Store.SyntaxError);
			return q;
		}

		public List<Row> Run()
		{
			Location folder = Store.LocateExisting(From);
			if (!folder.IsFolder)
				throw Store.Error(From + " is not a folder", Store.NotFound);
			List<Row> rows = new List<Row>();
			List<object> groups = new List<object>();
			foreach (Location child in Store.Children(folder))
			{
				ADODB.FieldList f = Store.ReadFields(child);
				bool match = true;
				foreach (Condition c in where)
					match = match && Matches(f.Get(c.Name), c);
				if (!match)
					continue;
				if (groupBy != null)
				{
					object key = f.Get(groupBy);
					if (groups.Contains(key))
						continue;
					groups.Add(key);
				}
				Row r = new Row();
				r.Location = child;
				r.Values = new object[Columns.Count];
				for (int i = 0; i < Columns.Count; i++)
					r.Values[i] = f.Get(Columns[i]);
				rows.Add(r);
			}
			return rows;
		}

		static bool Matches(object value, Condition c)
		{
			if (value == DBNull.Value)
				return false;
			int diff;
			try
			{
				if (c.Literal is bool)
					diff = Convert.ToBoolean(value, CultureInfo.InvariantCulture).CompareTo((bool)c.Literal);
				else if (c.Literal is DateTime)
				{
					DateTime d = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
					if (d.Kind == DateTimeKind.Local)
						d = d.ToUniversalTime();
					diff = d.CompareTo((DateTime)c.Literal);
				}
				else if (c.Literal is double)
					diff = Convert.ToDouble(value, CultureInfo.InvariantCulture).CompareTo((double)c.Literal);
				else
					diff = string.Compare(Convert.ToString(value, CultureInfo.InvariantCulture), (string)c.Literal, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception)
			{
				return false;
			}
			switch (c.Op)
			{
				case "=": return diff == 0;
				case "<>": return diff != 0;
				case "!=": return diff != 0;
				case "<": return diff < 0;
				case "<=": return diff <= 0;
				case ">": return diff > 0;
				case ">=": return diff >= 0;
			}
			throw Store.Error("Unknown operator " + c.Op, Store.SyntaxError);
		}

		object Literal()
		{
			Token t = Any();
			if (t.Kind == 's')
				return t.Text;
			if (t.Kind == 'w' && string.Compare(t.Text, "true", true) == 0)
				return true;
			if (t.Kind == 'w' && string.Compare(t.Text, "false", true) == 0)
				return false;
			if (t.Kind == 'w' && string.Compare(t.Text, "CAST", true) == 0)
			{
				Next('p');
				string text = Any().Text;
				Expect("AS");
				string type = Any().Text;
				Next('p');
				if (string.Compare(type, "dateTime", true) != 0)
					throw Store.Error("Unknown CAST type " + type, Store.SyntaxError);
				return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
			}
			double n;
			if (t.Kind == 'w' && double.TryParse(t.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out n))
				return n;
			throw Store.Error("Syntax error near " + t.Text, Store.SyntaxError);
		}

		Token Peek()
		{
			if (pos >= tokens.Count)
				throw Store.Error("Unexpected end of the query", Store.SyntaxError);
			return tokens[pos];
		}

		Token Next(char kind)
		{
			Token t = Peek();
			if (t.Kind != kind)
				throw Store.Error("Syntax error near " + t.Text, Store.SyntaxError);
			pos++;
			return t;
		}

		Token Any()
		{
			return Next(Peek().Kind);
		}

		bool SkipWord(string word)
		{
			if (pos < tokens.Count && tokens[pos].Kind == 'w' && string.Compare(tokens[pos].Text, word, true) == 0)
			{
				pos++;
				return true;
			}
			return false;
		}

		void Expect(string word)
		{
			if (!SkipWord(word))
				throw Store.Error("Syntax error: " + word + " expected", Store.SyntaxError);
		}

		bool Skip(string punctuation)
		{
			if (pos < tokens.Count && tokens[pos].Kind == 'p' && tokens[pos].Text == punctuation)
			{
				pos++;
				return true;
			}
			return false;
		}

		static List<Token> Tokenize(string sql)
		{
			List<Token> tokens = new List<Token>();
			int i = 0;
			while (i < sql.Length)
			{
				char c = sql[i];
				Token t = new Token();
				if (char.IsWhiteSpace(c))
				{
					i++;
					continue;
				}
				if (c == '"' || c == '\'')
				{
					StringBuilder sb = new StringBuilder();
					i++;
					while (i < sql.Length && !(sql[i] == c && (i + 1 >= sql.Length || sql[i + 1] != c)))
					{
						if (sql[i] == c)
							i++;
						sb.Append(sql[i++]);
					}
					if (i >= sql.Length)
						throw Store.Error("Unclosed quote in the query", Store.SyntaxError);
					i++;
					t.Kind = c == '"' ? 'q' : 's';
					t.Text = sb.ToString();
				}
				else if (char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-' || c == '+')
				{
					int start = i;
					while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '.' || sql[i] == '-' || sql[i] == '+'))
						i++;
					t.Kind = 'w';
					t.Text = sql.Substring(start, i - start);
				}
				else
				{
					int length = (c == '<' || c == '>' || c == '!') && i + 1 < sql.Length && (sql[i + 1] == '=' || (c == '<' && sql[i + 1] == '>')) ? 2 : 1;
					t.Kind = 'p';
					t.Text = sql.Substring(i, length);
					i += length;
				}
				tokens.Add(t);
			}
			return tokens;
		}
	}
}
