/*
 * Customizes Newtonsoft.Json contract creation in two ways. First, it reads every member through
 * JsonExpressionValueProvider, so a null numeric or bool member is written as zero or false.
 * Second, it forces NullValueHandling.Include on properties whose type after GetUnNullableType is
 * Guid or DateTime. Those values then still appear as null even when serializer settings ignore
 * nulls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Reflection;

namespace NORNEZA.Infrastructure.Core
{
    public class JsonContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Supplying the custom provider here means both serialization and deserialization go
        /// through it for every member.
        /// </summary>
        protected override IValueProvider CreateMemberValueProvider(MemberInfo member)
        {
            return new JsonExpressionValueProvider(member);
        }

        /// <summary>
        /// Applies the same Guid/DateTime rule to properties matched to constructor parameters, so
        /// objects built through a constructor behave like those built by setting properties.
        /// </summary>
        protected override JsonProperty CreatePropertyFromConstructorParameter(JsonProperty matchingMemberProperty, ParameterInfo parameterInfo)
        {
            JsonProperty property = base.CreatePropertyFromConstructorParameter(matchingMemberProperty, parameterInfo);
            if (property.PropertyType.GetUnNullableType() == typeof(System.Guid) || property.PropertyType.GetUnNullableType() == typeof(System.DateTime))
                property.NullValueHandling = NullValueHandling.Include;

            return property;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            // The type is checked after GetUnNullableType. Properties of other types keep whatever
            // null handling the base resolver or the settings give them.
            if (property.PropertyType.GetUnNullableType() == typeof(System.Guid) || property.PropertyType.GetUnNullableType() == typeof(System.DateTime))
                property.NullValueHandling = NullValueHandling.Include;

            return property;
        }
    }

}
