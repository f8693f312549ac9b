/*
 * Stands in for the outside library `Pine`: JSON for choice types. A case is written as
 * {"CaseName":[arg0, arg1, ...]} with the arguments of its primary constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pine.Json;

/// <summary>
/// Converts abstract types whose nested types derive from them (choice types). The case name is
/// never renamed; the arguments use the same options and the constructor parameters' types.
/// </summary>
public class JsonConverterForChoiceType : JsonConverterFactory
{
    /// <summary>The cases of a choice type: nested types deriving from it, keyed by name.</summary>
    static IReadOnlyDictionary<string, Type> CasesOf(Type choiceType) =>
        choiceType.GetNestedTypes()
        .Where(nested => !nested.IsGenericTypeDefinition || nested.GetGenericArguments().Length == choiceType.GetGenericArguments().Length)
        .Select(nested => nested.IsGenericTypeDefinition ? nested.MakeGenericType(choiceType.GetGenericArguments()) : nested)
        .Where(nested => nested.IsSubclassOf(choiceType))
        .ToDictionary(nested => nested.Name);

    /// <inheritdoc/>
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert.IsAbstract && !typeToConvert.IsInterface && CasesOf(typeToConvert).Count > 0;

    /// <inheritdoc/>
    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter?)Activator.CreateInstance(
            typeof(ChoiceTypeConverter<>).MakeGenericType(typeToConvert), CasesOf(typeToConvert));

    /// <summary>The primary constructor of a case: the public one with the most parameters.</summary>
    static ConstructorInfo PrimaryConstructor(Type caseType) =>
        caseType.GetConstructors().OrderByDescending(constructor => constructor.GetParameters().Length).First();

    class ChoiceTypeConverter<T>(IReadOnlyDictionary<string, Type> cases) : JsonConverter<T>
    {
        public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType is JsonTokenType.Null)
                return default;

            Expect(ref reader, JsonTokenType.StartObject);
            reader.Read();
            var caseName = reader.GetString()!;

            if (!cases.TryGetValue(caseName, out var caseType))
                throw new JsonException("Unknown case '" + caseName + "' of " + typeof(T).Name);

            reader.Read();
            Expect(ref reader, JsonTokenType.StartArray);

            var constructor = PrimaryConstructor(caseType);
            var parameters = constructor.GetParameters();
            var arguments = new object?[parameters.Length];

            for (var i = 0; i < parameters.Length; ++i)
            {
                reader.Read();
                arguments[i] = JsonSerializer.Deserialize(ref reader, parameters[i].ParameterType, options);
            }

            reader.Read();
            Expect(ref reader, JsonTokenType.EndArray);
            reader.Read();
            Expect(ref reader, JsonTokenType.EndObject);

            return (T)constructor.Invoke(arguments);
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            var caseType = value!.GetType();
            writer.WriteStartObject();
            writer.WriteStartArray(caseType.Name);

            foreach (var parameter in PrimaryConstructor(caseType).GetParameters())
                JsonSerializer.Serialize(
                    writer, caseType.GetProperty(parameter.Name!)!.GetValue(value), parameter.ParameterType, options);

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        static void Expect(ref Utf8JsonReader reader, JsonTokenType tokenType)
        {
            if (reader.TokenType != tokenType)
                throw new JsonException("Expected " + tokenType + " but found " + reader.TokenType);
        }
    }
}
