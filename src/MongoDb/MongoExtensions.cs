/*
 * Renders MongoDB filters as text, either from an existing filter definition or from a LINQ
 * predicate that is first built into a filter. Both methods look up the serializer for T in the
 * global BSON serializer registry and render with it.
 */
using System.Linq.Expressions;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace Box.Applications.Synk.MongoDb
{
    public static class MongoExtensions
    {
        public static string RenderToString<T>(this FilterDefinition<T> filter)
        {
            var serializerRegistry = BsonSerializer.SerializerRegistry;
            var serializer = serializerRegistry.GetSerializer<T>();
            // Render yields a BsonDocument, and ToString gives its JSON-style form.
            return filter.Render(serializer, serializerRegistry).ToString();
        }
    
        public static string CreateFilter<T>(Expression<Func<T, bool>> expression)
        {
            var filterBuilder = Builders<T>.Filter;
            var filter = filterBuilder.Where(expression);

            var serializerRegistry = BsonSerializer.SerializerRegistry;
            var serializer = serializerRegistry.GetSerializer<T>();
            return filter.Render(serializer, serializerRegistry).ToString();
        }
    }
}
