// SQL Server stand-in (not a real SQL Server): turns the T-SQL that the library sends into SQL that
// MariaDB runs. It only rewrites text; MariaDB does all the work. The rules cover what the SQL in
// src/, sql/schema.sql and the library's own code contain, no more.
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Text is split into tokens, grouped into plain statements, IF nodes and BEGIN ... END blocks,
/// then each statement is rewritten token by token and joined back into MariaDB text. A batch
/// holding any IF or block is wrapped whole in one BEGIN NOT ATOMIC block, and CREATE FUNCTION
/// takes its own path.
/// </summary>
public enum TokKind { Word, Quoted, Str, Num, Var, SysVar, Op, Punct }

public record Tok(TokKind Kind, string Text)
{
    public bool Is(string word) => Kind == TokKind.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsP(string p) => (Kind == TokKind.Punct || Kind == TokKind.Op) && Text == p;
}

/// <summary>One statement of a batch: a plain one, an IF with its branches, or a BEGIN ... END block.</summary>
public abstract record Node;
public record SimpleNode(List<Tok> Toks) : Node;
public record IfNode(List<Tok> Cond, Node Then, Node Else) : Node;
public record BlockNode(List<Node> Body) : Node;

public class RewrittenBatch
{
    /// <summary>The statements to run one by one, or a single BEGIN NOT ATOMIC block.</summary>
    public List<string> Statements = new();
    /// <summary>Temporary tables made for DECLARE @t TABLE, dropped after the batch.</summary>
    public List<string> TempTables = new();
}

public static class TsqlRewriter
{
    static readonly HashSet<string> TypeNames = new(StringComparer.OrdinalIgnoreCase)
        { "money", "int", "smallint", "tinyint", "bigint", "nvarchar", "varchar", "nchar", "char", "datetime", "date", "decimal", "numeric", "float", "bit" };
    static readonly HashSet<string> StatementStarts = new(StringComparer.OrdinalIgnoreCase)
        { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "BEGIN", "END", "ELSE", "CREATE" };

    #region tokens
    public static List<Tok> Tokenize(string sql)
    {
        var toks = new List<Tok>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && At(sql, i + 1) == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
            if (c == '/' && At(sql, i + 1) == '*') { int e = sql.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? sql.Length : e + 2; continue; }
            if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1) == '\''))
            {
                int start = i; i = sql.IndexOf('\'', i) + 1;
                while (i < sql.Length) { if (sql[i] == '\'') { if (At(sql, i + 1) == '\'') { i += 2; continue; } i++; break; } i++; }
                toks.Add(new Tok(TokKind.Str, sql[start..i])); continue;
            }
            if (c == '[' || c == '`' || c == '"')
            {
                char close = c == '[' ? ']' : c;
                int e = sql.IndexOf(close, i + 1); if (e < 0) e = sql.Length - 1;
                string name = sql[(i + 1)..e]; i = e + 1;
                // [int], [money] as a column type is the type itself, not a name.
                toks.Add(TypeNames.Contains(name) ? new Tok(TokKind.Word, name) : new Tok(TokKind.Quoted, name)); continue;
            }
            if (c == '@')
            {
                int start = i; i += At(sql, i + 1) == '@' ? 2 : 1;
                while (i < sql.Length && IsWordChar(sql[i])) i++;
                string text = sql[start..i];
                toks.Add(new Tok(text.StartsWith("@@") ? TokKind.SysVar : TokKind.Var, text)); continue;
            }
            if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(sql, i + 1))))
            {
                int start = i;
                // 0x01AB is a binary literal, written the same way in MariaDB.
                if (c == '0' && (At(sql, i + 1) == 'x' || At(sql, i + 1) == 'X')) { i += 2; while (i < sql.Length && Uri.IsHexDigit(sql[i])) i++; }
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                toks.Add(new Tok(TokKind.Num, sql[start..i])); continue;
            }
            if (IsWordChar(c))
            {
                int start = i; while (i < sql.Length && IsWordChar(sql[i])) i++;
                toks.Add(new Tok(TokKind.Word, sql[start..i])); continue;
            }
            string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
            if (two is "!=" or "<>" or ">=" or "<=") { toks.Add(new Tok(TokKind.Op, two)); i += 2; continue; }
            toks.Add(new Tok("(),;.".Contains(c) ? TokKind.Punct : TokKind.Op, c.ToString())); i++;
        }

        // dbo. and [dbo]. prefixes go.
        for (int k = toks.Count - 2; k >= 0; k--)
            if ((toks[k].Is("dbo") || (toks[k].Kind == TokKind.Quoted && toks[k].Text.Equals("dbo", StringComparison.OrdinalIgnoreCase))) && toks[k + 1].IsP("."))
                toks.RemoveRange(k, 2);
        return toks;
    }

    static char At(string s, int i) => i < s.Length ? s[i] : '\0';
    static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$';

    public static string Join(IEnumerable<Tok> toks)
    {
        var sb = new StringBuilder();
        Tok prev = null;
        foreach (var t in toks)
        {
            bool glue = prev != null && (t.IsP(".") || t.IsP(",") || t.IsP(")") || prev.IsP(".") || prev.IsP("(") || (t.IsP("(") && prev.Kind == TokKind.Word));
            if (prev != null && !glue) sb.Append(' ');
            sb.Append(t.Kind == TokKind.Quoted ? "`" + t.Text + "`" : t.Text);
            prev = t;
        }
        return sb.ToString();
    }
    #endregion

    #region statements
    public static List<Node> Parse(List<Tok> toks)
    {
        int pos = 0;
        var nodes = new List<Node>();
        while (pos < toks.Count)
        {
            var n = ParseStatement(toks, ref pos);
            if (n != null) nodes.Add(n);
        }
        return nodes;
    }

    static Node ParseStatement(List<Tok> toks, ref int pos)
    {
        while (pos < toks.Count && toks[pos].IsP(";")) pos++;
        if (pos >= toks.Count) return null;
        var t = toks[pos];
        if (t.Is("IF"))
        {
            pos++;
            var cond = ReadUntilStatement(toks, ref pos, null);
            var then = ParseStatement(toks, ref pos);
            while (pos < toks.Count && toks[pos].IsP(";")) pos++;
            Node els = null;
            if (pos < toks.Count && toks[pos].Is("ELSE")) { pos++; els = ParseStatement(toks, ref pos); }
            return new IfNode(cond, then, els);
        }
        if (t.Is("BEGIN") && !(pos + 1 < toks.Count && (toks[pos + 1].Is("TRAN") || toks[pos + 1].Is("TRANSACTION"))))
        {
            pos++;
            var body = new List<Node>();
            while (pos < toks.Count)
            {
                while (pos < toks.Count && toks[pos].IsP(";")) pos++;
                if (pos >= toks.Count) break;
                if (toks[pos].Is("END")) { pos++; break; }
                var n = ParseStatement(toks, ref pos);
                if (n != null) body.Add(n);
            }
            return new BlockNode(body);
        }
        if (t.Is("END") || t.Is("ELSE")) { pos++; return null; }
        var list = new List<Tok> { t };
        pos++;
        list.AddRange(ReadUntilStatement(toks, ref pos, t));
        if (pos < toks.Count && toks[pos].IsP(";")) pos++;
        return new SimpleNode(list);
    }

    /// <summary>Reads until ';' or the start of the next statement at depth 0, outside CASE ... END.</summary>
    static List<Tok> ReadUntilStatement(List<Tok> toks, ref int pos, Tok lead)
    {
        var list = new List<Tok>();
        int depth = 0, caseDepth = 0;
        bool seenSelect = false, seenSet = false;
        while (pos < toks.Count)
        {
            var t = toks[pos];
            if (t.IsP("(")) depth++;
            else if (t.IsP(")")) depth--;
            else if (t.Is("CASE")) caseDepth++;
            else if (t.Is("END") && caseDepth > 0) caseDepth--;
            else if (depth == 0 && caseDepth == 0)
            {
                if (t.IsP(";")) break;
                if (t.Kind == TokKind.Word && StatementStarts.Contains(t.Text))
                {
                    var prev = list.Count > 0 ? list[^1] : lead;
                    bool part = false;
                    if (t.Is("SELECT") && lead != null && lead.Is("INSERT") && !seenSelect) part = seenSelect = true;
                    else if (t.Is("SELECT") && prev != null && (prev.Is("UNION") || prev.Is("ALL"))) part = true;
                    else if (t.Is("SET") && lead != null && lead.Is("UPDATE") && !seenSet) part = seenSet = true;
                    if (!part) break;
                }
            }
            list.Add(t);
            pos++;
        }
        return list;
    }
    #endregion

    #region batch
    public static RewrittenBatch Rewrite(string sql)
    {
        var toks = Tokenize(sql);
        var batch = new RewrittenBatch();
        if (toks.Count > 1 && toks[0].Is("CREATE") && toks[1].Is("FUNCTION"))
        {
            batch.Statements.Add(RewriteFunction(toks));
            return batch;
        }
        var nodes = Parse(toks);
        var tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool compound = nodes.Any(n => n is not SimpleNode);
        var parts = new List<string>();
        foreach (var n in nodes) Emit(n, parts, tables, batch);
        if (compound)
            batch.Statements = new List<string> { "BEGIN NOT ATOMIC " + string.Join(" ", parts.Select(p => p + ";")) + " END" };
        else
            batch.Statements = parts;
        return batch;
    }

    static void Emit(Node node, List<string> output, Dictionary<string, string> tables, RewrittenBatch batch)
    {
        switch (node)
        {
            case BlockNode b:
                foreach (var n in b.Body) Emit(n, output, tables, batch);
                break;
            case IfNode f:
                var thenPart = new List<string>(); Emit(f.Then, thenPart, tables, batch);
                var text = "IF " + Join(RewriteTokens(f.Cond, tables)) + " THEN " + string.Join(" ", thenPart.Select(p => p + ";"));
                if (f.Else != null)
                {
                    var elsePart = new List<string>(); Emit(f.Else, elsePart, tables, batch);
                    text += " ELSE " + string.Join(" ", elsePart.Select(p => p + ";"));
                }
                output.Add(text + " END IF");
                break;
            case SimpleNode s:
                if (s.Toks[0].Is("DECLARE")) EmitDeclare(s.Toks, output, tables, batch);
                else output.Add(Join(RewriteTokens(s.Toks, tables)));
                break;
        }
    }

    /// <summary>DECLARE @x type [= expr], ... becomes SET @x = expr (or NULL); DECLARE @t TABLE (...) a temporary table.</summary>
    static void EmitDeclare(List<Tok> toks, List<string> output, Dictionary<string, string> tables, RewrittenBatch batch)
    {
        int i = 1;
        if (toks.Count > 2 && toks[2].Is("TABLE"))
        {
            string name = "tmp_" + toks[1].Text.TrimStart('@');
            tables[toks[1].Text] = name;
            batch.TempTables.Add(name);
            output.Add("DROP TEMPORARY TABLE IF EXISTS `" + name + "`");
            output.Add("CREATE TEMPORARY TABLE `" + name + "` " + Join(RewriteTokens(toks.Skip(3).ToList(), tables)));
            return;
        }
        var sets = new List<string>();
        while (i < toks.Count)
        {
            string variable = toks[i].Text; i++;
            int depth = 0; var expr = new List<Tok>(); bool inExpr = false;
            for (; i < toks.Count; i++)
            {
                var t = toks[i];
                if (t.IsP("(")) depth++; else if (t.IsP(")")) depth--;
                if (depth == 0 && t.IsP(",")) { i++; break; }
                if (!inExpr && depth == 0 && t.IsP("=")) { inExpr = true; continue; }
                if (inExpr) expr.Add(t);
            }
            // The declared type is dropped and the variable takes the value as MariaDB computes
            // it, so DECLARE @x int = 1.7 keeps 1.7 here, unlike SQL Server, which converts the
            // value to the declared type and stores 1.
            sets.Add(variable + " = " + (expr.Count > 0 ? Join(RewriteTokens(expr, tables)) : "NULL"));
        }
        output.Add("SET " + string.Join(", ", sets));
    }

    /// <summary>CREATE FUNCTION f(@a type, ...) RETURNS type AS BEGIN RETURN (...) END, as MariaDB has it.</summary>
    static string RewriteFunction(List<Tok> toks)
    {
        var list = RewriteTokens(toks, new Dictionary<string, string>());
        list = list.Select(t => t.Kind == TokKind.Var ? new Tok(TokKind.Word, "p_" + t.Text.TrimStart('@')) : t).ToList();
        int begin = list.FindIndex(t => t.Is("BEGIN"));
        if (begin > 0 && list[begin - 1].Is("AS")) { list.RemoveAt(begin - 1); begin--; }
        int end = list.FindLastIndex(t => t.Is("END"));
        if (end > 0 && !list[end - 1].IsP(";")) list.Insert(end, new Tok(TokKind.Punct, ";"));
        return Join(list);
    }
    #endregion

    #region expressions
    public static List<Tok> RewriteTokens(List<Tok> input, Dictionary<string, string> tables)
    {
        var toks = new List<Tok>();
        // In this loop @@trancount becomes @@in_transaction, which MariaDB sets to 1 inside any
        // transaction, while SQL Server's @@trancount goes up with each nested BEGIN TRAN, so two
        // nested transactions read as 1 here instead of 2.
        for (int i = 0; i < input.Count; i++)
        {
            var t = input[i];
            var prev = toks.Count > 0 ? toks[^1] : null;
            // An alias may be a MariaDB reserved word (AS Keys), so it is quoted.
            if (prev != null && prev.Is("AS") && t.Kind == TokKind.Word && !TypeNames.Contains(t.Text) && !StatementStarts.Contains(t.Text))
                toks.Add(new Tok(TokKind.Quoted, t.Text));
            else if (t.Is("money") && !(prev != null && prev.Is("AS")))
                toks.AddRange(Tokenize("DECIMAL(19,4)"));
            else if (t.Is("bit") && !(prev != null && prev.Is("AS")))
                toks.AddRange(Tokenize("BOOLEAN")); // reads back as a bool, as SQL Server's bit does
            else if (t.Is("datetime") && !(prev != null && prev.Is("AS")))
                toks.AddRange(Tokenize("DATETIME(3)")); // keeps milliseconds, as SQL Server's datetime does
            else if (t.Is("ISNULL") && i + 1 < input.Count && input[i + 1].IsP("("))
                toks.Add(new Tok(TokKind.Word, "IFNULL"));
            else if (t.Kind == TokKind.SysVar && t.Text.Equals("@@trancount", StringComparison.OrdinalIgnoreCase))
                toks.Add(new Tok(TokKind.SysVar, "@@in_transaction"));
            else if (t.Kind == TokKind.Var && tables.TryGetValue(t.Text, out var table))
                toks.Add(new Tok(TokKind.Quoted, table));
            else
                toks.Add(t);
        }
        toks = RewriteConvert(toks);
        toks = RewriteTop(toks);
        toks = RewriteConcat(toks);
        // DELETE T WHERE is DELETE FROM T WHERE.
        if (toks.Count > 2 && toks[0].Is("DELETE") && !toks[1].Is("FROM") && toks[2].Is("WHERE"))
            toks.Insert(1, new Tok(TokKind.Word, "FROM"));
        return toks;
    }

    static int MatchParen(List<Tok> toks, int open)
    {
        int depth = 0;
        for (int i = open; i < toks.Count; i++)
        {
            if (toks[i].IsP("(")) depth++;
            else if (toks[i].IsP(")") && --depth == 0) return i;
        }
        return toks.Count - 1;
    }

    /// <summary>CONVERT(type, expr[, style]) becomes a CAST, or DATE_FORMAT for text in style 111.</summary>
    static List<Tok> RewriteConvert(List<Tok> toks)
    {
        for (int i = 0; i < toks.Count; i++)
        {
            if (!(toks[i].Is("CONVERT") && i + 1 < toks.Count && toks[i + 1].IsP("("))) continue;
            int close = MatchParen(toks, i + 1);
            var args = new List<List<Tok>> { new() };
            int depth = 0;
            for (int k = i + 2; k < close; k++)
            {
                if (toks[k].IsP("(")) depth++; else if (toks[k].IsP(")")) depth--;
                if (depth == 0 && toks[k].IsP(",")) { args.Add(new()); continue; }
                args[^1].Add(toks[k]);
            }
            var type = args[0];
            var expr = RewriteConvert(args[1]);
            string style = args.Count > 2 ? Join(args[2]) : "";
            string typeName = type[0].Text.ToUpperInvariant();
            List<Tok> repl;
            // The length in varchar(n) and any style other than 111 are dropped here, so the text
            // is neither cut to n characters nor formatted by style, unlike SQL Server, which does
            // both.
            if (typeName is "VARCHAR" or "NVARCHAR" or "CHAR" or "NCHAR")
                repl = style == "111"
                    ? Tokenize("DATE_FORMAT(").Concat(expr).Concat(Tokenize(", '%Y/%m/%d')")).ToList()
                    : Tokenize("CAST(").Concat(expr).Concat(Tokenize(" AS CHAR)")).ToList();
            else
            {
                string target = typeName switch { "INT" or "SMALLINT" or "BIGINT" or "TINYINT" => "SIGNED", "DATETIME" => "DATETIME(3)", "DATE" => "DATE", _ => Join(type) };
                repl = Tokenize("CAST(").Concat(expr).Concat(Tokenize(" AS ")).Concat(Tokenize(target)).Concat(Tokenize(")")).ToList();
            }
            toks = toks.Take(i).Concat(repl).Concat(toks.Skip(close + 1)).ToList();
        }
        return toks;
    }

    /// <summary>SELECT TOP n / UPDATE TOP(n) become LIMIT n at the end of that statement or subquery.</summary>
    static List<Tok> RewriteTop(List<Tok> toks)
    {
        for (int i = 0; i + 1 < toks.Count; i++)
        {
            if (!((toks[i].Is("SELECT") || toks[i].Is("UPDATE")) && toks[i + 1].Is("TOP"))) continue;
            int start = i + 2, after;
            string n;
            if (toks[start].IsP("(")) { int close = MatchParen(toks, start); n = Join(toks.GetRange(start + 1, close - start - 1)); after = close + 1; }
            else { n = toks[start].Text; after = start + 1; }
            toks.RemoveRange(i + 1, after - i - 1);
            // The end is the ')' that closes the subquery the SELECT stands in, or the statement's end.
            int depth = 0, endAt = toks.Count;
            for (int k = i + 1; k < toks.Count; k++)
            {
                if (toks[k].IsP("(")) depth++;
                else if (toks[k].IsP(")")) { if (depth == 0) { endAt = k; break; } depth--; }
            }
            toks.InsertRange(endAt, Tokenize("LIMIT " + n));
        }
        return toks;
    }

    /// <summary>a + 'text' + b (a chain with a string in it) becomes CONCAT(a, 'text', b).</summary>
    static List<Tok> RewriteConcat(List<Tok> toks)
    {
        var result = new List<Tok>();
        int i = 0;
        while (i < toks.Count)
        {
            int end = OperandEnd(toks, i);
            if (end < 0) { result.Add(toks[i]); i++; continue; }
            var operands = new List<List<Tok>> { toks.GetRange(i, end - i) };
            int k = end;
            while (k < toks.Count && toks[k].IsP("+"))
            {
                int e = OperandEnd(toks, k + 1);
                if (e < 0) break;
                operands.Add(toks.GetRange(k + 1, e - k - 1));
                k = e;
            }
            bool prevDot = result.Count > 0 && result[^1].IsP(".");
            if (operands.Count > 1 && !prevDot && operands.Any(o => o.Count == 1 && o[0].Kind == TokKind.Str))
            {
                result.AddRange(Tokenize("CONCAT("));
                for (int o = 0; o < operands.Count; o++)
                {
                    if (o > 0) result.Add(new Tok(TokKind.Punct, ","));
                    result.AddRange(RewriteConcat(operands[o]));
                }
                result.Add(new Tok(TokKind.Punct, ")"));
                i = k;
            }
            else { result.Add(toks[i]); i++; }
        }
        return result;
    }

    /// <summary>The end of an operand (string, number, variable, name, or call) starting at i; -1 if none.</summary>
    static int OperandEnd(List<Tok> toks, int i)
    {
        if (i >= toks.Count) return -1;
        var t = toks[i];
        if (t.Kind is TokKind.Str or TokKind.Num or TokKind.Var or TokKind.SysVar) return i + 1;
        if (t.Kind is not (TokKind.Word or TokKind.Quoted) || StatementStarts.Contains(t.Text) || t.Is("AS") || t.Is("AND") || t.Is("OR")) return -1;
        int k = i + 1;
        while (k + 1 < toks.Count && toks[k].IsP(".") && toks[k + 1].Kind is TokKind.Word or TokKind.Quoted) k += 2;
        if (k < toks.Count && toks[k].IsP("(")) k = MatchParen(toks, k) + 1;
        return k;
    }
    #endregion
}
