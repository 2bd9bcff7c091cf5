/*
 * Builds a test-server app with RegisterSwagger and one endpoint, then reads the generated v1
 * document. It checks the title and version, a Bearer scheme in the Authorization header required
 * for the whole document, and six header parameters added to each operation in a fixed order.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using RalneRex.Src.Utils;
using Swashbuckle.AspNetCore.Swagger;

namespace RalneRex.Tests;

public class SwaggerTests
{
    [Fact]
    public async Task The_document_has_the_bearer_scheme_and_the_header_parameters()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.RegisterSwagger("Orders API", "v1");
        await using var app = builder.Build();
        app.MapGet("/orders", () => "ok");
        // Starting the app makes the mapped endpoint visible to the API explorer that Swagger
        // reads.
        await app.StartAsync();

        var document = app.Services.GetRequiredService<ISwaggerProvider>().GetSwagger("v1");

        Assert.Equal("Orders API", document.Info.Title);
        Assert.Equal("v1", document.Info.Version);
        var bearer = document.Components.SecuritySchemes["Bearer"];
        Assert.Equal(("Authorization", ParameterLocation.Header, "Bearer"), (bearer.Name, bearer.In, bearer.Scheme));
        // Exactly one document-level requirement, naming exactly one scheme: Bearer.
        Assert.Equal("Bearer", Assert.Single(Assert.Single(document.SecurityRequirements).Keys).Reference.Id);
        var operation = document.Paths["/orders"].Operations[OperationType.Get];
        Assert.Equal(
            ["x-client-origin", "x-correlation-id", "x-business-id", "x-secondary-business-id", "x-client-id", "x-data-entry-key"],
            operation.Parameters.Where(p => p.In == ParameterLocation.Header).Select(p => p.Name));
    }
}
