/*
 * Lets the component-model type system turn a string or Guid into an entity from the current
 * object context, and turn an entity back into a string or Guid built from its ToString text.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Norvatro
{
	/// <summary>
	/// Convertisseur entre une entité et son identifiant.
	/// </summary>
	public class EntityTypeConverter : TypeConverter
	{
		public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType)
		{
            return sourceType == typeof(Guid) || sourceType == typeof(string);
		}

		public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, Type destinationType)
		{
            return destinationType == typeof(string) || destinationType == typeof(Guid);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{	
            // Both string and Guid sources are reduced to their text and looked up with
            // ObjectContext.Current.Find, so the result is whatever Find returns for that text; a
            // null value fails on ToString before any lookup.
            return ObjectContext.Current.Find(value.ToString());
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
            if (destinationType == typeof(string))
            {
                return value.ToString();
            }
            else if (destinationType == typeof(Guid))
            {
                // The Guid constructor parses the entity's ToString text, so this succeeds only
                // when that text has a Guid format.
                return new Guid(value.ToString());
            }
            else 
            {
                throw new NotSupportedException();
            }

		}

        public EntityTypeConverter() { }
	}
}
