// Part of the stand-in for System.Data.OleDb (see OleDbConnection.cs); own code, written from the SQL of DALAccess and
// the Access schema. It turns the Access SQL forms they write into SQLite's: DELETE * FROM, DELETE X.* FROM ... JOIN,
// TOP n, True/False, IsNull(), positional parameters, and in CREATE/ALTER TABLE the AutoNumber (COUNTER) column and
// Access's case-insensitive text. [name], IIf(), DateDiff() (a function of the connection) and the types stay as written.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    internal static class AccessSql
    {
        const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        // names gets the parameters in the order OleDb binds them: a name seen before is the same parameter.
        internal static string Translate(string sql, List<string> names)
        {
            var statements = new List<string>();
            var sb = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '"' || c == '[')
                {
                    int j = sql.IndexOf(c == '[' ? ']' : c, i + 1);
                    if (j < 0) j = sql.Length - 1;
                    sb.Append(sql, i, j - i + 1);
                    i = j;
                }
                else if (c == ';') { statements.Add(sb.ToString()); sb.Clear(); }
                else if (c == '?') { names.Add(null); sb.Append("@p").Append(names.Count); }
                else if ((c == '@' || c == ':') && i + 1 < sql.Length && IsWordStart(sql[i + 1]) && (i == 0 || !IsWord(sql[i - 1])))
                {
                    string name = Word(sql, i + 1);
                    int k = names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                    if (k < 0) { names.Add(name); k = names.Count - 1; }
                    sb.Append("@p").Append(k + 1);
                    i += name.Length;
                }
                else if (IsWordStart(c) && (i == 0 || !IsWord(sql[i - 1])))
                {
                    string word = Word(sql, i);
                    sb.Append(word.ToUpperInvariant() switch { "TRUE" => "1", "FALSE" => "0", "ISNULL" => "acc_isnull", _ => word });
                    i += word.Length - 1;
                }
                else sb.Append(c);
            }
            statements.Add(sb.ToString());
            statements.RemoveAll(s => s.Trim().Length == 0);
            return string.Join(";\n", statements.ConvertAll(Statement));
        }

        static string Statement(string s)
        {
            s = Regex.Replace(s, @"^\s*DELETE\s+\*\s+FROM\b", "DELETE FROM", I);
            // DELETE X.* FROM <tables> [WHERE ...]: delete the rows of X's table that the join finds.
            Match m = Regex.Match(s, @"^\s*DELETE\s+(\w+)\.\*\s+FROM\s+(.*)$", I);
            if (m.Success)
            {
                string alias = m.Groups[1].Value, from = m.Groups[2].Value;
                string table = Regex.Match(from, @"([\w\[\]]+)\s+(?:AS\s+)?" + alias + @"\b", I).Groups[1].Value;
                s = "DELETE FROM " + table + " WHERE rowid IN (SELECT " + alias + ".rowid FROM " + from + ")";
            }
            // SELECT [DISTINCT] TOP n ...: LIMIT n at the end of that SELECT (its closing parenthesis or the end).
            for (Match t; (t = Regex.Match(s, @"\bSELECT\s+(?:DISTINCT\s+)?(TOP\s+(\d+)\s+)", I)).Success;)
            {
                int end = t.Index + t.Length, depth = 0;
                for (; end < s.Length && (s[end] != ')' || depth > 0); end++)
                    depth += s[end] == '(' ? 1 : s[end] == ')' ? -1 : 0;
                Group top = t.Groups[1];
                s = s.Substring(0, top.Index) + s.Substring(top.Index + top.Length, end - top.Index - top.Length) + " LIMIT " + t.Groups[2].Value + s.Substring(end);
            }
            if (Regex.IsMatch(s, @"^\s*(CREATE|ALTER)\s+TABLE\b", I))
            {
                // An AutoNumber becomes SQLite's rowid (INTEGER PRIMARY KEY AUTOINCREMENT); the table's own key stays unique.
                if (Regex.IsMatch(s, @"^\s*CREATE\b.*\bCOUNTER\b", I))
                    s = Regex.Replace(Regex.Replace(s, @"\bPRIMARY\s+KEY\b", "UNIQUE", I), @"\bCOUNTER\b", "INTEGER PRIMARY KEY AUTOINCREMENT", I);
                // Access compares and sorts text without regard to case.
                s = Regex.Replace(s, @"(?<![\[""])\b(TEXT|MEMO)\b(\s*\(\s*\d+\s*\))?", "$0 COLLATE NOCASE", I);
            }
            return s;
        }

        static bool IsWordStart(char c) => char.IsLetter(c) || c == '_';
        static bool IsWord(char c) => char.IsLetterOrDigit(c) || c == '_';
        static string Word(string s, int i) { int j = i; while (j < s.Length && IsWord(s[j])) j++; return s.Substring(i, j - i); }
    }
}
