// Stand-in for Unity's JsonUtility, following its rules with Newtonsoft.Json doing the work: public
// fields and [SerializeField] fields are written, properties, static, readonly and [NonSerialized]
// fields are not; nested classes and structs count only when [Serializable]; dictionaries and
// nullables are skipped; null strings and lists are written empty. Not Unity's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Include,
            Culture = System.Globalization.CultureInfo.InvariantCulture,
            FloatFormatHandling = FloatFormatHandling.DefaultValue,
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return string.Empty;
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        }

        public static T FromJson<T>(string json)
        {
            // No check rejects UnityEngine.Object types here, whereas Unity's FromJson throws for
            // MonoBehaviour and ScriptableObject types and requires FromJsonOverwrite for them.
            if (string.IsNullOrEmpty(json)) return default;
            try { return JsonConvert.DeserializeObject<T>(json, settings); }
            // Unity throws ArgumentException for text that is no JSON.
            catch (JsonException exception) { throw new ArgumentException("JSON parse error: " + exception.Message, exception); }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            JsonConvert.PopulateObject(json, objectToOverwrite, settings);
        }

        sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                for (Type type = objectType; type != null && type != typeof(object); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null && field.GetCustomAttribute<SerializeReference>() == null) continue;
                        if (!IsSerializableType(field.FieldType)) continue;
                        members.Insert(0, field);
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                property.ValueProvider = new EmptyForNullProvider(property.ValueProvider, ((FieldInfo)member).FieldType);
                return property;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                contract.MemberSerialization = MemberSerialization.Fields;
                return contract;
            }

            static bool IsSerializableType(Type type)
            {
                if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
                if (Nullable.GetUnderlyingType(type) != null || type == typeof(decimal) || type == typeof(DateTime)) return false;
                if (type.IsArray) return type.GetArrayRank() == 1 && IsSerializableType(type.GetElementType());
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(type.GetGenericArguments()[0]);
                if (typeof(Object).IsAssignableFrom(type)) return false;
                if (type.Namespace == "UnityEngine") return type.IsValueType;
                if (typeof(IEnumerable).IsAssignableFrom(type)) return false;
                return type.IsDefined(typeof(SerializableAttribute), false) && !type.IsAbstract && !type.IsInterface;
            }
        }

        sealed class EmptyForNullProvider : IValueProvider
        {
            readonly IValueProvider inner;
            readonly Type type;

            public EmptyForNullProvider(IValueProvider inner, Type type) { this.inner = inner; this.type = type; }

            public void SetValue(object target, object value) => inner.SetValue(target, value);

            public object GetValue(object target)
            {
                object value = inner.GetValue(target);
                if (value != null) return value;
                if (type == typeof(string)) return string.Empty;
                if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
                return null;
            }
        }
    }
}
