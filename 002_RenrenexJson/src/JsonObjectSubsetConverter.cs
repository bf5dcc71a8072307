using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrenex.Json
{
	// dev note: out of the box, the JSON serializer will only serialize
	// the declared type rather than runtime type, unless polymorphic
	// configuration specified. In the case of object, it can't do 
	// static resolution and hence excludes all props if declared
	// type is object. To avoid this, implemented a JsonConverter.
	public class JsonObjectSubsetConverter : JsonConverter<IObjectSubset>
	{
		public override bool CanConvert(Type typeToConvert) =>
			(typeToConvert.GetTypeInfo().IsGenericType &&
				typeToConvert.GetGenericTypeDefinition().IsIn(typeof(ObjectSubset<>), typeof(ObjectSubsetPatch<>))) ||
				typeToConvert == typeof(IObjectSubset);

		public override IObjectSubset Read(
			ref Utf8JsonReader reader,
			Type typeToConvert,
			JsonSerializerOptions options)
		{
			if (reader.TokenType == JsonTokenType.Null)
				return null;

			// IObjectSubset itself names no resource type to build, so it can only be written
			if (typeToConvert.IsInterface)
				throw new NotSupportedException($"Deserialization of {typeToConvert} is not supported.");

			// create instance
			var rv = Activator.CreateInstance(typeToConvert) as IObjectSubset;

			// parse into element
			using var document = JsonDocument.ParseValue(ref reader);
			var element = document.RootElement;

			// parse the attributes
			var fullType = typeToConvert.GetGenericArguments()[0];
			var blueprint = new BlueprintBuilder(new ResourceBlueprintStategy()).GenerateBlueprint(fullType, Array.Empty<string>(), false);
			if (element.TryGetProperty("attributes", out var attributes))
			{
				DeserializeProperties(
					attributes, fullType, blueprint, rv, options, true);

				if (element.TryGetProperty("relationships", out var relationships))
					DeserializeProperties(
						relationships, fullType, blueprint, rv, options, false);
			}
			else
			{
				DeserializeProperties(
					element, fullType, blueprint, rv, options, null);
			}

			return rv;
		}

		private static void DeserializeProperties(JsonElement element, Type fullType, Blueprint blueprint, IObjectSubset rv, JsonSerializerOptions options, bool? attributesOnly)
		{
			foreach (var property in element.EnumerateObject())
			{
				if (attributesOnly != false && blueprint.AllAttributes.Contains(property.Name))
				{
					var propInfo = fullType.GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
					var value = JsonSerializer.Deserialize(property.Value.GetRawText(), propInfo?.PropertyType, options);
					rv?.SetAttribute(propInfo?.Name, value);
				}
				else if (attributesOnly != true && blueprint.AllRelationships.ContainsKey(property.Name))
					DeserializeRelationshipProperty(property, fullType, rv, options);
			}
		}

		private static void DeserializeRelationshipProperty(JsonProperty property, Type fullType, IObjectSubset rv, JsonSerializerOptions options)
		{
			var propInfo = fullType.GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
			var propType = propInfo?.PropertyType;
			var singularType = ReflectionHelper.GetSingularType(propType);

			// if not multiple type
			if (propType == singularType)
			{
				var objectSubsetType = typeof(ObjectSubset<>).MakeGenericType(singularType);
				var value = JsonSerializer.Deserialize(property.Value.GetRawText(), objectSubsetType, options);
				rv?.SetRelationship(propInfo?.Name, (IObjectSubset)value);
			}
			// else if is JSON array, deserialize same way
			else if (property.Value.ValueKind == JsonValueKind.Array)
			{
				var objectSubsetType = typeof(ObjectSubset<>).MakeGenericType(singularType);
				var listTypeOfObjectSubset = typeof(List<>).MakeGenericType(objectSubsetType);
				var value = (IEnumerable)JsonSerializer.Deserialize(property.Value.GetRawText(), listTypeOfObjectSubset, options);
				rv?.SetRelationshipList(propInfo?.Name, (IEnumerable<IObjectSubset>)value);
			}
			// else, if relationship patch
			else if (property.Value.ValueKind == JsonValueKind.Object)
			{
				if (rv is IObjectSubsetPatch subsetPatch)
				{
					subsetPatch.RelationshipPatches[propInfo?.Name] = DeserializeRelationshipPatch(property.Value, singularType, options);
					rv.AllRelationships.Add(propInfo?.Name);
				}
			}
		}

		private static RelationshipPatch DeserializeRelationshipPatch(JsonElement element, Type childSingularType, JsonSerializerOptions options)
		{
			var rv = new RelationshipPatch();

			var objectSubsetType = typeof(ObjectSubset<>).MakeGenericType(childSingularType);
			var listTypeOfObjectSubset = typeof(List<>).MakeGenericType(objectSubsetType);

			if (element.TryGetProperty("$modify", out var modifyElement))
			{
				var value = (IEnumerable<IObjectSubset>)JsonSerializer.Deserialize(modifyElement.GetRawText(), listTypeOfObjectSubset, options);
				rv.Modify.AddRange(value);
			}

			if (element.TryGetProperty("$add", out var addElement))
			{
				var value = (IEnumerable<IObjectSubset>)JsonSerializer.Deserialize(addElement.GetRawText(), listTypeOfObjectSubset, options);
				rv.Add.AddRange(value);
			}

			if (element.TryGetProperty("$remove", out var removeElement))
				foreach (var item in removeElement.EnumerateArray())
				{
					if (item.ValueKind == JsonValueKind.String)
						rv.Remove.Add(item.GetString());
					// note: for well managed code, typically could just do $remove.GetInt64()
					// to cover both (including invalid typed values), but this doesn't fail
					// on invalid values. So rather, we need to explicitly set them as the
					// appropriate type otherwise won't match.
					else if (item.TryGetInt64(out long longValue))
						rv.Remove.Add(longValue);
					// other JSON types are not allowed. they will fail when attempted to match
					// against the patched object.
					else
						rv.Remove.Add(item.GetRawText());
				}

			return rv;
		}

		public override void Write(
			Utf8JsonWriter writer,
			IObjectSubset value,
			JsonSerializerOptions options)
		{
			if (value == null)
			{
				writer.WriteNullValue();
				return;
			}

			var orderedDictionary = GetSerializerProxyObject(value);

			JsonSerializer.Serialize(writer, orderedDictionary, options);
		}

		private static OrderedDictionary GetSerializerProxyObject(IObjectSubset subset)
		{
			// Preallocate the ordered dictionary to a size that will
			// minimize copying of entries to a larger dictionary (grow)
			var rv = new OrderedDictionary(subset.Attributes.Count + subset.Relationships.Count + 1, StringComparer.OrdinalIgnoreCase);

			// dynamically create in order to support all attributes
			// standard .NET class serialization not support this
			// We create an ordered dictionary use its ordering and
			// fastest lookup and retrieval (compared to say KeyedCollection)
			var jsonNamingPolicy = JsonNamingPolicy.CamelCase;

			// add id first, using preferred conventions
			var idProperty = ResourceHelper.GetIdProperty(subset.FullType);
			if (idProperty != null && subset.Attributes.TryGetValue(idProperty.Name, out var idValue))
				rv[jsonNamingPolicy.ConvertName(idProperty.Name)] = idValue;

			// add remaining attributes followed by relationships, ordered alphabetically
			foreach (var attribute in subset.Attributes
				.Where(x => !StringComparer.OrdinalIgnoreCase.Equals(x.Key, idProperty?.Name))
				.OrderBy(x => x.Key))
				rv[jsonNamingPolicy.ConvertName(attribute.Key)] = attribute.Value;

			// add relationships
			foreach (var relationship in subset.Relationships.OrderBy(x => x.Key))
				rv[jsonNamingPolicy.ConvertName(relationship.Key)] = relationship.Value;

			// add the relationship patches
			if (subset is IObjectSubsetPatch subsetPatch)
				foreach (var relationshipPatch in subsetPatch.RelationshipPatches.OrderBy(x => x.Key))
				{
					var relationshipPatchSerialized = new OrderedDictionary();
					if (relationshipPatch.Value.Modify.Any())
						relationshipPatchSerialized["$modify"] = relationshipPatch.Value.Modify;
					if (relationshipPatch.Value.Add.Any())
						relationshipPatchSerialized["$add"] = relationshipPatch.Value.Add;
					if (relationshipPatch.Value.Remove.Any())
						relationshipPatchSerialized["$remove"] = relationshipPatch.Value.Remove;

					rv[jsonNamingPolicy.ConvertName(relationshipPatch.Key)] = relationshipPatchSerialized;
				}

			// add the meta
			if (subset.Meta?.Any() == true)
				rv["Meta"] = subset.Meta;

			return rv;
		}
	}
}
