// Stand-in for a SQL Server that runs stored procedures, for a context configured with UseSqlServer:
// it keeps the connection from opening, so no server is reached, and answers
// EXEC [dbo].[name] @Skip, @Take, @Where, @Order from the rows held for that name. Any other command is refused.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace RalneRex.Stubs;

public class SqlServerStoredProcedureStandIn : DbCommandInterceptor, IDbConnectionInterceptor
{
    private static readonly Regex Call = new(@"^EXEC \[dbo\]\.\[((?:[^\]]|\]\])+)\] @Skip, @Take, @Where, @Order$");

    public Dictionary<string, DataTable> Procedures { get; } = new();

    public Dictionary<string, object?> Parameters { get; } = new();

    public InterceptionResult ConnectionOpening(DbConnection connection, ConnectionEventData eventData, InterceptionResult result) =>
        InterceptionResult.Suppress();

    public ValueTask<InterceptionResult> ConnectionOpeningAsync(DbConnection connection, ConnectionEventData eventData, InterceptionResult result, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(InterceptionResult.Suppress());

    public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result) =>
        InterceptionResult<DbDataReader>.SuppressWithResult(Run(command));

    public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(InterceptionResult<DbDataReader>.SuppressWithResult(Run(command)));

    private DbDataReader Run(DbCommand command)
    {
        var match = Call.Match(command.CommandText);
        if (!match.Success || !Procedures.TryGetValue(match.Groups[1].Value.Replace("]]", "]"), out var rows))
            throw new InvalidOperationException($"The SQL Server stand-in does not run: {command.CommandText}");

        Parameters.Clear();
        foreach (DbParameter parameter in command.Parameters)
            Parameters[parameter.ParameterName] = parameter.Value;

        var page = rows.Clone();
        // Only @Skip and @Take shape the page; @Where and @Order are recorded in Parameters but
        // never applied, whereas SQL Server hands all four to the procedure. A value that is not
        // an int gives a skip of 0 or no row limit.
        foreach (var row in rows.AsEnumerable()
                     .Skip(Parameters["@Skip"] is int skip ? skip : 0)
                     .Take(Parameters["@Take"] is int take ? take : int.MaxValue))
            page.ImportRow(row);
        return page.CreateDataReader();
    }
}
