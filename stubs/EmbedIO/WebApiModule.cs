// Stand-in for the EmbedIO library (not served here): a Web API module mapping controller methods onto ASP.NET Core routes.
using System.Reflection;
using System.Text.Json;
using EmbedIO.Routing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace EmbedIO.WebApi;

public class WebApiModule
{
    private readonly List<Type> _controllers = new();

    public WebApiModule WithController<T>()
        where T : WebApiController, new()
    {
        _controllers.Add(typeof(T));
        return this;
    }

    internal void Map(IEndpointRouteBuilder app, string baseRoute)
    {
        foreach (var type in _controllers)
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                foreach (var route in method.GetCustomAttributes<RouteAttribute>())
                {
                    var path = baseRoute.TrimEnd('/') + "/" + route.Route.TrimStart('/');
                    RequestDelegate handler = ctx => Handle(ctx, type, method);
                    if (route.Verb == HttpVerbs.Any)
                        app.Map(path, handler);
                    else
                        app.MapMethods(path, new[] { route.Verb.ToString().ToUpperInvariant() }, handler);
                }
    }

    private static async Task Handle(HttpContext ctx, Type type, MethodInfo method)
    {
        var parameters = method.GetParameters();
        var args = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            // In this stub, every parameter without JsonData gets its default value or null,
            // whereas EmbedIO binds such parameters to route parameters of the same name.
            if (p.GetCustomAttribute<JsonDataAttribute>() == null)
                args[i] = p.HasDefaultValue ? p.DefaultValue : null; // Invoke turns null into a value type's default
            else
            {
                try { args[i] = await JsonSerializer.DeserializeAsync(ctx.Request.Body, p.ParameterType, JsonSerializerOptions.Web); }
                catch (JsonException) { ctx.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
            }
        }

        object result;
        try
        {
            result = method.Invoke(Activator.CreateInstance(type), BindingFlags.DoNotWrapExceptions, null, args, null);
            if (result is Task task)
            {
                await task;
                result = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
            }
        }
        catch (HttpException ex)
        {
            ctx.Response.StatusCode = ex.StatusCode;
            return;
        }
        catch (Exception)
        {
            ctx.Response.StatusCode = StatusCodes.Status500InternalServerError;
            return;
        }

        if (method.ReturnType == typeof(void) || method.ReturnType == typeof(Task))
            return;
        ctx.Response.ContentType = "application/json";
        await JsonSerializer.SerializeAsync(ctx.Response.Body, result, result?.GetType() ?? typeof(object), JsonSerializerOptions.Web);
    }
}
