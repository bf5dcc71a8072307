/*
 * Reads and writes ObjectSubset<T> and ObjectSubsetPatch<T>, which are objects holding only some
 * of T's attributes and relationships. ReadJson loads the JSON object and builds a blueprint of T.
 * It then routes each property to an attribute or a relationship, recursing through the serializer
 * for nested subsets and reading $modify/$add/$remove objects for collection relationships of
 * patches. Nested values are read through fresh readers over their tokens, and these readers copy
 * the outer reader's parsing settings. WriteJson flattens a subset into an ordered,
 * case-insensitive dictionary and serializes that, so keys come out in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using Renrenex.LanguageExtensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renrenex.Json
{
    public class ApplicationJsonObjectSubsetConverter : JsonConverter
    {
        /// <summary>
        /// Matches only closed generics of the two subset types, so ObjectSubset&lt;Order&gt; is
        /// handled but a plain Order is not.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType.GetTypeInfo().IsGenericType
                   && objectType.GetGenericTypeDefinition().IsIn(typeof(ObjectSubset<>), typeof(ObjectSubsetPatch<>));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                                        JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;

            var rv = Activator.CreateInstance(objectType) as IObjectSubset;
            // Loading the object moves the outer reader past it, so every nested value below is
            // read through a reader over the loaded token instead.
            var jo = JObject.Load(reader);

            var fullType = objectType.GetGenericArguments()[0];
            var bp = new BlueprintBuilder(new ResourceBlueprintStategy()).GenerateBlueprint(fullType, new string[0]);
            // Properties that are neither attributes nor relationships in T's blueprint are
            // dropped without error.
            foreach (var p in jo.Properties())
                if (bp.AllAttributes.Contains(p.Name))
                {
                    // The CLR property is found ignoring case, and its declared name is what the
                    // subset stores, so a JSON key customerName is kept as CustomerName.
                    var pi = fullType.GetProperty(p.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    using (var or = CopyReaderForObject(reader, p.Value))
                    {
                        var attrValue = serializer.Deserialize(or, pi?.PropertyType);
                        rv?.SetAttribute(pi?.Name, attrValue);
                    }
                }
                else if (bp.AllRelationships.ContainsKey(p.Name))
                {
                    DeserializeRelationshipProperty(p, fullType, rv, reader, serializer);
                }

            return rv;
        }

        private static void DeserializeRelationshipProperty(JProperty p, Type fullType, IObjectSubset rv,
                                                            JsonReader reader, JsonSerializer serializer)
        {
            var pi = fullType.GetProperty(p.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            var propertyType = pi?.PropertyType;
            // A property whose singular type equals its own type is treated as one related object;
            // any other type is treated as a collection of that singular type.
            var childSingularType = ReflectionHelper.GetSingularType(propertyType);

            if (childSingularType == propertyType)
            {
                // singular relationship
                var childObjectSubsetType = typeof(ObjectSubset<>).MakeGenericType(childSingularType);
                using (var or = CopyReaderForObject(reader, p.Value))
                {
                    // Deserializing as ObjectSubset<child> goes back through the serializer, which
                    // reaches this converter again when it is registered, as in the application
                    // settings, so nested objects are read recursively.
                    var relationshipValue = serializer.Deserialize(or, childObjectSubsetType);
                    rv?.SetRelationship(pi?.Name, (IObjectSubset) relationshipValue);
                }
            }
            else if (p.Value.Type == JTokenType.Array)
            {
                // relationship collection
                var childObjectSubsetType = typeof(ObjectSubset<>).MakeGenericType(childSingularType);
                var singularListType = typeof(List<>).MakeGenericType(childObjectSubsetType);
                using (var or = CopyReaderForObject(reader, p.Value))
                {
                    var relationshipValue = serializer.Deserialize(or, singularListType);
                    rv?.SetRelationshipList(pi?.Name, (IEnumerable<IObjectSubset>) relationshipValue);
                }
            }
            else if (p.Value.Type == JTokenType.Object)
            {
                // relationship patch
                if (rv is IObjectSubsetPatch patchRv)
                {
                    patchRv.RelationshipPatches[pi?.Name] = DeserializeRelationshipPatch(p.Value as JObject, childSingularType, reader, serializer);
                    rv.AllRelationships.Add(pi?.Name);
                }
            }
        }

        /// <summary>
        /// Builds a RelationshipPatch from an object such as {"$add":[{...}],"$remove":[3,"x7"]}.
        /// Missing keys leave the matching list empty and other keys are ignored, and the $modify
        /// and $add items are read as plain ObjectSubset entries, not patches.
        /// </summary>
        private static RelationshipPatch DeserializeRelationshipPatch(JObject patchObj, Type childSingularType, JsonReader reader, JsonSerializer serializer)
        {
            var rv = new RelationshipPatch();

            var childObjectSubsetType = typeof(ObjectSubset<>).MakeGenericType(childSingularType);
            var singularListType = typeof(List<>).MakeGenericType(childObjectSubsetType);

            if (patchObj.TryGetValue("$modify", out JToken modify))
            {
                using (var or = CopyReaderForObject(reader, modify))
                {
                    var relationshipValue = serializer.Deserialize(or, singularListType);
                    rv.Modify.AddRange((IEnumerable<IObjectSubset>) relationshipValue);
                }
            }

            if (patchObj.TryGetValue("$add", out JToken add))
            {
                using (var or = CopyReaderForObject(reader, add))
                {
                    var relationshipValue = serializer.Deserialize(or, singularListType);
                    rv.Add.AddRange((IEnumerable<IObjectSubset>) relationshipValue);
                }
            }

            if (patchObj.TryGetValue("$remove", out JToken remove))
            {
                // Remove ids keep their JSON kind: a string stays a string, an integer becomes a
                // long, and any other token, such as a float or object, is stored as its JSON
                // text; [5,"a1"] gives 5L and "a1".
                foreach (var jt in remove)
                {
                    if (jt.Type == JTokenType.String) rv.Remove.Add(jt.Value<string>());
                    else if (jt.Type == JTokenType.Integer) rv.Remove.Add(jt.Value<long>());
                    else rv.Remove.Add(jt.ToString());
                }
            }

            return rv;
        }

        /// <summary>
        /// Returns a reader over an already loaded token that parses dates, floats and
        /// culture-dependent values as the outer reader would, with the same depth limit; callers
        /// own and dispose it.
        /// </summary>
        private static JsonReader CopyReaderForObject(JsonReader reader, JToken jToken)
        {
            JsonReader objectReader = jToken.CreateReader();
            objectReader.Culture = reader.Culture;
            objectReader.DateFormatString = reader.DateFormatString;
            objectReader.DateParseHandling = reader.DateParseHandling;
            objectReader.DateTimeZoneHandling = reader.DateTimeZoneHandling;
            objectReader.FloatParseHandling = reader.FloatParseHandling;
            objectReader.MaxDepth = reader.MaxDepth;
            objectReader.SupportMultipleContent = reader.SupportMultipleContent;
            return objectReader;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            var objectSubset = value as IObjectSubset;
            var serializerProxyObject = GetSerializerProxyObject(objectSubset);

            serializer.Serialize(writer, serializerProxyObject);
        }

        private static OrderedDictionary GetSerializerProxyObject(IObjectSubset subset)
        {
            // Keys compare ignoring case, so a later entry whose key differs only in case replaces
            // the earlier value in its original position; the extra slot is for Meta.
            var output = new OrderedDictionary(subset.Attributes.Count + subset.Relationships.Count + 1, StringComparer.OrdinalIgnoreCase);

            var idPropertyName = ResourceHelper.GetIdProperty(subset.FullType).Name;
            if (subset.Attributes.ContainsKey(idPropertyName))
                output[idPropertyName] = subset.Attributes[idPropertyName];

            // The id attribute, if present, goes first, followed by the other attributes in key
            // order, then relationships, then relationship patches, then Meta when non-empty;
            // attributes {Name, Id, Code} with id Id come out as Id, Code, Name.
            foreach (var s in subset.Attributes.Where(x => !StringComparer.OrdinalIgnoreCase.Equals(x.Key, idPropertyName))
                                    .OrderBy(x => x.Key))
            {
                output[s.Key] = s.Value;
            }

            foreach (var r in subset.Relationships.OrderBy(x => x.Key))
            {
                output[r.Key] = r.Value;
            }

            if (subset is IObjectSubsetPatch subsetPatch)
            {
                foreach (var r in subsetPatch.RelationshipPatches.OrderBy(x => x.Key))
                {
                    var relPatch = new OrderedDictionary();
                    // Empty patch operations are left out, so a patch with only removals writes
                    // just $remove.
                    if (r.Value.Modify.Any()) relPatch["$modify"] = r.Value.Modify;
                    if (r.Value.Add.Any()) relPatch["$add"] = r.Value.Add;
                    if (r.Value.Remove.Any()) relPatch["$remove"] = r.Value.Remove;
                    output[r.Key] = relPatch;
                }
            }

            if (subset.Meta?.Any() == true)
            {
                output["Meta"] = subset.Meta;
            }

            return output;
        }
    }
}
