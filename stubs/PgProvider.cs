// Stand-in shared by the ADO.NET provider stand-ins for System.Data.SqlClient, System.Data.OleDb and
// System.Data.OracleClient. SQL Server and Oracle servers can't be had here, so every command is handed
// on to the stand-in PostgreSQL server (stubs/postgres) through Npgsql. The SQL is translated here, in
// one place, and only as far as the library's own SQL needs: ?, @name and :name markers to positional
// ones, SELECT TOP n and WHERE ROWNUM <= n to LIMIT n, SYSDATE, seq.NEXTVAL and CURRVAL, CONVERT(type, x, style),
// TO_DATE, a batch of statements, and a stored-procedure call that fills the caller's Output parameters. Values go as untyped
// text, so the server takes them as the column or argument they meet needs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace PostgresStandIn
{
    public abstract class PgConnection : DbConnection
    {
        private string connectionString = "";
        internal NpgsqlConnection Inner { get; private set; }

        public override string ConnectionString
        {
            get { return connectionString; }
            // Giving a new string disposes the inner connection, closing it if open, where
            // SqlConnection throws InvalidOperationException if the string is changed while the
            // connection is open.
            set { connectionString = value ?? ""; Inner?.Dispose(); Inner = null; }
        }
        /// <summary>
        /// These give an empty string until the first Open, where SqlConnection already reports the
        /// database and data source named in its connection string while closed.
        /// </summary>
        public override string Database => Inner?.Database ?? "";
        public override string DataSource => Inner?.DataSource ?? "";
        public override string ServerVersion => Inner?.ServerVersion ?? "";
        public override ConnectionState State => Inner?.State ?? ConnectionState.Closed;

        public override void Open()
        {
            if (Inner == null)
            {
                // The settings hold Npgsql keys; an OLE DB "Provider=" key is dropped.
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                builder.Remove("Provider");
                Inner = new NpgsqlConnection(builder.ConnectionString);
            }
            Inner.Open();
        }
        public override void Close() => Inner?.Close();
        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Inner.BeginTransaction(isolationLevel);
        protected override void Dispose(bool disposing)
        {
            if (disposing) ConnectionString = "";
            base.Dispose(disposing);
        }
    }

    public abstract class PgCommand : DbCommand
    {
        private readonly char marker;
        private readonly PgParameterCollection parameters = new PgParameterCollection();

        /// <param name="marker">'?' binds by position (OleDb); '@' or ':' binds by name.</param>
        protected PgCommand(char marker, string commandText)
        {
            this.marker = marker;
            CommandText = commandText ?? "";
        }

        public override string CommandText { get; set; }
        /// <summary>
        /// Kept but never handed to the Npgsql command, so a value set here has no effect, unlike
        /// SqlCommand, which stops a command once it runs past the value set.
        /// </summary>
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => parameters;
        /// <summary>
        /// Kept but not handed to the Npgsql command, where SqlCommand throws if its connection has
        /// a pending local transaction and this property is not set to it.
        /// </summary>
        protected override DbTransaction DbTransaction { get; set; }
        /// <summary>
        /// Both do nothing here, where SqlCommand.Cancel tries to stop a running command and
        /// Prepare makes a prepared statement on the server.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }

        public override int ExecuteNonQuery()
        {
            using (NpgsqlCommand command = Translate())
            {
                if (CommandType != CommandType.StoredProcedure) return command.ExecuteNonQuery();
                Call(command);
                // A procedure call gives -1 whatever it changed, where SqlCommand gives the rows
                // the procedure affected unless it turns row counts off.
                return -1;
            }
        }

        public override object ExecuteScalar()
        {
            using (NpgsqlCommand command = Translate())
            {
                if (CommandType != CommandType.StoredProcedure) return command.ExecuteScalar();
                Call(command);
                // A procedure call gives null here, its one row going to the Output parameters
                // instead, where SqlCommand gives the first column of the first row the procedure
                // returns.
                return null;
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new PgDataReader(Execute(behavior));

        protected NpgsqlDataReader Execute(CommandBehavior behavior) => Translate().ExecuteReader(behavior);

        /// <summary>The value a parameter sends, as this provider's server would take it.</summary>
        protected virtual object Bind(object value) => value;

        // A procedure's Output parameters come back as the one row that CALL returns, in order.
        private void Call(NpgsqlCommand command)
        {
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                if (!reader.Read()) return;
                int column = 0;
                foreach (DbParameter parameter in parameters.Cast<DbParameter>().Where(p => p.Direction != ParameterDirection.Input))
                    parameter.Value = reader.GetValue(column++);
            }
        }

        private NpgsqlCommand Translate()
        {
            List<DbParameter> bound = new List<DbParameter>();
            // Npgsql runs a batch of statements only with named markers; it runs as one transaction.
            string placeholder = CommandType != CommandType.StoredProcedure && PgSql.IsBatch(CommandText) ? "@p" : "$";
            string sql = CommandType == CommandType.StoredProcedure
                ? PgSql.Call(CommandText, parameters, bound)
                : PgSql.Translate(CommandText, marker, parameters, bound, placeholder);
            NpgsqlCommand command = new NpgsqlCommand(sql, ((PgConnection)Connection).Inner);
            foreach (DbParameter parameter in bound)
                command.Parameters.Add(new NpgsqlParameter
                {
                    ParameterName = placeholder == "$" ? "" : "p" + (command.Parameters.Count + 1),
                    NpgsqlDbType = NpgsqlDbType.Unknown,
                    Value = PgSql.Text(Bind(parameter.Value)),
                });
            return command;
        }
    }

    public abstract class PgParameter : DbParameter
    {
        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = "";
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() => DbType = DbType.String;
    }

    public class PgParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> items = new List<DbParameter>();

        public override int Count => items.Count;
        public override object SyncRoot => items;
        /// <summary>
        /// Any parameter is taken, even one already in this or another collection, where
        /// SqlParameterCollection throws ArgumentException for a parameter already added.
        /// </summary>
        public override int Add(object value) { items.Add((DbParameter)value); return items.Count - 1; }
        public override void AddRange(Array values) { foreach (object value in values) Add(value); }
        public override void Clear() => items.Clear();
        public override bool Contains(object value) => items.Contains((DbParameter)value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => items.GetEnumerator();
        public override int IndexOf(object value) => items.IndexOf((DbParameter)value);
        public override int IndexOf(string parameterName) => items.FindIndex(p => p.ParameterName == parameterName);
        public override void Insert(int index, object value) => items.Insert(index, (DbParameter)value);
        public override void Remove(object value) => items.Remove((DbParameter)value);
        public override void RemoveAt(int index) => items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => items[index];
        protected override DbParameter GetParameter(string parameterName) => items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => items[index] = value;
        protected override void SetParameter(string parameterName, DbParameter value) => items[IndexOf(parameterName)] = value;
    }

    /// <summary>
    /// Rows as the back ends give them: column names in capitals, numbers readable as double.
    /// </summary>
    public class PgDataReader : DbDataReader
    {
        private readonly NpgsqlDataReader inner;

        public PgDataReader(NpgsqlDataReader inner) { this.inner = inner; }

        public override int Depth => inner.Depth;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;
        public override object this[int ordinal] => inner[ordinal];
        public override object this[string name] => inner[name];
        public override bool GetBoolean(int ordinal) => inner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => inner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => inner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => inner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => inner.GetDecimal(ordinal);
        /// <summary>
        /// Any numeric value converts here, where SqlDataReader.GetDouble throws
        /// InvalidCastException unless the column holds a float.
        /// </summary>
        public override double GetDouble(int ordinal) => Convert.ToDouble(inner.GetValue(ordinal), CultureInfo.InvariantCulture);
        public override IEnumerator GetEnumerator() => inner.GetEnumerator();
        public override Type GetFieldType(int ordinal) => inner.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => inner.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => inner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => inner.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => inner.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => inner.GetInt64(ordinal);
        /// <summary>
        /// Names come back in capitals, where SqlDataReader gives them as the query or table spells
        /// them.
        /// </summary>
        public override string GetName(int ordinal) => inner.GetName(ordinal).ToUpperInvariant();
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);
        public override DataTable GetSchemaTable() => inner.GetSchemaTable();
        public override string GetString(int ordinal) => inner.GetString(ordinal);
        public override object GetValue(int ordinal) => inner.GetValue(ordinal);
        public override int GetValues(object[] values) => inner.GetValues(values);
        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);
        public override bool NextResult() => inner.NextResult();
        public override bool Read() => inner.Read();
        public override void Close() => inner.Close();
    }

    internal static class PgSql
    {
        private static readonly Dictionary<string, string> Styles = new Dictionary<string, string>
        {
            { "112", "YYYYMMDD" },
            { "121", "YYYY-MM-DD HH24:MI:SS.MS" },
        };

        internal static string Call(string procedure, IEnumerable parameters, List<DbParameter> bound)
        {
            List<string> arguments = new List<string>();
            foreach (DbParameter parameter in parameters)
            {
                if (parameter.Direction == ParameterDirection.Output) { arguments.Add("NULL"); continue; }
                bound.Add(parameter);
                arguments.Add("$" + bound.Count);
            }
            return "CALL " + procedure + "(" + string.Join(", ", arguments) + ")";
        }

        /// <summary>Whether the text holds more than one statement, as a SQL Server batch may.</summary>
        internal static bool IsBatch(string sql)
        {
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] == '\'') i = LiteralEnd(sql, i);
                else if (sql[i] == ';' && sql.Substring(i + 1).Trim().Length > 0) return true;
            }
            return false;
        }

        internal static string Translate(string sql, char marker, IList parameters, List<DbParameter> bound, string placeholder)
        {
            sql = BindMarkers(sql, marker, parameters, bound, placeholder);
            sql = Regex.Replace(sql, @"\bSYSDATE\b", "LOCALTIMESTAMP", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\b(\w+)\.(NEXTVAL|CURRVAL)\b", "$2('$1')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\)\s*(\w+\s+)?WHERE\s+ROWNUM\s*<=\s*(\d+)",
                m => ") " + (m.Groups[1].Success ? m.Groups[1].Value : "AS rownum_rows ") + "LIMIT " + m.Groups[2].Value,
                RegexOptions.IgnoreCase);

            Match top;
            while ((top = Regex.Match(sql, @"\bSELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase)).Success)
            {
                int end = ScopeEnd(sql, top.Index + top.Length);
                sql = sql.Substring(0, top.Index) + "SELECT " + sql.Substring(top.Index + top.Length, end - top.Index - top.Length)
                    + " LIMIT " + top.Groups[1].Value + sql.Substring(end);
            }

            sql = RewriteCalls(sql, "CONVERT", arguments =>
            {
                string format = Styles[arguments[2].Trim()];
                return arguments[0].Trim().StartsWith("VARCHAR", StringComparison.OrdinalIgnoreCase)
                    ? "to_char(" + arguments[1] + ", '" + format + "')"
                    : "to_timestamp(" + arguments[1] + ", '" + format + "')::timestamp";
            });
            // Oracle's DATE keeps the time of day.
            sql = RewriteCalls(sql, "TO_DATE", arguments => "to_timestamp(" + arguments[0] + ", " + arguments[1] + ")::timestamp");
            return sql;
        }

        /// <summary>Untyped text for a value; null stays null.</summary>
        internal static object Text(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return DBNull.Value;
                case DateTime date:
                    return date.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
                case bool flag:
                    return flag ? "true" : "false";
                case IFormattable number:
                    return number.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        // The last call of a function holds no other, so rewriting from the back handles nested ones.
        private static string RewriteCalls(string sql, string function, Func<string[], string> rewrite)
        {
            MatchCollection calls;
            while ((calls = Regex.Matches(sql, @"\b" + function + @"\s*\(", RegexOptions.IgnoreCase)).Count > 0)
            {
                Match call = calls[calls.Count - 1];
                int open = call.Index + call.Length;
                int close = ScopeEnd(sql, open);
                sql = sql.Substring(0, call.Index) + rewrite(SplitArguments(sql.Substring(open, close - open))) + sql.Substring(close + 1);
            }
            return sql;
        }

        private static string BindMarkers(string sql, char marker, IList parameters, List<DbParameter> bound, string placeholder)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    int close = LiteralEnd(sql, i);
                    text.Append(sql, i, close - i + 1);
                    i = close;
                }
                else if (c == '?' && marker == '?')
                {
                    bound.Add((DbParameter)parameters[bound.Count]);
                    text.Append(placeholder).Append(bound.Count);
                }
                else if (c == marker && marker != '?' && i + 1 < sql.Length && (char.IsLetter(sql[i + 1]) || sql[i + 1] == '_')
                    && (i == 0 || !(char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] == '_' || sql[i - 1] == marker)))
                {
                    int end = i + 1;
                    while (end < sql.Length && (char.IsLetterOrDigit(sql[end]) || sql[end] == '_')) end++;
                    string name = sql.Substring(i + 1, end - i - 1);
                    DbParameter parameter = parameters.Cast<DbParameter>().FirstOrDefault(
                        p => string.Equals(p.ParameterName.TrimStart('@', ':'), name, StringComparison.OrdinalIgnoreCase));
                    if (parameter == null) throw new ArgumentException("No value given for " + marker + name);
                    if (!bound.Contains(parameter)) bound.Add(parameter);
                    text.Append(placeholder).Append(bound.IndexOf(parameter) + 1);
                    i = end - 1;
                }
                else
                {
                    text.Append(c);
                }
            }
            return text.ToString();
        }

        private static int LiteralEnd(string sql, int open)
        {
            int close = sql.IndexOf('\'', open + 1);
            return close < 0 ? sql.Length - 1 : close;
        }

        /// <summary>Index of the bracket that closes the text starting at from, or the text's end.</summary>
        private static int ScopeEnd(string sql, int from)
        {
            int depth = 0;
            for (int i = from; i < sql.Length; i++)
            {
                if (sql[i] == '\'') i = LiteralEnd(sql, i);
                else if (sql[i] == '(') depth++;
                else if (sql[i] == ')' && depth-- == 0) return i;
            }
            return sql.Length;
        }

        private static string[] SplitArguments(string text)
        {
            List<string> arguments = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\'') i = LiteralEnd(text, i);
                else if (text[i] == '(') depth++;
                else if (text[i] == ')') depth--;
                else if (text[i] == ',' && depth == 0) { arguments.Add(text.Substring(start, i - start)); start = i + 1; }
            }
            arguments.Add(text.Substring(start));
            return arguments.ToArray();
        }
    }
}
