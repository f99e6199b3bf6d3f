// Stand-in for the Unity engine's JsonUtility: the public and [SerializeField] fields of
// [Serializable] classes and arrays of them, of strings and of primitives; keys missing from the
// text keep the field's default, unknown keys are ignored, properties are not serialized.
// Fields() is also what Object.Instantiate copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            return ToToken(obj, obj.GetType()).ToString(prettyPrint ? Formatting.Indented : Formatting.None);
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default(T);
            }
            return (T)FromToken(JToken.Parse(json), typeof(T), null);
        }

        // The public and [SerializeField] fields of supported types, base class fields first.
        internal static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                chain.Insert(0, t);
            }
            return chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsNotSerialized && !f.IsInitOnly && Supported(f.FieldType));
        }

        // Enums are kept for Instantiate, which copies the enum fields of NGUI's widgets.
        private static bool Supported(Type t)
        {
            if (t.IsArray)
            {
                return Supported(t.GetElementType());
            }
            // Unlike Unity, which serializes List<T> fields, generic types are skipped, so a List
            // field is neither written nor read.
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || (t.IsSerializable && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && !t.IsGenericType && !typeof(IEnumerable).IsAssignableFrom(t));
        }

        private static JToken ToToken(object value, Type type)
        {
            if (type == typeof(string))
            {
                return new JValue((string)value ?? "");
            }
            if (type.IsPrimitive)
            {
                return new JValue(value);
            }
            if (type.IsArray)
            {
                var array = new JArray();
                foreach (object item in (IEnumerable)value ?? new object[0])
                {
                    array.Add(ToToken(item, type.GetElementType()));
                }
                return array;
            }
            if (value == null)
            {
                // A null class field is written as null, whereas Unity's serializer keeps no null
                // for serializable classes and writes a default instance.
                return JValue.CreateNull();
            }
            var obj = new JObject();
            foreach (FieldInfo f in Fields(type))
            {
                obj[f.Name] = ToToken(f.GetValue(value), f.FieldType);
            }
            return obj;
        }

        // The element types read are strings and classes, so a missing element is null.
        private static object FromToken(JToken token, Type type, object existing)
        {
            if (token.Type == JTokenType.Null)
            {
                return type == typeof(string) ? null : existing;
            }
            if (type == typeof(string))
            {
                return token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
            }
            if (type.IsPrimitive)
            {
                return token.ToObject(type);
            }
            if (type.IsArray)
            {
                if (!(token is JArray array))
                {
                    return existing;
                }
                Type element = type.GetElementType();
                Array result = Array.CreateInstance(element, array.Count);
                for (int i = 0; i < array.Count; i++)
                {
                    result.SetValue(FromToken(array[i], element, null), i);
                }
                return result;
            }
            if (!(token is JObject json))
            {
                return existing;
            }
            object target = existing ?? Activator.CreateInstance(type, true);
            foreach (FieldInfo f in Fields(type))
            {
                if (json.TryGetValue(f.Name, out JToken child))
                {
                    f.SetValue(target, FromToken(child, f.FieldType, f.GetValue(target)));
                }
            }
            return target;
        }
    }
}
