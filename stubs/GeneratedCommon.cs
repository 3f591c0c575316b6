// Stand-in for the outside library GeneratedCommon: serialization (handing on to System.Text.Json),
// task continuations, identity, repository dependency and the API client base.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GeneratedCommon.Serialization
{
    public interface ISerializerFactory
    {
        string SerializeToString<T>(T value);
        T DeserializeFromString<T>(string text);
    }
}

namespace GeneratedCommon.Serialization.Json
{
    /// <summary>
    /// Enums are written by name; a polymorphic type's discriminator may stand anywhere in its object.
    /// </summary>
    public class JsonSerializerFactory : ISerializerFactory
    {
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            AllowOutOfOrderMetadataProperties = true,
            Converters = { new JsonStringEnumConverter() },
        };

        public string SerializeToString<T>(T value) => JsonSerializer.Serialize(value, Options);

        public T DeserializeFromString<T>(string text) => JsonSerializer.Deserialize<T>(text, Options);
    }
}

namespace GeneratedCommon.Tasks
{
    /// <summary>The value of a notification that carries nothing.</summary>
    public sealed class Null
    {
    }

    /// <summary>Continuations that run only on success; a fault or a cancellation passes through.</summary>
    public static class TaskExtensions
    {
        public static async Task OnSuccessWithTask<T>(this Task<T> task, Func<T, Task> next) => await next(await task);

        public static async Task OnSuccess<T>(this Task<T> task, Action<T> action) => action(await task);

        public static async Task OnSuccess(this Task task, Action action)
        {
            await task;
            action();
        }
    }
}

namespace GeneratedCommon.Repository
{
    public struct Identity
    {
        public Identity(int value)
        {
            Value = value;
        }

        public int Value { get; }

        public static implicit operator Identity(int value) => new Identity(value);
    }
}

namespace GeneratedCommon.Dependency
{
    /// <summary>An object whose references to a repository are resolved after it is created or loaded.</summary>
    public interface IRepositoryDependent<TRepository>
    {
        void SetRepository(TRepository repository);
    }

    public static class DependencyExtensions
    {
        public static void SetRepository<T, TRepository>(this IEnumerable<T> items, TRepository repository)
            where T : IRepositoryDependent<TRepository>
        {
            foreach (var item in items) item?.SetRepository(repository);
        }
    }
}

namespace GeneratedCommon.Api
{
    public abstract class ApiClientBase
    {
        /// <summary>Sends a request body (JSON, or null) to a path and returns the response body.</summary>
        public abstract Task<string> SendAsync(string path, string body, CancellationToken ct);
    }
}

// Namespaces of the outside libraries that the game imports but from which it calls nothing.
namespace GeneratedCommon { }
namespace OcCommon.Sync { }
namespace OcCommon.Numerics { }
namespace OcCommon.Semantics { }
namespace BrateVo.Bcl { }
namespace BrateVo.Bcl.Collections { }
