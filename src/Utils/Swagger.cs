/*
 * Registers Swagger generation for one API document and describes its authentication and common
 * headers. RegisterSwagger is an extension on the service collection, called at startup; it adds a
 * Bearer scheme on the Authorization header, requires it for every operation, and installs
 * PublicAPIKeyHeaderParameter as an operation filter. Swashbuckle then calls that filter's Apply
 * once per operation while building the document, adding six optional request headers for client
 * origin, correlation, business, secondary business, client and data-entry key values.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;


namespace RalneRex.Src.Utils;

public static class Swagger
{
    public static void RegisterSwagger(this IServiceCollection services, string title, string version)
    {
        services.AddSwaggerGen(opt =>
        {
            // The version string is both the document name and its displayed version, so the
            // document's JSON route contains it.
            opt.SwaggerDoc(version, new OpenApiInfo { Title = title, Version = version });

            opt.OperationFilter<PublicAPIKeyHeaderParameter>();

            // As an ApiKey scheme the header is sent exactly as typed, so users must include the
            // Bearer prefix themselves.
            opt.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
            {
                In = ParameterLocation.Header,
                Description = "Please enter token in the format: Bearer {your token}",
                Name = "Authorization",
                Type = SecuritySchemeType.ApiKey,
                BearerFormat = "JWT",
                Scheme = "Bearer"
            });

            // Points at the Bearer definition by Id; the empty array means no scopes are required.
            opt.AddSecurityRequirement(new OpenApiSecurityRequirement
            {
                {
                    new OpenApiSecurityScheme
                    {
                        Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "Bearer" }
                    },
                    new string[] { }
                }
            });
        });
    }
}

public class PublicAPIKeyHeaderParameter : IOperationFilter
{
    /// <summary>
    /// All headers are optional, so they appear as inputs in the UI without blocking calls that
    /// omit them.
    /// </summary>
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        operation.Parameters.Add(new OpenApiParameter
        {
            Name = "x-client-origin",
            In = ParameterLocation.Header,
            Description = "Override request origin (e.g. https://client.example).",
            Required = false
        });

        operation.Parameters.Add(new OpenApiParameter
        {
            Name = "x-correlation-id",
            In = ParameterLocation.Header,
            Description = "correlation id",
            Required = false
        });
        operation.Parameters.Add(new OpenApiParameter
        {
            Name = "x-business-id",
            In = ParameterLocation.Header,
            Description = "business id",
            Required = false
        }); 
        operation.Parameters.Add(new OpenApiParameter
        {
            Name = "x-secondary-business-id",
            In = ParameterLocation.Header,
            Description = "secondary business id",
            Required = false
        });
        operation.Parameters.Add(new OpenApiParameter
        {
            Name = "x-client-id",
            In = ParameterLocation.Header,
            Description = "client id",
            Required = false
        });
        operation.Parameters.Add(new OpenApiParameter
        {
            Name = "x-data-entry-key",
            In = ParameterLocation.Header,
            Description = "data entry key",
            Required = false
        });
    }
}
