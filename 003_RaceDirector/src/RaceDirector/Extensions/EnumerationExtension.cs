/*
 * Provides a WPF markup extension that turns an enum type into an array of value and description
 * pairs, suitable as an items source. Nullable enum types are accepted and unwrapped to their
 * underlying enum.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Markup;

namespace RaceDirector.Extensions
{
    public class EnumerationExtension : MarkupExtension
    {
        private Type _enumType;

        public EnumerationExtension(Type enumType)
        {
            EnumType = enumType ?? throw new ArgumentNullException(nameof(enumType));
        }

        public Type EnumType
        {
            get => _enumType;
            private set
            {
                // Assigning the same type again skips the check.
                if (_enumType == value) return;

                // Unwraps a nullable type before the enum check, so Nullable<T> for an enum T
                // passes.
                var enumType = Nullable.GetUnderlyingType(value) ?? value;

                if (enumType.IsEnum == false)
                    throw new ArgumentException("Type must be an Enum.");

                // Stores the type as given, which may still be nullable; callers unwrap it again
                // each time they use it.
                _enumType = value;
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Members come in the order Enum.GetValues returns them, and no null entry is added
            // for nullable types.
            var enumValues = Enum.GetValues(Nullable.GetUnderlyingType(EnumType) ?? EnumType);

            return (from object enumValue in enumValues
                select new EnumerationMember
                {
                    Value = enumValue,
                    Description = GetDescription(enumValue)
                }).ToArray();
        }

        private string GetDescription(object enumValue)
        {
            // Looks up the field by the value's name and reads only its first
            // DescriptionAttribute, without inherited attributes.
            var descriptionAttribute = (Nullable.GetUnderlyingType(EnumType) ?? EnumType)
                .GetField(enumValue.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false)
                .FirstOrDefault() as DescriptionAttribute;

            // Falls back to the member name when no DescriptionAttribute is present.
            return descriptionAttribute != null
                ? descriptionAttribute.Description
                : enumValue.ToString();
        }

        /// <summary>
        /// Value holds the boxed enum value, and Description holds the text to display.
        /// </summary>
        public class EnumerationMember
        {
            public string Description { get; set; }
            public object Value { get; set; }
        }
    }
}
