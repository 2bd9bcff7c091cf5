/*
 * Wraps the rest of the request pipeline and turns exceptions that escape it into JSON error
 * responses. Invoke first settles a correlation id from the request, then runs the next delegate.
 * Failures of the three ExceptionBase subclasses keep their own correlation id, code and critical
 * level, while any other exception gets a generic 500 body. Each failure is sent to
 * GarralinLogProducer with a payload built by GetExceptionLogData, and every kind except bad
 * requests is also written to the injected ILogger. A 401 left without a body by later middleware
 * is converted into the same JSON shape.
 */
using RalneRex.Src.GarralinLog;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using RalneRex.Src.DTOs.Responses;
using RalneRex.Src.Enums;
using RalneRex.Src.Exceptions;
using System.Text.Json;

namespace RalneRex.Src.Middlewares
{
    public class ExceptionHandlingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<ExceptionHandlingMiddleware> _logger;

        /// <summary>
        /// These are fixed texts sent to clients. Every 401 body carries UnauthorizedMessage, and
        /// the general catch sends InternalServerErrorMessage in place of the raw exception
        /// message.
        /// </summary>
        private const string UnauthorizedMessage = "دسترسی غیرمجاز";
        private const string InternalServerErrorMessage = "چند لحظه دیگر دوباره تلاش کنید";

        public ExceptionHandlingMiddleware(RequestDelegate next, ILogger<ExceptionHandlingMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            // This is read before the pipeline runs, so the general catch can still tag its
            // response when the failing exception carries no correlation id of its own.
            var corrId = GetCorrelationId(context);

            try
            {
                await _next(context);

                // A downstream 401 with no body written yet is turned into an
                // UnauthorizedException. Because it is thrown inside this try, the
                // UnauthorizedException catch below handles it and writes the JSON body. If the
                // response has already started, the 401 is left as it is.
                if (context.Response.StatusCode == StatusCodes.Status401Unauthorized)
                {
                    if(context.Response.HasStarted == false)
                    {
                        throw new UnauthorizedException(UnauthorizedMessage, corrId);
                    }
                }
            }
            catch (BadRequestException ex)
            {
                // The exception's own correlation id is used rather than the header value, so it
                // is whatever the thrower passed in.
                var badRequestCorrId = ex.CorrelationId;

                // Bad requests go only to GarralinLogProducer and are not written to _logger.
                GarralinLogProducer.Produce(new GarralinLogDto()
                {
                    BusinessId = ex.BusinessId,
                    TraceId = ex.TraceId,
                    UserId = ex.UserId,
                    CorrelationId = badRequestCorrId,
                    LogKey = nameof(BadRequestException),
                    Message = ex.ExceptionMessage,
                    LogLevel = GarralinLogLevel.Exception,
                    Payload = new ErrorPayload()
                    {
                        CriticalLevel = ex.CriticalLevel,
                        ExceptionCode = ex.ExceptionCode,
                        Data = GetExceptionLogData(ex, ex.Data),
                    },
                });

                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                context.Response.ContentType = "application/json";

                var badRequestResponse = new ExceptionResponse()
                {
                    ExceptionMessage = ex.ExceptionMessage,
                    CorrelationId = badRequestCorrId,
                    ExceptionCode = ex.ExceptionCode,
                    CriticalLevel = ex.CriticalLevel,
                };

                await context.Response.WriteAsJsonAsync(badRequestResponse);
            }
            catch (InternalServerErrorException ex)
            {
                var internalCorrId = ex.CorrelationId;
                // Server errors are written to the local logger as well as to GarralinLogProducer.
                _logger.LogError(ex, "Unhandled exception (CorrelationId: {CorrelationId})", internalCorrId);

                GarralinLogProducer.Produce(new GarralinLogDto()
                {
                    BusinessId = ex.BusinessId,
                    TraceId = ex.TraceId,
                    UserId = ex.UserId,
                    CorrelationId = internalCorrId,
                    LogKey = nameof(InternalServerErrorException),
                    Message = ex.ExceptionMessage,
                    LogLevel = GarralinLogLevel.Exception,
                    Payload = new ErrorPayload()
                    {
                        CriticalLevel = ex.CriticalLevel,
                        ExceptionCode = ex.ExceptionCode,
                        Data = GetExceptionLogData(ex, ex.Data),
                    },
                });

                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                context.Response.ContentType = "application/json";

                // The thrower's message, code and critical level reach the client unchanged.
                var internalResponse = new ExceptionResponse()
                {
                    ExceptionMessage = ex.ExceptionMessage,
                    CorrelationId = internalCorrId,
                    ExceptionCode = ex.ExceptionCode,
                    CriticalLevel = ex.CriticalLevel,
                };

                await context.Response.WriteAsJsonAsync(internalResponse);
            }
            catch (UnauthorizedException ex)
            {
                var unauthorizedCorrId = ex.CorrelationId;
                _logger.LogError(ex, "Unhandled exception (CorrelationId: {CorrelationId})", unauthorizedCorrId);

                GarralinLogProducer.Produce(new GarralinLogDto()
                {
                    BusinessId = ex.BusinessId,
                    TraceId = ex.TraceId,
                    UserId = ex.UserId,
                    CorrelationId = unauthorizedCorrId,
                    LogKey = nameof(UnauthorizedException),
                    Message = ex.ExceptionMessage,
                    LogLevel = GarralinLogLevel.Exception,
                    Payload = new ErrorPayload()
                    {
                        CriticalLevel = ex.CriticalLevel,
                        ExceptionCode = ex.ExceptionCode,
                        Data = GetExceptionLogData(ex, ex.Data),
                    },
                });

                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.ContentType = "application/json";
                // Clears any Content-Length that a downstream 401 may have set, since the JSON
                // body written next would not match it.
                context.Response.ContentLength = null;

                // The exception's own message is not echoed here; the fixed UnauthorizedMessage is
                // sent instead.
                var unauthorizedResponse = new ExceptionResponse()
                {
                    ExceptionMessage = UnauthorizedMessage,
                    CorrelationId = unauthorizedCorrId,
                    ExceptionCode = ex.ExceptionCode,
                    CriticalLevel = ex.CriticalLevel,
                };

                await context.Response.WriteAsJsonAsync(unauthorizedResponse);
            }
            catch (Exception ex)
            {
                // Anything not derived from the three handled types, DomainValidationException
                // included, lands here. It is tagged with the correlation id read from the header
                // or generated for this request.
                _logger.LogError(ex, "Unhandled exception (CorrelationId: {CorrelationId})", corrId);

                // Here ex is typed as Exception, so ex.Data is the base exception's dictionary,
                // not the object that ExceptionBase exposes.
                GarralinLogProducer.Produce(new GarralinLogDto()
                {
                    CorrelationId = corrId,
                    LogKey = nameof(Exception),
                    Message = ex.Message,
                    LogLevel = GarralinLogLevel.Exception,
                    Payload = new ErrorPayload()
                    {
                        CriticalLevel = _CriticalLevel.Five,
                        Data = GetExceptionLogData(ex, ex.Data),
                    },
                });

                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                context.Response.ContentType = "application/json";

                // The raw exception message stays in the logs. The client sees only the generic
                // message, a null code and critical level Five.
                var response500 = new ExceptionResponse()
                {
                    ExceptionMessage = InternalServerErrorMessage,
                    CorrelationId = corrId,
                    ExceptionCode = null,
                    CriticalLevel = _CriticalLevel.Five
                };

                await context.Response.WriteAsJsonAsync(response500);
            }
        }

        private static Guid GetCorrelationId(HttpContext context)
        {
            // Only the first value of x-correlation-id is used, and it must parse as a Guid. For
            // example, a header of "abc" or no header at all yields a freshly generated Guid, so
            // every request still gets an id.
            if (context.Request.Headers.TryGetValue("x-correlation-id", out var headerVal))
            {
                var s = headerVal.FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(s) && Guid.TryParse(s, out var parsed))
                {
                    return parsed;
                }
            }

            return Guid.NewGuid();
        }

        private static object? GetExceptionLogData(Exception exception, object? data)
        {
            // Flattens the failure into an anonymous object for the log payload. It holds the type
            // name and stack trace of the exception and of its direct inner exception, along with
            // the inner message and the caller's data as CustomErrorData. Inner exceptions nested
            // any deeper are not included.
            return new
            {
                ExceptionType = exception.GetType().FullName,
                ExceptionStackTrace = exception.StackTrace,
                InnerExceptionType = exception.InnerException?.GetType().FullName,
                InnerExceptionMessage = exception.InnerException?.Message,
                InnerExceptionStackTrace = exception.InnerException?.StackTrace,
                CustomErrorData = data
            };
        }
    }
}
