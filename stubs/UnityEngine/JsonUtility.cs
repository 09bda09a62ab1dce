// Stand-in for the Unity engine's JsonUtility: FromJson fills the public fields of a new object from JSON text.
// As the engine's serializer does, it fills strings, numbers, booleans, enums, [Serializable] classes and
// structs, List<T> and arrays of those, and leaves other fields (Dictionary, other generic types, engine
// objects) and all properties alone. JSON members with no matching field are ignored. Parsing is
// System.Text.Json's; the method keeps no state, so any thread may call it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json);
            }
            catch (JsonException ex)
            {
                throw new ArgumentException("JSON parse error: " + ex.Message, ex);
            }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                object target = Activator.CreateInstance(typeof(T));
                Fill(target, doc.RootElement);
                return (T)target;
            }
        }

        private static void Fill(object target, JsonElement obj)
        {
            Type type = target.GetType();
            foreach (JsonProperty member in obj.EnumerateObject())
            {
                // Only public instance fields are looked up here, so a private field marked
                // [SerializeField] stays unfilled in this stub, unlike Unity's JsonUtility, which
                // fills such fields too.
                FieldInfo field = type.GetField(member.Name, BindingFlags.Public | BindingFlags.Instance);
                if (field == null || field.IsInitOnly || field.IsNotSerialized) continue;
                if (!IsSerializable(field.FieldType, true)) continue;
                object value;
                if (TryConvert(field.FieldType, member.Value, out value)) field.SetValue(target, value);
            }
        }

        /// <summary>Whether the serializer handles a field of this type; lists and arrays only one level deep.</summary>
        private static bool IsSerializable(Type t, bool allowList)
        {
            if (t == typeof(string) || t.IsEnum) return true;
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t.IsArray)
                return allowList && t.GetArrayRank() == 1 && IsSerializable(t.GetElementType(), false);
            if (t.IsGenericType)
                return allowList && t.GetGenericTypeDefinition() == typeof(List<>) && IsSerializable(t.GetGenericArguments()[0], false);
            if (typeof(Object).IsAssignableFrom(t)) return false;
            if (t.IsAbstract || t.IsInterface) return false;
            return t.IsSerializable && (t.IsValueType || t.GetConstructor(Type.EmptyTypes) != null);
        }

        private static bool TryConvert(Type t, JsonElement e, out object value)
        {
            value = null;
            switch (e.ValueKind)
            {
                case JsonValueKind.String:
                    if (t == typeof(string))
                    {
                        value = e.GetString();
                        return true;
                    }
                    if (t.IsEnum)
                    {
                        try
                        {
                            value = Enum.Parse(t, e.GetString());
                            return true;
                        }
                        catch (ArgumentException)
                        {
                            return false;
                        }
                    }
                    return false;
                case JsonValueKind.Number:
                    return TryNumber(t, e, out value);
                case JsonValueKind.True:
                case JsonValueKind.False:
                    if (t != typeof(bool)) return false;
                    value = e.GetBoolean();
                    return true;
                case JsonValueKind.Null:
                    if (t == typeof(string) || (!t.IsValueType && !t.IsArray && !t.IsGenericType))
                    {
                        value = null;
                        return true;
                    }
                    return false;
                case JsonValueKind.Array:
                    return TryArray(t, e, out value);
                case JsonValueKind.Object:
                    if (t == typeof(string) || t.IsPrimitive || t.IsEnum || t.IsArray || t.IsGenericType) return false;
                    value = Activator.CreateInstance(t);
                    Fill(value, e);
                    return true;
                default:
                    return false;
            }
        }

        private static bool TryNumber(Type t, JsonElement e, out object value)
        {
            value = null;
            Type n = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
            if (n == typeof(double))
            {
                value = e.GetDouble();
                return true;
            }
            if (n == typeof(float))
            {
                value = (float)e.GetDouble();
                return true;
            }
            if (n == typeof(decimal))
            {
                decimal d;
                if (!e.TryGetDecimal(out d)) return false;
                value = d;
                return true;
            }
            if (n == typeof(bool) || n == typeof(char) || !n.IsPrimitive) return false;
            long l;
            if (!e.TryGetInt64(out l))
            {
                ulong ul;
                if (e.TryGetUInt64(out ul)) l = unchecked((long)ul);
                else l = unchecked((long)e.GetDouble());
            }
            object number;
            unchecked
            {
                if (n == typeof(long)) number = l;
                else if (n == typeof(int)) number = (int)l;
                else if (n == typeof(short)) number = (short)l;
                else if (n == typeof(sbyte)) number = (sbyte)l;
                else if (n == typeof(ulong)) number = (ulong)l;
                else if (n == typeof(uint)) number = (uint)l;
                else if (n == typeof(ushort)) number = (ushort)l;
                else if (n == typeof(byte)) number = (byte)l;
                else return false;
            }
            value = t.IsEnum ? Enum.ToObject(t, number) : number;
            return true;
        }

        private static bool TryArray(Type t, JsonElement e, out object value)
        {
            value = null;
            Type element;
            if (t.IsArray) element = t.GetElementType();
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) element = t.GetGenericArguments()[0];
            else return false;
            IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
            foreach (JsonElement item in e.EnumerateArray())
            {
                object v;
                if (!TryConvert(element, item, out v))
                    v = element.IsValueType ? Activator.CreateInstance(element) : null;
                list.Add(v);
            }
            if (t.IsArray)
            {
                Array array = Array.CreateInstance(element, list.Count);
                list.CopyTo(array, 0);
                value = array;
            }
            else
            {
                value = list;
            }
            return true;
        }
    }
}
