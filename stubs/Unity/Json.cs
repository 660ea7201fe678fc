// Plain stand-in for Unity's UnityEngine.JsonUtility, with Unity's serializer rules over System.Text.Json:
// public fields and [SerializeField] fields only (no properties, static, readonly or [NonSerialized] fields,
// no dictionaries, `object`, interfaces or other unsupported field types), nested types only when [Serializable],
// enums as numbers, null strings/lists/objects written as empty values, unknown keys ignored, readable escaping.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10; // Unity's serialization depth limit

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var stream = new MemoryStream();
            var options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                if (!IsSimple(obj.GetType()) && !IsList(obj.GetType()))
                    WriteObject(writer, obj, obj.GetType(), 0);
                else
                {
                    writer.WriteStartObject();
                    writer.WriteEndObject();
                }
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                // A UnityEngine.Object type is read here like any other class, whereas Unity's
                // FromJson throws ArgumentException for MonoBehaviour and ScriptableObject types
                // and needs FromJsonOverwrite for them.
                return ReadObject(doc.RootElement, type, 0);
            }
        }

        // ---- field selection ----

        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!IsSupported(f.FieldType)) continue;
                    yield return f;
                }
            }
        }

        static bool IsSimple(Type t) => t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr) || t == typeof(string) || t.IsEnum;

        static bool IsList(Type t) => t.IsArray && t.GetArrayRank() == 1 || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        static bool IsComposite(Type t) =>
            t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsInterface && !IsSimple(t) && !IsList(t)
            && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t)
            && (t.Namespace == null || !t.Namespace.StartsWith("System"));

        static bool IsSupported(Type t) => IsSimple(t) || IsComposite(t) || IsList(t) && (IsSimple(ElementType(t)) || IsComposite(ElementType(t)));

        // ---- writing ----

        static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth)
        {
            w.WriteStartObject();
            if (depth <= MaxDepth)
            {
                if (obj == null) obj = Create(type);
                foreach (var f in SerializedFields(type))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1);
                }
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object value, Type type, int depth)
        {
            if (type == typeof(string)) w.WriteStringValue((string)value ?? "");
            else if (type == typeof(bool)) w.WriteBooleanValue((bool)value);
            else if (type.IsEnum) w.WriteNumberValue(Convert.ToInt64(value));
            else if (type == typeof(float)) { float f = (float)value; if (float.IsFinite(f)) w.WriteNumberValue(f); else w.WriteNumberValue(0); }
            else if (type == typeof(double)) { double d = (double)value; if (double.IsFinite(d)) w.WriteNumberValue(d); else w.WriteNumberValue(0); }
            else if (type == typeof(ulong)) w.WriteNumberValue((ulong)value);
            else if (type == typeof(char)) w.WriteNumberValue((char)value);
            else if (type.IsPrimitive) w.WriteNumberValue(Convert.ToInt64(value));
            else if (IsList(type))
            {
                w.WriteStartArray();
                if (value != null && depth <= MaxDepth)
                    foreach (var item in (IEnumerable)value) WriteValue(w, item, ElementType(type), depth + 1);
                w.WriteEndArray();
            }
            else WriteObject(w, value, type, depth);
        }

        // ---- reading ----

        static object Create(Type type) =>
            type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, nonPublic: true)
                : RuntimeHelpers.GetUninitializedObject(type);

        static object ReadObject(JsonElement e, Type type, int depth)
        {
            object obj = Create(type);
            if (depth > MaxDepth) return obj;
            var fields = SerializedFields(type).ToList();
            foreach (var prop in e.EnumerateObject())
            {
                var f = fields.FirstOrDefault(x => x.Name == prop.Name);
                if (f == null) continue; // unknown keys are ignored
                if (TryRead(prop.Value, f.FieldType, depth + 1, out object value)) f.SetValue(obj, value);
            }
            return obj;
        }

        static bool TryRead(JsonElement e, Type type, int depth, out object value)
        {
            value = null;
            try
            {
                switch (e.ValueKind)
                {
                    case JsonValueKind.String:
                        if (type != typeof(string)) return false;
                        value = e.GetString();
                        return true;
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        if (type != typeof(bool)) return false;
                        value = e.GetBoolean();
                        return true;
                    case JsonValueKind.Number:
                        if (type.IsEnum) { value = Enum.ToObject(type, e.GetInt64()); return true; }
                        if (type == typeof(float)) { value = (float)e.GetDouble(); return true; }
                        if (type == typeof(double)) { value = e.GetDouble(); return true; }
                        if (type == typeof(char)) { value = (char)e.GetInt32(); return true; }
                        if (!type.IsPrimitive || type == typeof(bool)) return false;
                        value = e.TryGetInt64(out long l) ? Convert.ChangeType(l, type) : Convert.ChangeType(Math.Round(e.GetDouble()), type);
                        return true;
                    case JsonValueKind.Array:
                        if (!IsList(type)) return false;
                        var elementType = ElementType(type);
                        var items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                        foreach (var item in e.EnumerateArray())
                            if (TryRead(item, elementType, depth + 1, out object v)) items.Add(v);
                        if (type.IsArray)
                        {
                            var array = Array.CreateInstance(elementType, items.Count);
                            items.CopyTo(array, 0);
                            value = array;
                        }
                        else value = items;
                        return true;
                    case JsonValueKind.Object:
                        if (!IsComposite(type)) return false;
                        value = ReadObject(e, type, depth);
                        return true;
                    default:
                        return false; // null keeps the field's own value
                }
            }
            catch (Exception ex) when (ex is OverflowException || ex is FormatException || ex is InvalidCastException)
            {
                return false;
            }
        }
    }
}
