/*
 * Describes one property of an entity, built from a reflected member with XML metadata or from a
 * select expression, plus a service table keyed by Type. Each constructor settles the name, then
 * registers the instance with its EntityData under it.
 */
using System;
using System.Collections;
using System.Xml;
using System.Reflection;

using Mivirio.Expression;

namespace Mivirio.Object.Domain
{
	public class PropertyData
	{
		EntityData sourceData;
		string		name;
		PropertyInfo propertyInfo;
		SelectExpression selectExpression;

		IDictionary services = new Hashtable();

		public PropertyData(EntityData sourceData, PropertyInfo propertyInfo, XmlNode metadata)
		{
			this.sourceData = sourceData;
			// The name comes from the metadata node's parent element, not the node itself.
			name = metadata.ParentNode.LocalName;
			this.propertyInfo = propertyInfo;
			this.sourceData.RegisterPropertyData(name, this);
		}

		public PropertyData(EntityData sourceData, SelectExpression selectExpression)
		{
			this.sourceData = sourceData;
			name = selectExpression.Alias;
			this.selectExpression = selectExpression;
			// Without an alias, a plain name expression supplies the name; anything else becomes
			// "prop" plus the owner's current PropertyInfos count, e.g. 3 gives "prop3".
			if(name == string.Empty)
				if(selectExpression.Expr is ExpressionName)
				{
					ExpressionName exprName = (ExpressionName)selectExpression.Expr;
					name = exprName.Value;
				}
				else
					name = "prop" + this.sourceData.PropertyInfos.Count;
			this.sourceData.RegisterPropertyData(name, this);
		}

		public object GetService(Type type)
		{
			// Yields null for a type never registered.
			return services[type];
		}

		public void RegisterService(Type type, object service)
		{
			// Throws ArgumentException when the type already has a service.
			services.Add(type, service);
		}

		public string Name
		{
			get
			{
				return name;
			}
		}

		public EntityData SourceData
		{
			get
			{
				return sourceData;
			}
		}

		public PropertyInfo PropertyInfo
		{
			get
			{
				return propertyInfo;
			}
		}

		public SelectExpression SelectExpression
		{
			get
			{
				return selectExpression;
			}
		}
	}
}
