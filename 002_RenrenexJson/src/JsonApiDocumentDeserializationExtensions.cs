/*
 * Turns HTTP responses with JSON:API payloads into JsonApiDocument objects, and those documents
 * into typed CLR objects. A response that is empty gives null, one with the JSON:API media type is
 * parsed by a dedicated formatter, and any other response becomes a document holding one synthetic
 * error. Typed conversion runs ToObject, then DeserializeToSubset, which maps JSON:API type names
 * to CLR types by walking relationships outward from the first primary resource (InferTypes). It
 * then builds one ObjectSubset per resource, keyed by resource identifier
 * (DeserializeAttributesToSubset), and wires relationship properties between those subsets
 * (ConnectSubsetObjects). The steps must run in that order because each one reads the dictionary
 * the one before it built; ObjectSubsetApplier finally turns subsets into plain objects unless the
 * caller asked for ObjectSubset<T>.
 */
using Renrenex.LanguageExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Renrenex.Json
{
    public static class JsonApiDocumentDeserializationExtensions
    {
        /// <summary>
        ///     Based on: http://jsonapi.org/examples/
        /// </summary>
        public static async Task<JsonApiDocument> ToJsonApiDocumentAsync(this HttpResponseMessage response)
        {
            // A null response, or one with null content, also satisfies this test and gives null.
            // A missing ContentLength counts as 0, so a body with no content type and an unknown
            // length is treated as empty too.
            if (string.IsNullOrEmpty(response?.Content?.Headers?.ContentType?.MediaType) && (response?.Content?.Headers?.ContentLength ?? 0) == 0)
            {
                // empty response
                return null;
            }

            // The comparison is exact and case-sensitive. MediaType carries no parameters, so a
            // charset on the header does not affect the match.
            if (response?.Content?.Headers?.ContentType?.MediaType == "application/vnd.api+json")
            {
                // Only this formatter is offered to ReadAsAsync, so the body is read strictly as a
                // JSON:API document.
                return await response.Content.ReadAsAsync<JsonApiDocument>(new[] { new MicrosoftJsonApiMediaFormatter(new JsonApiSettings()) });
            }

            // 500 errors, HTML pages and so forth
            return new JsonApiDocument
            {
                Errors = new List<Error> { new Error { Id = "unexpected-server-error",
                                                       Status = (int)response.StatusCode,
                                                       Detail = await GetUnexpectedServerErrorDetailsAsync(response) } }
            };
        }

        /// <summary>
        /// Builds a plain-text detail block of four lines: the request method and URI, the status
        /// code and reason phrase, a blank line, then the raw response body. It is only called
        /// after the empty-response check, so Content is non-null here.
        /// </summary>
        private static async Task<string> GetUnexpectedServerErrorDetailsAsync(HttpResponseMessage response)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine($"{response.RequestMessage.Method} {response.RequestMessage.RequestUri}");
            sb.AppendLine($"{response.StatusCode} {response.ReasonPhrase}");
            sb.AppendLine();
            sb.AppendLine(await response.Content.ReadAsStringAsync());

            return sb.ToString();
        }

        /// <summary>
        /// Returns null only when the data section is empty and the target is not a collection. For
        /// example, a target of List&lt;ObjectSubset&lt;Article&gt;&gt; is reduced to
        /// ObjectSubset&lt;Article&gt;, which is then unwrapped to Article, the CLR type used for
        /// the root resource.
        /// </summary>
        private static SingleOrList<IObjectSubset> DeserializeToSubset(JsonApiDocument doc, Type targetType, JsonApiDeserializationSettings settings)
        {
            // Is a subset being requested? (for performance reasons)
            Type singularType = ReflectionHelper.GetSingularType(targetType); // modelType can be an enumerable

            if (singularType.GetTypeInfo().IsGenericType && singularType.GetGenericTypeDefinition() == typeof(ObjectSubset<>))
            {
                // Unwrap the wrapper type
                singularType = singularType.GenericTypeArguments[0];
            }

            // With no primary data, a collection target gets an empty list (constructed with
            // false, i.e. not single) and a single target gets null.
            if (!doc.Data.Any())
            {
                return ReflectionHelper.IsCollection(targetType) ? new SingleOrList<IObjectSubset>(false) : null;
            }

            // Concat primary & included resources
            List<Resource> resources = doc.Data.Concat(doc.Included ?? new List<Resource>()).ToList();

            // Infer the resource types
            Dictionary<string, Type> knownResourceTypeMapping = InferTypes(resources, singularType);

            // Convert
            Dictionary<IResourceIdentifier, IObjectSubset> constructedResources = DeserializeAttributesToSubset(resources, knownResourceTypeMapping, settings);
            // Must run after attribute deserialization, because relationships are wired between
            // the subsets that step stored in constructedResources.
            ConnectSubsetObjects(resources, constructedResources, knownResourceTypeMapping);

            // Return representation depending on the requested type
            if (ReflectionHelper.IsCollection(targetType))
            {
                // Keeps the order of the primary data section; included resources are never
                // returned at the top level.
                SingleOrList<IObjectSubset> returnValue = new SingleOrList<IObjectSubset>(false);
                // Primary resources of unknown types were skipped, so they are left out here.
                doc.Data.Where(constructedResources.ContainsKey).Select(x => constructedResources[x]).ForEach(x => returnValue.Add(x));
                return returnValue;
            }
            else
            {
                // The first primary resource is also the first element InferTypes sees, so its
                // type is always mapped and its subset is always present in the dictionary.
                return new SingleOrList<IObjectSubset>(true, new[] { constructedResources[doc.Data.First()] });
            }
        }

        /// <summary>
        /// A null document, null Errors or an empty Errors list passes without throwing.
        /// </summary>
        public static void ThrowOnErrors(this JsonApiDocument doc)
        {
            if (doc?.Errors?.Any() == true)
                throw new JsonErrorException(doc.Errors);
        }

        public static T ToObject<T>(this JsonApiDocument doc) where T : class, new()
        {
            // The class/new() constraint only restricts T for callers; the actual work is done by
            // the non-generic overload.
            return (T)doc.ToObject(typeof(T));
        }

        public static object ToObject(this JsonApiDocument doc, Type type)
        {
            // Uses default deserialization settings, including the default unknown-resource
            // handling and type converter.
            return doc.ToObject(type, new JsonApiDeserializationSettings());
        }

        public static object ToObject(this JsonApiDocument doc, Type type, JsonApiDeserializationSettings settings)
        {
            // A null document or a document without a data section yields null before any
            // reflection happens.
            if (doc?.Data == null) return null;

            bool isGeneric = type.GetTypeInfo().IsGenericType;
            // Generic collection types other than List<> and SingleOrList<> are rejected up front,
            // before any deserialization work is done.
            if (isGeneric && ReflectionHelper.IsCollection(type) && /* Only Lists and SingleOrList are supported atm. */
                type.GetGenericTypeDefinition() != typeof(List<>) && type.GetGenericTypeDefinition() != typeof(SingleOrList<>))
                throw new InvalidOperationException("Only Lists and SingleOrList are supported for collection classes");

            SingleOrList<IObjectSubset> subset = DeserializeToSubset(doc, type, settings);

            // For an ObjectSubset<T> target the first subset is returned as is, without being
            // applied to a T instance; subset is null here when the data section is empty.
            if (isGeneric && type.GetGenericTypeDefinition() == typeof(ObjectSubset<>))
            {
                // Apply the single subset; an empty data section gives null
                return subset?.First();
            }
            else if (isGeneric && type.GetGenericTypeDefinition() == typeof(SingleOrList<>))
            {
                // When the requested type is exactly SingleOrList<IObjectSubset>, the intermediate
                // result is returned unchanged.
                if (type == subset.GetType()) return subset;

                // Unwrap the values
                if (subset.IsSingle)
                {
                    // Single mode: the requested SingleOrList<> is constructed with the single
                    // flag set and the subset passed as its contents.
                    return Activator.CreateInstance(type, true, subset);
                }
                else
                {
                    // List mode: items are added as IObjectSubset instances and are not converted
                    // to plain objects.
                    System.Collections.IList rv = (System.Collections.IList)Activator.CreateInstance(type, false);
                    foreach (IObjectSubset item in subset) { rv.Add(item); }
                    return rv;
                }
            }
            else if (isGeneric && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                // Apply each but do not return wrapped in an array
                System.Collections.IList returnValue = (System.Collections.IList)Activator.CreateInstance(type);
                // The element type decides the output: List<ObjectSubset<Article>> keeps the
                // subsets, while List<Article> has each one applied to a new Article.
                Type genericType = ReflectionHelper.GetSingularType(type);
                bool returnAsObjectSubset = genericType.GetTypeInfo().IsGenericType && genericType.GetGenericTypeDefinition() == typeof(ObjectSubset<>);
                foreach (IObjectSubset obj in subset)
                {
                    returnValue.Add(returnAsObjectSubset ? obj : ObjectSubsetApplier.ToObject(obj));
                }

                return returnValue;
            }
            else
            {
                // Single object
                IObjectSubset first = subset?.FirstOrDefault();
                // For a plain class target, only the first primary resource is applied; an empty
                // data section gives null.
                return first == null ? null : ObjectSubsetApplier.ToObject(first);
            }
        }

        /// <summary>
        /// Breadth-first walk that starts from the first resource (the first primary one) mapped to
        /// rootType. Each relationship whose first link names a type not yet mapped is resolved
        /// through the same-named property, matched ignoring case. Once a type name is mapped it is
        /// never remapped, so the first property reached wins. Types reachable only from unmapped
        /// resources stay unknown.
        /// </summary>
        private static Dictionary<string, Type> InferTypes(List<Resource> resources, Type rootType)
        {
            // Type names are matched ignoring case, so "People" and "people" share one entry.
            Dictionary<string, Type> recognizedResourceTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

            // Extract the root resource
            Resource rootResource = resources.First();
            recognizedResourceTypes.Add(rootResource.Type, rootType);

            // Now traverse the relationships
            Queue<Tuple<string, Type>> resourceTypesToProcess = new Queue<Tuple<string, Type>>();
            resourceTypesToProcess.Enqueue(Tuple.Create(rootResource.Type, rootType));

            while (resourceTypesToProcess.Any())
            {
                // Each queue entry pairs a JSON:API type name with the CLR type chosen for it;
                // every resource with that name, not just the first, contributes relationships.
                var t = resourceTypesToProcess.Dequeue();
                string currentResourceType = t.Item1;
                Type generatedType = t.Item2;

                //Incoming relationships
                var incomingRelationships = from r in resources
                                            where string.Equals(r.Type, currentResourceType, StringComparison.OrdinalIgnoreCase)
                                            where r.Relationships != null
                                            from relationship in r.Relationships.GroupBy(x => x.Key)
                                            let distinctRelationship = relationship.FirstOrDefault()
                                            select distinctRelationship;

                foreach (var relationship in incomingRelationships)
                {
                    // Infer the type from the JSON API type information on the resource links contained in the relationship
                    string resourceType = relationship.Value.Data?.FirstOrDefault()?.Type;
                    if (resourceType == null || recognizedResourceTypes.ContainsKey(resourceType))
                    {
                        continue;
                    }

                    // Find the relationship path from the current type to the target type of the relationship.
                    PropertyInfo property = generatedType.GetRuntimeProperties().FirstOrDefault(x => string.Equals(x.Name, relationship.Key, StringComparison.OrdinalIgnoreCase));
                    if (property == null)
                    {
                        // Invalid or erroneous response payload
                        continue;
                    }

                    // Collection properties are reduced to their element type, so List<Comment>
                    // maps "comments" to Comment.
                    Type genericTypeToInfer = ReflectionHelper.GetSingularType(property.PropertyType);
                    var currentRelationshipResourceType = relationship.Value.Data.First().Type;
                    recognizedResourceTypes.Add(currentRelationshipResourceType, genericTypeToInfer);
                    resourceTypesToProcess.Enqueue(Tuple.Create(currentRelationshipResourceType, genericTypeToInfer));
                }
            }

            return recognizedResourceTypes;
        }

        private static Dictionary<IResourceIdentifier, IObjectSubset> DeserializeAttributesToSubset(List<Resource> resources, Dictionary<string, Type> knownResourceTypeMapping,
                                                                                                    JsonApiDeserializationSettings settings)
        {
            // ToDictionary throws if two resources across data and included share an identifier
            // under ResourceIdentifierComparer. The index marks which linked resources exist in
            // the document.
            var includedResourceIndex = resources.ToDictionary(x => (IResourceIdentifier)x, ResourceIdentifierComparer.Default);
            var constructedSubsets = new Dictionary<IResourceIdentifier, IObjectSubset>(ResourceIdentifierComparer.Default);

            foreach (var resource in resources)
            {
                // Depending on settings, resources whose type InferTypes could not map either
                // raise UnknownResourceTypeException or are left out of the result.
                if (!knownResourceTypeMapping.ContainsKey(resource.Type))
                {
                    // Resource not recognized...?
                    if (settings.UnknownResourceHandling == UnknownResourceTypeHandling.Throw)
                        throw new UnknownResourceTypeException();

                    continue;
                }

                if (constructedSubsets.ContainsKey(resource))
                {
                    // Ignore resources we've already created
                    continue;
                }

                Type resourceType = knownResourceTypeMapping[resource.Type];

                // Create the subset representation
                Type resourceGenericWrapperType = typeof(ObjectSubset<>).MakeGenericType(resourceType);
                IObjectSubset subset = (IObjectSubset)Activator.CreateInstance(resourceGenericWrapperType);

                // Apply the 'id' attribute first
                PropertyInfo idProperty = ResourceHelper.GetIdProperty(resourceType);
                // The id is applied only when the CLR type has an id property and the resource
                // carries an id; it goes through the converter, so a string id such as "42" can
                // land in an int property.
                if (idProperty != null && resource.Id != null)
                    subset.SetAttribute(idProperty.Name, ConvertWithPropertyContext(settings.TypeConverter, resource.Id, idProperty.PropertyType, idProperty.Name));

                // Apply the remaining attributes
                foreach (var attribute in resource.Attributes ?? new Dictionary<string, object>())
                {
                    // Attributes with no matching property, ignoring case, are dropped silently.
                    // The value is stored under the payload key, not the property name.
                    PropertyInfo property = ReflectionHelper.GetRunTimePropertyCaseInsensitive(subset.FullType, attribute.Key);
                    if (property != null)
                    {
                        // Null attribute values are stored as null without calling the converter.
                        subset.SetAttribute(attribute.Key, attribute.Value == null ? null : ConvertWithPropertyContext(settings.TypeConverter, attribute.Value, property.PropertyType, attribute.Key));
                    }
                }

                // Build resource (relationship) links
                foreach (var relationship in resource.Relationships ?? new Dictionary<string, Relationship>())
                {
                    // No data means unassigned relationship
                    if (relationship.Value.Data == null || !relationship.Value.Data.Any())
                        continue;

                    if (relationship.Value.Data.IsSingle)
                    {
                        // We may have a *Id property we can assign the value to
                        ResourceIdentifier rl = relationship.Value.Data.FirstOrDefault();
                        // For example, a single-valued "author" relationship with link id "9" also
                        // fills an AuthorId property, matched ignoring case, with "9" converted to
                        // that property's type.
                        PropertyInfo idResourceProperty = ReflectionHelper.GetRunTimePropertyCaseInsensitive(subset.FullType, relationship.Key + "Id");
                        if (idResourceProperty != null)
                            subset.SetAttribute(idResourceProperty.Name, ConvertWithPropertyContext(settings.TypeConverter, rl.Id, idResourceProperty.PropertyType, idResourceProperty.Name));
                    }

                    // Links to resources that are absent from data and included get stub subsets
                    // holding only an id, so ConnectSubsetObjects can still attach them.
                    foreach (var resourceLink in relationship.Value.Data)
                    {
                        if (resourceLink == null)
                            continue;
                        else if (includedResourceIndex.ContainsKey(resourceLink))
                            continue; // Included resources are materialized by the outer loop

                        // A resource linked from several places gets only one stub.
                        if (constructedSubsets.ContainsKey(resourceLink))
                            continue; // Avoid infinite recursions on self-references

                        // Resource hasn't been materialized. A link to a type that maps to no CLR
                        // type, such as one under a key the model lacks, is handled like an unknown
                        // resource above.
                        if (!knownResourceTypeMapping.TryGetValue(resourceLink.Type, out Type relationshipType))
                        {
                            if (settings.UnknownResourceHandling == UnknownResourceTypeHandling.Throw)
                                throw new UnknownResourceTypeException();

                            continue;
                        }

                        // Create the subset representation
                        Type linkedResourceGenericWrapperType = typeof(ObjectSubset<>).MakeGenericType(relationshipType);
                        IObjectSubset resourceSubset = (IObjectSubset)Activator.CreateInstance(linkedResourceGenericWrapperType);

                        // Apply the 'id' attribute since this resource is referenced in the document
                        PropertyInfo idRelationshipProperty = ResourceHelper.GetIdProperty(relationshipType);
                        if (idRelationshipProperty != null)
                            resourceSubset.SetAttribute(idRelationshipProperty.Name, ConvertWithPropertyContext(settings.TypeConverter, resourceLink.Id, idRelationshipProperty.PropertyType, idRelationshipProperty.Name));

                        // Stubs are stored under the link identifier, the same key
                        // ConnectSubsetObjects later looks up.
                        constructedSubsets.Add(resourceLink, resourceSubset);
                    }
                }

                // Meta is copied into a new case-insensitive dictionary; null or empty meta
                // becomes null rather than an empty dictionary.
                subset.Meta = resource.Meta?.Count > 0 ? new Dictionary<string, object>(resource.Meta, StringComparer.OrdinalIgnoreCase) : null;
                // Stored under the resource itself; ResourceIdentifierComparer lets a relationship
                // link later find this entry.
                constructedSubsets.Add(resource, subset); // Save as materialized
            }

            return constructedSubsets;
        }

        /// <summary>
        /// Converts a value and, on failure, rethrows the <see cref="JsonException"/> using a message
        /// that names the payload property — so callers see
        /// <c>Property 'phone': The JSON value could not be converted to System.String</c> instead
        /// of a bare message naming only the problematic value.
        /// </summary>
        private static object ConvertWithPropertyContext(ITypeConverter converter, object value, Type targetType, string propertyName)
        {
            // Only JsonException is rewrapped, keeping the original as the inner exception; any
            // other converter exception propagates unchanged.
            try
            {
                return converter.Convert(value, targetType);
            }
            catch (JsonException ex)
            {
                throw new JsonException($"Property '{propertyName}': {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Runs after every subset exists, so each relationship can refer to any materialized
        /// resource regardless of the order resources appear in the document. Resources that were
        /// skipped as unknown are never wired.
        /// </summary>
        private static void ConnectSubsetObjects(List<Resource> resources, Dictionary<IResourceIdentifier, IObjectSubset> constructedSubsets, Dictionary<string, Type> knownResourceTypeMapping)
        {
            var resourceLinkageResources = (from r in resources
                                            where r.Relationships != null
                                            where constructedSubsets.ContainsKey(r)
                                            select r);

            foreach (var resource in resourceLinkageResources)
            {
                foreach (var relationship in resource.Relationships)
                {
                    string resourceName = relationship.Key;
                    Relationship subresource = relationship.Value;

                    IObjectSubset subsetItem = constructedSubsets[resource];
                    // Relationships with no matching property, ignoring case, are ignored, so
                    // unknown links in the payload do not fail deserialization.
                    PropertyInfo resourceProperty = ReflectionHelper.GetRunTimePropertyCaseInsensitive(subsetItem.FullType, resourceName);

                    if (resourceProperty == null)
                    {
                        // Cannot wire it up...
                        continue;
                    }

                    // The property type, not the payload shape, decides between list and single
                    // assignment.
                    if (ReflectionHelper.IsCollection(resourceProperty.PropertyType))
                    {
                        // OneToMany
                        if (subresource.Data == null)
                        {
                            // Relationship without data (e.g. links only)
                            continue;
                        }

                        // Links whose targets were never materialized, such as those of unknown
                        // types, are dropped, so the list can be shorter than the payload's data
                        // array.
                        var subResources = subresource.Data.Where(constructedSubsets.ContainsKey).Select(resourceLink => constructedSubsets[resourceLink]).ToList();
                        SingleOrList<IObjectSubset> subSubsets = new SingleOrList<IObjectSubset>(false, subResources);

                        // The wrapper is flattened to a plain list before being handed to the
                        // subset.
                        subsetItem.SetRelationshipList(resourceName, subSubsets.ToList());
                    }
                    else
                    {
                        // One-way resource linkage
                        if (subresource.Data?.FirstOrDefault() == null)
                        {
                            // Null data, empty data or a null first link explicitly sets the
                            // relationship to null rather than leaving it unassigned.
                            subsetItem.SetRelationship(resourceName, null, one2one: true);
                        }
                        else
                        {
                            // For a single-valued property only the first link is used, even if
                            // the payload lists several.
                            var l = subresource.Data.First();
                            if (constructedSubsets.ContainsKey(l))
                            {
                                // Use the resource that is included in the data/included section
                                IObjectSubset materializedSubset = constructedSubsets[l];
                                subsetItem.SetRelationship(resourceName, materializedSubset, one2one: true);
                            }
                            else
                            {
                                // Generate a stub from the linked data so the full type hierarchy is preserved.
                                Type linkedResourceType = knownResourceTypeMapping[l.Type];
                                Type linkedResourceGenericWrapperType = typeof(ObjectSubset<>).MakeGenericType(linkedResourceType);
                                IObjectSubset resourceSubset = (IObjectSubset)Activator.CreateInstance(linkedResourceGenericWrapperType);
                                // This stub carries neither an id nor attributes; only its CLR
                                // type comes from the inferred mapping.
                                subsetItem.SetRelationship(resourceName, resourceSubset, one2one: true);
                            }
                        }
                    }
                }
            }
        }
    }
}
