// Stand-in for the Unity engine's JsonUtility: the public and [SerializeField] fields of
// [Serializable] classes, arrays and lists; keys missing from the text keep the field's
// default, unknown keys are ignored, properties are not serialized.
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
            JToken token;
            try
            {
                token = JToken.Parse(json);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            return (T)FromToken(token, typeof(T), null);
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

        private static Type ElementType(Type t)
        {
            if (t.IsArray)
            {
                return t.GetElementType();
            }
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        }

        private static bool Supported(Type t)
        {
            Type element = ElementType(t);
            if (element != null)
            {
                return ElementType(element) == null && Supported(element);
            }
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || typeof(Object).IsAssignableFrom(t)
                || (t.IsSerializable && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && !t.IsGenericType && !typeof(IEnumerable).IsAssignableFrom(t));
        }

        private static JToken ToToken(object value, Type type)
        {
            if (type == typeof(string))
            {
                return new JValue((string)value ?? "");
            }
            if (type.IsEnum)
            {
                return new JValue(Convert.ToInt64(value));
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                return new JValue(value);
            }
            Type element = ElementType(type);
            if (element != null)
            {
                var array = new JArray();
                foreach (object item in (IEnumerable)value ?? new object[0])
                {
                    array.Add(ToToken(item, element));
                }
                return array;
            }
            if (value == null)
            {
                return JValue.CreateNull();
            }
            var obj = new JObject();
            foreach (FieldInfo f in Fields(type))
            {
                obj[f.Name] = ToToken(f.GetValue(value), f.FieldType);
            }
            return obj;
        }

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
            if (type.IsEnum)
            {
                return token.Type == JTokenType.String ? Enum.Parse(type, (string)token, true) : Enum.ToObject(type, (long)token);
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                return token.ToObject(type);
            }
            Type element = ElementType(type);
            if (element != null)
            {
                if (!(token is JArray array))
                {
                    return existing;
                }
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                foreach (JToken item in array)
                {
                    list.Add(FromToken(item, element, DefaultOf(element)));
                }
                if (!type.IsArray)
                {
                    return list;
                }
                Array result = Array.CreateInstance(element, list.Count);
                list.CopyTo(result, 0);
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

        private static object DefaultOf(Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;
    }
}
