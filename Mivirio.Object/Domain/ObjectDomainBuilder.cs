/*
 * Loads an XML map of entities, compiles generated implementation classes for them with CodeDOM,
 * and fills an ObjectDomain with the entity, property, reference, key and mapper data read from
 * the map. Given an assembly name, entity types come from existing assemblies, and each
 * non-abstract mapped entity gets a generated subclass named Type_ in a .Runtime namespace. Given
 * none, whole classes are generated from the map, and entity and reference types are then looked
 * up in the compiled assembly. Build compiles first, then ReadMap makes six ordered passes over
 * entity nodes taken parent first. After that, inverse references are initialized, and the static
 * Factory_ fields of each generated class are filled with services. Several steps create objects
 * through reflection and unwrap TargetInvocationException, so a constructor's own exception
 * reaches the caller.
 */
using System;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using System.CodeDom.Compiler;
using System.CodeDom;
using System.Collections;
using System.Configuration;
using System.Windows.Forms;

using log4net;

using Mivirio.Object;
using Mivirio.Object.Entity;

namespace Mivirio.Object.Domain
{
	// Classe auxiliar para construir um ObjectDomain
	public class ObjectDomainBuilder {

		/// <summary>
		/// Entry point. The map is read from a file path, or, when mapFileName contains '#', from a
		/// manifest resource. For example, "Shop#Shop.map.xml" loads assembly Shop and reads its
		/// resource Shop.map.xml. A null or empty assemblyName switches every later step into
		/// generate mode, where classes are built entirely from the map.
		/// </summary>
		public static void Build(ObjectDomain domain, string assemblyName, string mapFileName) {
			// baseAssembly stays null in generate mode, and the flag passed below is derived from
			// that null check.
			Assembly baseAssembly = null;
			if (assemblyName != null && assemblyName != string.Empty)
				baseAssembly = Assembly.Load(assemblyName);

			XmlDocument xmlMapDoc = new XmlDocument();
			// Only the first '#' splits the value, so a resource name may itself contain further
			// '#' characters.
			int pos = mapFileName.IndexOf("#");
			Stream reader;
			if (pos == -1)
				reader = new FileStream(mapFileName, FileMode.Open, FileAccess.Read);
			else {
				string assemblyResource = mapFileName.Substring(0, pos);
				string mapResource = mapFileName.Substring(pos + 1);
				Assembly assemblyMap = Assembly.Load(assemblyResource);
				reader = assemblyMap.GetManifestResourceStream(mapResource);
			}
			// GetManifestResourceStream returns null for an unknown resource name, while a missing
			// file has already thrown from the FileStream constructor. That is why this check only
			// matters for the resource case.
			if (reader == null)
				throw new Exception("Map file " + mapFileName + " not found");

			// The using block disposes the stream even if parsing throws. Failures up to this
			// point are not wrapped by the catch below.
			using (reader) {
				xmlMapDoc.Load(new XmlTextReader(reader));
				reader.Close();
			}

			// The XPath queries in this class all use the prefixes "typing" and "mapping".
			// Matching is by namespace URI, so the map itself may bind any prefixes to these two
			// URIs.
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
			nsmgr.AddNamespace("typing", "urn:xmd-typing");
			nsmgr.AddNamespace("mapping", "urn:xmd-mapping");

			try {
				// Compilation has to happen before the map is read. In generate mode, entity types
				// exist only in the compiled assembly. In the other mode, readEntityMapping looks
				// up the generated Type_ classes there.
				Assembly implementationAssembly = getImplementationAssembly(baseAssembly, xmlMapDoc, nsmgr, baseAssembly == null);
				ReadMap(domain, implementationAssembly, xmlMapDoc, nsmgr, baseAssembly == null);
				
				// This is a separate full pass over every reference of every entity. All inverse
				// references are initialized before any entity service below is initialized or any
				// factory field is set.
				foreach (EntityData entityData in domain.EntityInfos) {
					foreach (ReferenceData referenceData in entityData.ReferenceInfos) {
						IInverseReference inverseRefService = (IInverseReference) referenceData.GetService(typeof(IInverseReference));
						if (inverseRefService != null)
							inverseRefService.InitInverseReference();
					}
				}

				// Second pass, per entity: initialize the entity's IService if it has one, then
				// fill the generated class's static factory fields for its properties and its
				// references.
				foreach (EntityData entityData in domain.EntityInfos) {
					IService initService = (IService) entityData.GetService(typeof(IService));
					if (initService != null)
						initService.Initialize();

					foreach (PropertyData propertyData in entityData.PropertyInfos)
						initProperty(propertyData);

					foreach (ReferenceData referenceData in entityData.ReferenceInfos)
						initReference(referenceData);
				}
			} catch (Exception e) {
				// Any failure after loading is rethrown with the map file name in front of the
				// message, and the original exception is kept as the inner exception.
				throw new Exception("Error reading map file " + mapFileName + ": " + e.Message, e);
			}

		}

		/// <summary>
		/// Orders the entity nodes so that an ancestor is always processed before its descendants,
		/// then runs six passes over that list. Every entity is typed before references look up
		/// their target EntityData, and all typing finishes before any mapping pass starts.
		/// </summary>
		private static void ReadMap(ObjectDomain domain, Assembly implementationAssembly, XmlNode xmlMap, XmlNamespaceManager nsmgr, bool generate) {
			ArrayList ml = new ArrayList();
			// Roots are elements that have a mapping:entity child and no typing:entity/@parent.
			// They go into the list first, in document order.
			XmlNodeList baseMetadados = xmlMap.SelectNodes("//*[count(typing:entity/@parent) = 0]/mapping:entity/..", nsmgr);

			foreach (XmlNode metadata in baseMetadados)
				ml.Add(metadata);

			Hashtable metadatas = new Hashtable();
			// Derived entities are keyed by their exact @type text. A child finds its parent
			// through that key, so @parent must repeat the parent's @type string exactly.
			XmlNodeList exploreMetadatas = xmlMap.SelectNodes("//*[count(typing:entity/@parent) = 1]", nsmgr);
			foreach (XmlElement metadata in exploreMetadatas)
				metadatas[metadata.SelectSingleNode("typing:entity/@type", nsmgr).Value] = metadata;

			IEnumerator parentsEnum = null;
			string nextParent = null;
			// Walks up from any pending node while its parent is still pending, then emits the
			// highest pending ancestor. Example: C has parent B, B has parent A, and A is a root,
			// so pending is {B, C}. Starting at C, the walk moves to B. B's parent A is not
			// pending, so B is added and removed. The next round adds C. The final order is A, B,
			// C.
			while (metadatas.Count > 0) {
				if (nextParent == null) {
					// A new enumerator is taken on every round because removing a key from the
					// Hashtable invalidates the previous enumerator.
					parentsEnum = metadatas.Keys.GetEnumerator();
					if (parentsEnum.MoveNext())
						nextParent = (string) parentsEnum.Current;
					continue;
				}

				XmlElement parentNode = (XmlElement) metadatas[nextParent];
				string parentName = parentNode.SelectSingleNode("typing:entity/@parent", nsmgr).Value;
				if (metadatas.ContainsKey(parentName)) {
					nextParent = parentName;
					continue;
				}

				// A node without mapping:entity is still removed from the pending set, but it is
				// not added. It only takes part in ordering its descendants.
				if (parentNode.SelectSingleNode("mapping:entity", nsmgr) != null)
					ml.Add(parentNode);
				metadatas.Remove(nextParent);
				nextParent = null;
			}

			foreach (XmlNode metadata in ml)
				readEntityTyping(domain, metadata, nsmgr, implementationAssembly, generate);

			foreach (XmlNode metadata in ml)
				readPropertiesTyping(domain, metadata, nsmgr, implementationAssembly, generate);

			foreach (XmlNode metadata in ml)
				readReferencesTyping(domain, metadata, nsmgr, implementationAssembly, generate);

			foreach (XmlNode metadata in ml)
				readEntityMapping(domain, metadata, nsmgr, implementationAssembly, generate);

			foreach (XmlNode metadata in ml)
				readPropertiesMapping(domain, metadata, nsmgr, implementationAssembly, generate);

			foreach (XmlNode metadata in ml)
				readReferencesMapping(domain, metadata, nsmgr, implementationAssembly, generate);
		}

		private static Assembly getImplementationAssembly(Assembly baseAssembly, XmlNode xmlMap, XmlNamespaceManager nsmgr, bool generate) {
			CodeCompileUnit compunit = new CodeCompileUnit();

			XmlNodeList ml;
			if (!generate) {
				ml = xmlMap.SelectNodes("//*[not(typing:entity/@abstract='true')]/mapping:entity/..", nsmgr);
				foreach (XmlNode metadata in ml) {
					Type entityType = null;
					if (!generate)
						entityType = getEntityType(metadata, nsmgr);
					CodeNamespace ns = generateCodeClass(entityType, metadata, nsmgr, generate);
					compunit.Namespaces.Add(ns);
				}
			} else {
				ml = xmlMap.SelectNodes("//*/mapping:entity/..", nsmgr);
				foreach (XmlNode metadata in ml) {
					Type entityType = null;
					CodeNamespace ns = generateCodeClass(entityType, metadata, nsmgr, generate);
					compunit.Namespaces.Add(ns);
				}
			}

			return compileUnit(baseAssembly, compunit);
		}

		[ReflectionPermission(SecurityAction.Demand)]
		private static Type getEntityType(XmlNode metadata, XmlNamespaceManager nsmgr) {
			XmlNode entityNode = metadata.SelectSingleNode("typing:entity/@type", nsmgr);
			if (entityNode == null)
				throw new Exception("type not found for node " + metadata.Name);
			return Type.GetType(entityNode.Value, true);
		}

		[ReflectionPermission(SecurityAction.Demand)]
		private static Type getEntityType(XmlNode metadata, XmlNamespaceManager nsmgr, Assembly assembly) {
			XmlNode entityNode = metadata.SelectSingleNode("typing:entity/@type", nsmgr);
			if (entityNode == null)
				throw new Exception("type not found for node " + metadata.Name);
			string entityType = entityNode.Value.Split(',')[0];
			return assembly.GetType(entityType, true);
		}

		[ReflectionPermission(SecurityAction.Demand)]
		private static Type getImplementationType(Type entityType, XmlNode metadata, XmlNamespaceManager nsmgr, Assembly implementationAssembly) {
			XmlNode implementationNode = metadata.ParentNode.SelectSingleNode("typing:entity/@implementationType", nsmgr);
			if (implementationNode != null)
				return Type.GetType(implementationNode.Value, true);
			return implementationAssembly.GetType(entityType.Namespace + ".Runtime." + entityType.Name + "_", true);
		}

		/// <summary>
		/// Emits one class for one entity node. It has a constructor taking (IEntityState,
		/// object[]), a private state_ field, an IEntity.State getter, ToString and OnValidate,
		/// plus one property and one static Factory_ field for each mapped property or reference.
		/// entityType is null in generate mode, so every branch there works from XML text only.
		/// </summary>
		private static CodeNamespace generateCodeClass(Type entityType, XmlNode metadata, XmlNamespaceManager nsmgr, bool generate) {
			string ns = "Runtime";
			string entityName = metadata.SelectSingleNode("typing:entity/@type", nsmgr).Value;
			// Non-generate: the namespace is the entity's namespace plus ".Runtime". Generate: the
			// namespace is the @type name without its last segment, for example "Shop.Model.Order,
			// Shop" gives "Shop.Model".
			if (!generate)
				ns = entityType.Namespace + "." + ns; 
			else {
				entityName = entityName.Split(',')[0];
				string[] parts = entityName.Split('.');
				ns = string.Join(".", parts, 0, parts.Length - 1);
			}

			CodeNamespace codeNamespace = new CodeNamespace(ns);
			// In generate mode the class is named after the XML element. The lookups that split
			// @type find this class only when the element name equals the last segment of @type.
			string className = metadata.Name;
			if (!generate)
				className = entityType.Name + "_";
			CodeTypeDeclaration codeClass = new CodeTypeDeclaration(className);
			codeClass.TypeAttributes = TypeAttributes.Public;

			// Non-generate classes subclass the entity type itself. Generated classes subclass the
			// type named in @parent, with its assembly part dropped. The abstract flag is compared
			// case-insensitively here.
			if (!generate)
				codeClass.BaseTypes.Add(entityType);
			else {
				XmlNode parent = metadata.SelectSingleNode("typing:entity/@parent", nsmgr);
				if (parent != null) {
					string baseClass = parent.Value.Split(',')[0];
					codeClass.BaseTypes.Add(baseClass);
				}
				XmlNode abstractNode = metadata.SelectSingleNode("typing:entity/@abstract", nsmgr);
				if (abstractNode != null && abstractNode.Value.ToLower() == "true")
					codeClass.TypeAttributes |= TypeAttributes.Abstract;
			}


			// IEntity is added as an extra base type, making every generated class implement it.
			codeClass.BaseTypes.Add(typeof(IEntity));
			codeNamespace.Types.Add(codeClass);

			CodeConstructor constructor = new CodeConstructor();
			constructor.Parameters.Add(new CodeParameterDeclarationExpression(typeof(IEntityState), "state"));
			constructor.Parameters.Add(new CodeParameterDeclarationExpression(typeof(object[]), "args"));
			constructor.Attributes = MemberAttributes.Public;
			codeClass.Members.Add(constructor);

			// The parameterless constructor assigns nothing, so an instance created through it has
			// a null state_.
			if (generate) {
				CodeConstructor parameterLessConstructor = new CodeConstructor();
				parameterLessConstructor.Attributes = MemberAttributes.Public;
				codeClass.Members.Add(parameterLessConstructor);
			}

			// The constructor stores the state first, so OnCreate or OnMaterialize, called after
			// it, can already reach the entity state.
			constructor.Statements.Add(
				new CodeAssignStatement(
					new CodeFieldReferenceExpression(
						new CodeThisReferenceExpression(),
							"state_"),
						new CodeArgumentReferenceExpression("state")));

			CodeBinaryOperatorExpression isNotNull =
				new CodeBinaryOperatorExpression(
					new CodeArgumentReferenceExpression("args"),
					CodeBinaryOperatorType.IdentityInequality,
					new CodePrimitiveExpression(null));

			// Looks up OnCreate(object[]) and a parameterless-lookup OnMaterialize, including
			// non-public and inherited ones. If either exists, the constructor calls
			// OnCreate(args) when args is non-null and OnMaterialize() when args is null. A
			// missing method leaves its branch empty. GetMethod without a parameter list throws
			// AmbiguousMatchException if OnMaterialize is overloaded.
			if (!generate) {
				MethodInfo onCreateEntityMethod = entityType.GetMethod("OnCreate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy, null, new Type[] { typeof(object[]) }, null);
				MethodInfo onMaterializeEntityMethod = entityType.GetMethod("OnMaterialize", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
				if (onCreateEntityMethod != null || onMaterializeEntityMethod != null) {
					CodeExpressionStatement callOnCreateEntity =
						new CodeExpressionStatement(
							new CodeMethodInvokeExpression(
								new CodeThisReferenceExpression(),
								"OnCreate",
								new CodeArgumentReferenceExpression("args")));

					CodeStatement[] onCreateStatement;
					if (onCreateEntityMethod != null)
						onCreateStatement = new CodeStatement[] {
															callOnCreateEntity
														};
					else
						onCreateStatement = new CodeStatement[] {};

					CodeExpressionStatement callOnMaterializeEntity =
						new CodeExpressionStatement(
							new CodeMethodInvokeExpression(
								new CodeThisReferenceExpression(),
								"OnMaterialize"));

					CodeStatement[] onMaterializeStatement;
					if (onMaterializeEntityMethod != null)
						onMaterializeStatement = new CodeStatement[] {
															callOnMaterializeEntity
														};
					else
						onMaterializeStatement = new CodeStatement[] {};

					constructor.Statements.Add(
						new CodeConditionStatement(
							isNotNull,
							onCreateStatement,
							onMaterializeStatement));
				}
			}

			// The name is prefixed with the interface's full name and no access flag is set, so
			// the property is written as an implementation of IEntity.State that returns state_.
			CodeMemberProperty state = new CodeMemberProperty();
			state.Attributes = MemberAttributes.ScopeMask;
			state.Type = new CodeTypeReference(typeof(IEntityState));
			state.Name = typeof(IEntity).FullName + ".State";
			state.GetStatements.Add(
				new CodeMethodReturnStatement(
					new CodeFieldReferenceExpression(
						new CodeThisReferenceExpression(),
							"state_")));

			codeClass.Members.Add(state);

			// ToString returns state_.Oid, so the generated code compiles only if that member
			// converts to string.
			CodeMemberMethod toString = new CodeMemberMethod();
			toString.Attributes = MemberAttributes.Override | MemberAttributes.Public;
			toString.ReturnType = new CodeTypeReference(typeof(string));
			toString.Name = "ToString";
			toString.Statements.Add(
				new CodeMethodReturnStatement(
					new CodeFieldReferenceExpression(
						new CodeFieldReferenceExpression(
							new CodeThisReferenceExpression(),
							"state_"),
							"Oid")));

			codeClass.Members.Add(toString);

			// In non-generate mode an empty IEntity.OnValidate is emitted only when the entity
			// class has no OnValidate method of its own. In generate mode it is always emitted.
			if (!generate) {
				MethodInfo onValidateEntityMethod = entityType.GetMethod("OnValidate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
				if (onValidateEntityMethod == null) {
					CodeMemberMethod onValidate = new CodeMemberMethod();
					onValidate.Attributes = MemberAttributes.ScopeMask;
					onValidate.Name = typeof(IEntity).FullName + ".OnValidate";

					codeClass.Members.Add(onValidate);
				}
			} else {
				CodeMemberMethod onValidate = new CodeMemberMethod();
				onValidate.Attributes = MemberAttributes.ScopeMask;
				onValidate.Name = typeof(IEntity).FullName + ".OnValidate";

				codeClass.Members.Add(onValidate);
			}

			// The property name is the local name of the element holding mapping:property. Lookup
			// order: typing:property/@storage by exact name, which throws if absent; then "m_"
			// plus the name, non-public and ignoring case; then the name itself, non-public and
			// ignoring case; then the name exactly, public or not. Example: "price" tries M_Price,
			// then Price, then price.
			foreach (XmlNode propertyMetadata in metadata.SelectNodes("*/mapping:property", nsmgr)) {
				string propertyName = propertyMetadata.ParentNode.LocalName;
				PropertyInfo pi = null;
				if (!generate) {
					XmlNode storageAttribute = propertyMetadata.ParentNode.SelectSingleNode("typing:property/@storage", nsmgr);
					if (storageAttribute != null) {
						pi = entityType.GetProperty(storageAttribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
						if (pi == null)
							throw new Exception("property " + storageAttribute.Value + " not found in class " + entityType.FullName);
					} else
						pi = entityType.GetProperty("m_" + propertyName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.IgnoreCase);
					if (pi == null) {
						pi = entityType.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.IgnoreCase);
					}
					if (pi == null) {
						pi = entityType.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
					}
				} else {
					// In generate mode, properties marked typing:property/@inherited as true get
					// no member and no factory field in this class.
					XmlNode inheritedNode = propertyMetadata.ParentNode.SelectSingleNode("typing:property/@inherited", nsmgr);
					if (inheritedNode != null && inheritedNode.Value.ToLower() == "true")
						continue;
				}

				XmlNode aliasAttribute = propertyMetadata.SelectSingleNode("@alias");
				string mappingName = (aliasAttribute != null ? 
					aliasAttribute.Value : 
					propertyMetadata.ParentNode.LocalName);

				// Non-generate resolves the mapped type strictly and throws when it cannot load
				// it. Generate accepts null, and further down an unresolved type is treated as
				// int.
				Type propertyType = null;
				string propertyTypeName = propertyMetadata.ParentNode.SelectSingleNode("typing:property/@type", nsmgr).Value;
				if (!generate)
					propertyType = Type.GetType(propertyTypeName, true);
				else {
					propertyType = Type.GetType(propertyTypeName, false);
				}

				// The static field is named after the property plus "Factory_", for example
				// "price" gives priceFactory_. initProperty later finds this field by name through
				// reflection and stores the property's writer service in it, so every instance of
				// the class shares that field.
				CodeMemberField factoryField = new CodeMemberField(typeof(IPropertyWriter), propertyName + "Factory_");
				factoryField.Attributes = MemberAttributes.Static | MemberAttributes.Public;

				CodeMemberProperty codeProperty = new CodeMemberProperty();
				if (!generate) {
					// The generated property overrides the entity's abstract one, keeping its
					// declared type. Access is added below from the accessors.
					codeProperty.Attributes = MemberAttributes.Override;
					codeProperty.Type = new CodeTypeReference(pi.PropertyType);
				} else {
					string[] parts = propertyTypeName.Split(',');
					if (propertyType == null)
						codeProperty.Type = new CodeTypeReference(typeof(int));
					else
						codeProperty.Type = new CodeTypeReference(parts[0]);
					codeProperty.Attributes = MemberAttributes.Public;
				}

				if (!generate) {
					codeProperty.Name = pi.Name;
					// The accessor suffix comes from the CLR type name, with [] written as Array.
					// System.Decimal calls GetDecimal and SetDecimal, and byte[] calls
					// GetByteArray.
					string typeName = pi.PropertyType.Name.Replace("[]", "Array");
					MethodInfo getMethod = pi.GetGetMethod(true);
					if (getMethod != null) {
						// Only abstract accessors may be generated. For the getter, the declared
						// property type must accept the mapped type; for the setter, checked
						// below, the reverse must hold.
						if (!getMethod.IsAbstract)
							throw new Exception("property " + propertyName + " of type " + entityType.FullName + " should be abstract");
						if (!pi.PropertyType.IsAssignableFrom(propertyType))
							throw new Exception("type mismatch for property " + propertyName);
						// A public accessor makes the override public; any other accessor makes it
						// protected.
						if (getMethod.IsPublic)
							codeProperty.Attributes |= MemberAttributes.Public;
						else
							codeProperty.Attributes |= MemberAttributes.Family;

						// Enum properties are read through GetInt32 and cast back to the enum
						// type, so enums are stored as Int32.
						if (pi.PropertyType.IsEnum)
							codeProperty.GetStatements.Add(
								new CodeMethodReturnStatement(
									new CodeCastExpression(
										pi.PropertyType,
										new CodeMethodInvokeExpression(
											new CodeFieldReferenceExpression(
												new CodeTypeReferenceExpression(codeClass.Name),
												propertyName + "Factory_"),
											"GetInt32",
											new CodeThisReferenceExpression()))));
						else
							codeProperty.GetStatements.Add(
								new CodeMethodReturnStatement(
									new CodeMethodInvokeExpression(
										new CodeFieldReferenceExpression(
											new CodeTypeReferenceExpression(codeClass.Name),
											propertyName + "Factory_"),
										"Get" + typeName,
										new CodeThisReferenceExpression())));
					}

					MethodInfo setMethod = pi.GetSetMethod(true);
					if (setMethod != null) {
						if (!setMethod.IsAbstract)
							throw new Exception("property " + propertyName + " of type " + entityType.FullName + " should be abstract");
						if (!propertyType.IsAssignableFrom(pi.PropertyType))
							throw new Exception("type mismatch for property " + propertyName);
						if (setMethod.IsPublic)
							codeProperty.Attributes |= MemberAttributes.Public;
						else
							codeProperty.Attributes |= MemberAttributes.Family;

						// Enum values are cast to int before SetInt32, matching the enum getter
						// above.
						if (pi.PropertyType.IsEnum)
							codeProperty.SetStatements.Add(
								new CodeExpressionStatement(
									new CodeMethodInvokeExpression(
										new CodeFieldReferenceExpression(
											new CodeTypeReferenceExpression(codeClass.Name),
											propertyName + "Factory_"),
										"SetInt32",
										new CodeThisReferenceExpression(),
										new CodeCastExpression(typeof(int), new CodePropertySetValueReferenceExpression()))));
						else
							codeProperty.SetStatements.Add(
								new CodeExpressionStatement(
									new CodeMethodInvokeExpression(
										new CodeFieldReferenceExpression(
											new CodeTypeReferenceExpression(codeClass.Name),
											propertyName + "Factory_"),
										"Set" + typeName,
										new CodeThisReferenceExpression(),
										new CodePropertySetValueReferenceExpression())));
					}
				} else {
					// Generate mode calls the factory field through the class's full name, and
					// takes the accessor suffix from the last segment of the mapped type.
					// "System.Decimal, mscorlib" gives GetDecimal and SetDecimal, and
					// "System.Byte[]" gives GetByteArray.
					codeProperty.Name = propertyName;

					string[] parts = propertyTypeName.Split(',');
					string typeName = parts[0].Replace("[]", "Array");
					string[] typeNameParts = typeName.Split('.');

					// An unresolved or enum type uses GetInt32, matching the int type chosen for
					// an unresolved property above.
					if (propertyType == null || propertyType.IsEnum)
						codeProperty.GetStatements.Add(
							new CodeMethodReturnStatement(
								new CodeMethodInvokeExpression(
									new CodeFieldReferenceExpression(
										new CodeTypeReferenceExpression(entityName),
										propertyName + "Factory_"),
									"GetInt32", new CodeThisReferenceExpression())));
					else
						codeProperty.GetStatements.Add(
							new CodeMethodReturnStatement(
								new CodeMethodInvokeExpression(
									new CodeFieldReferenceExpression(
										new CodeTypeReferenceExpression(entityName),
										propertyName + "Factory_"),
									"Get" + typeNameParts[typeNameParts.Length - 1],
										new CodeThisReferenceExpression())));

					if (propertyType == null || propertyType.IsEnum)
						codeProperty.SetStatements.Add(
							new CodeExpressionStatement(
								new CodeMethodInvokeExpression(
									new CodeFieldReferenceExpression(
										new CodeTypeReferenceExpression(entityName),
										propertyName + "Factory_"),
									"SetInt32",
									new CodeThisReferenceExpression(),
									new CodeCastExpression(typeof(int), new CodePropertySetValueReferenceExpression()))));
					else
						codeProperty.SetStatements.Add(
							new CodeExpressionStatement(
								new CodeMethodInvokeExpression(
									new CodeFieldReferenceExpression(
										new CodeTypeReferenceExpression(entityName),
										propertyName + "Factory_"),
									"Set" + typeNameParts[typeNameParts.Length - 1],
										new CodeThisReferenceExpression(),
										new CodePropertySetValueReferenceExpression())));
				}

				// The field and property are emitted together only when some accessor produced
				// code, so initProperty later finds the Factory_ field exactly where a property
				// uses it.
				if (codeProperty.GetStatements.Count != 0 || codeProperty.SetStatements.Count != 0) {
					codeClass.Members.Add(factoryField);
					codeClass.Members.Add(codeProperty);
				}
			}

			// References use the same lookup order as properties, but not finding the property
			// throws. Value types, string and byte[] are rejected because they cannot hold entity
			// references.
			foreach (XmlNode referenceMetadata in metadata.SelectNodes("*/mapping:reference", nsmgr)) {
				string propertyName = referenceMetadata.ParentNode.LocalName;
				PropertyInfo pi = null;
				if (!generate) {
					XmlNode storageAttribute = referenceMetadata.ParentNode.SelectSingleNode("typing:property/@storage", nsmgr);
					if (storageAttribute != null) {
						pi = entityType.GetProperty(storageAttribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
						if (pi == null)
							throw new Exception("property " + storageAttribute.Value + " not found in class " + entityType.FullName);
					} else
						pi = entityType.GetProperty("m_" + propertyName, BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
					if (pi == null)
						pi = entityType.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
					if (pi == null)
						pi = entityType.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
					if (pi == null)
						throw new Exception("property " + entityType.Name + "." + propertyName + " not found");
					if (pi.PropertyType.IsValueType || pi.PropertyType == typeof(string) || pi.PropertyType == typeof(byte[]))
						throw new Exception("property " + entityType.Name + "." + propertyName + " is not a reference");
				} else {
					// Generate mode skips references marked typing:reference/@inherited as true.
					// This is a different attribute from the typing:property one used for
					// properties.
					XmlNode inheritedNode = referenceMetadata.ParentNode.SelectSingleNode("typing:reference/@inherited", nsmgr);
					if (inheritedNode != null && inheritedNode.Value.ToLower() == "true")
						continue;
				}

				XmlNode aliasAttribute = referenceMetadata.SelectSingleNode("@alias");
				string mappingName = (aliasAttribute != null ?
					aliasAttribute.Value :
					referenceMetadata.ParentNode.LocalName);

				// Multiplicity decides the shape: "1" emits a single-reference property, "*" emits
				// a collection getter, and any other value throws.
				XmlNode multiplicityAttribute = referenceMetadata.ParentNode.SelectSingleNode("typing:reference/@multiplicity", nsmgr);
				if (multiplicityAttribute == null)
					throw new Exception("attribute multiplicity not found for property " + propertyName + " of type " + entityType.Name);

				if (multiplicityAttribute.Value == "1") {
					// A single reference reads through GetValue(this) cast to the declared type,
					// and writes through SetValue(this, value cast to IEntity), using an
					// ISingleReferenceWriter field.
					CodeMemberField factoryField = new CodeMemberField(typeof(ISingleReferenceWriter), propertyName + "Factory_");
					factoryField.Attributes = MemberAttributes.Static | MemberAttributes.Public;

					string propertyTypeName = referenceMetadata.ParentNode.SelectSingleNode("typing:reference/@type", nsmgr).Value;

					CodeMemberProperty codeProperty = new CodeMemberProperty();
					codeProperty.Attributes = MemberAttributes.Override;

					if (!generate)
						codeProperty.Type = new CodeTypeReference(pi.PropertyType);
					else {
						string[] parts = propertyTypeName.Split(',');
						codeProperty.Type = new CodeTypeReference(parts[0]);
					}

					if (!generate)
						codeProperty.Name = pi.Name;
					else
						codeProperty.Name = propertyName;

					if (!generate) {
						MethodInfo getMethod = pi.GetGetMethod(true);
						if (getMethod != null) {
							if (!getMethod.IsAbstract)
								throw new Exception("property " + propertyName + " of type " + entityType.FullName + " should be abstract");
							if (getMethod.IsPublic)
								codeProperty.Attributes |= MemberAttributes.Public;
							else
								codeProperty.Attributes |= MemberAttributes.Family;

							codeProperty.GetStatements.Add(
								new CodeMethodReturnStatement(
									new CodeCastExpression(
										(pi.PropertyType),
										new CodeMethodInvokeExpression(
											new CodeFieldReferenceExpression(
												new CodeTypeReferenceExpression(codeClass.Name),
												propertyName + "Factory_"),
												"GetValue",
												new CodeThisReferenceExpression()))));
						}

						MethodInfo setMethod = pi.GetSetMethod(true);
						if (setMethod != null) {
							if (!setMethod.IsAbstract)
								throw new Exception("property " + propertyName + " of type " + entityType.FullName + " should be abstract");
							if (setMethod.IsPublic)
								codeProperty.Attributes |= MemberAttributes.Public;
							else
								codeProperty.Attributes |= MemberAttributes.Family;

							codeProperty.SetStatements.Add(
								new CodeExpressionStatement(
									new CodeMethodInvokeExpression(
										new CodeFieldReferenceExpression(
											new CodeTypeReferenceExpression(codeClass.Name),
											propertyName + "Factory_"),
											"SetValue",
											new CodeThisReferenceExpression(),
											new CodeCastExpression(typeof(IEntity), new CodePropertySetValueReferenceExpression()))));
						}
					} else {
						string[] parts = propertyTypeName.Split(',');
						codeProperty.Attributes = MemberAttributes.Public;

						codeProperty.GetStatements.Add(
							new CodeMethodReturnStatement(
								new CodeCastExpression(
									parts[0],
									new CodeMethodInvokeExpression(
										new CodeFieldReferenceExpression(
												new CodeTypeReferenceExpression(entityName),
												propertyName + "Factory_"),
												"GetValue",
												new CodeThisReferenceExpression()))));

						codeProperty.Attributes = MemberAttributes.Public;

						codeProperty.SetStatements.Add(
							new CodeExpressionStatement(
								new CodeMethodInvokeExpression(
									new CodeFieldReferenceExpression(
										new CodeTypeReferenceExpression(entityName),
										propertyName + "Factory_"),
										"SetValue",
										new CodeThisReferenceExpression(),
										new CodeCastExpression(typeof(IEntity), new CodePropertySetValueReferenceExpression()))));
					}

					if (codeProperty.GetStatements.Count != 0 || codeProperty.SetStatements.Count != 0) {
						codeClass.Members.Add(factoryField);
						codeClass.Members.Add(codeProperty);
					}
				} else if (multiplicityAttribute.Value == "*") {
					// Non-generate collection properties must implement ICollection. Only a getter
					// is emitted, returning Collect(this) from an IReferenceWriter field.
					if (!generate && !typeof(ICollection).IsAssignableFrom(pi.PropertyType))
						throw new Exception("multiple reference property " + propertyName + " of type " + entityType.FullName + " should be a collection");

					CodeMemberField factoryField = new CodeMemberField(typeof(IReferenceWriter), propertyName + "Factory_");
					factoryField.Attributes = MemberAttributes.Static | MemberAttributes.Public;

					string propertyTypeName = referenceMetadata.ParentNode.SelectSingleNode("typing:reference/@type", nsmgr).Value;

					CodeMemberProperty codeProperty = new CodeMemberProperty();
					if (!generate) {
						codeProperty.Attributes = MemberAttributes.Override;
						codeProperty.Type = new CodeTypeReference(pi.PropertyType);
					} else {
						string[] parts = propertyTypeName.Split(',');
						codeProperty.Attributes = MemberAttributes.Public;
						codeProperty.Type = new CodeTypeReference(parts[0]);
					}

					if (!generate)
						codeProperty.Name = pi.Name;
					else
						codeProperty.Name = propertyName;

					if (!generate) {
						MethodInfo getMethod = pi.GetGetMethod(true);
						// A non-abstract collection getter leaves the entity's property as it is,
						// and no factory field is emitted for it.
						if (getMethod != null && getMethod.IsAbstract) {
							if (getMethod.IsPublic)
								codeProperty.Attributes |= MemberAttributes.Public;
							else
								codeProperty.Attributes |= MemberAttributes.Family;

							codeProperty.GetStatements.Add(
								new CodeMethodReturnStatement(
									new CodeMethodInvokeExpression(
										new CodeFieldReferenceExpression(
											new CodeTypeReferenceExpression(codeClass.Name),
											propertyName + "Factory_"),
											"Collect",
											new CodeThisReferenceExpression())));

							codeClass.Members.Add(factoryField);
							codeClass.Members.Add(codeProperty);
						}
					} else {
						codeProperty.Name = propertyName;
						codeProperty.Attributes = MemberAttributes.Public;
						// The final property type is IList, replacing the type set from @type
						// above.
						codeProperty.Type = new CodeTypeReference(typeof(IList));

						codeProperty.GetStatements.Add(
							new CodeMethodReturnStatement(
								new CodeMethodInvokeExpression(
									new CodeFieldReferenceExpression(
										new CodeTypeReferenceExpression(entityName),
										propertyName + "Factory_"),
										"Collect",
										new CodeThisReferenceExpression())));

						codeClass.Members.Add(factoryField);
						codeClass.Members.Add(codeProperty);
					} 
				} else
					throw new Exception("bad multiplicity value for property " + propertyName + " of type " + entityType.FullName);
			}

			// The backing field for the entity state is added last. The constructor and the State
			// getter above refer to it only by name.
			CodeMemberField state_ = new CodeMemberField(typeof(IEntityState), "state_");
			state_.Attributes = MemberAttributes.Private;

			codeClass.Members.Add(state_);

			return codeNamespace;
		}

		/// <summary>
		/// Compiles the unit with the C# CodeDOM provider. It references Mivirio.Relational,
		/// Mivirio.Object and the XML assembly. With a base assembly, it also references every
		/// module of that assembly and of each assembly it directly references, so generated
		/// subclasses can see the entity types.
		/// </summary>
		private static Assembly compileUnit(Assembly baseAssembly, CodeCompileUnit compunit) {
			CompilerParameters cp = new CompilerParameters();

			cp.ReferencedAssemblies.Add(Assembly.Load("Mivirio.Relational").Location);
			cp.ReferencedAssemblies.Add(Assembly.Load("Mivirio.Object").Location);
			cp.ReferencedAssemblies.Add(typeof(XmlNode).Assembly.Location);

			cp.TreatWarningsAsErrors = false;
			cp.WarningLevel = 4;
			cp.CompilerOptions = "/optimize";
			if (baseAssembly != null) {
				AssemblyName[] antecessors = baseAssembly.GetReferencedAssemblies();
				foreach (AssemblyName reference in antecessors) {
					Assembly ante = Assembly.Load(reference.FullName);
					Module[] anteMod = ante.GetModules();
					for (int i = 0; i < anteMod.Length; i++) {
						Module anteMd = anteMod[i];
						cp.ReferencedAssemblies.Add(anteMd.FullyQualifiedName);
					}
				}
				Module[] originalMod = baseAssembly.GetModules();
				for (int i = 0; i < originalMod.Length; i++) {
					Module originalMd = originalMod[i];
					cp.ReferencedAssemblies.Add(originalMd.FullyQualifiedName);
				}
			}
			// Only the exact setting value "false" writes the assembly to disk. A missing or any
			// other value compiles in memory.
			if (ConfigurationManager.AppSettings["MivirioCompileInMemory"] == "false")
				cp.GenerateInMemory = false;
			else
				cp.GenerateInMemory = true;
			cp.IncludeDebugInformation = false;
			// Temporary compiler files go to MivirioCompileRootFolder, which is created when
			// needed, or to the system temp path when the setting is empty.
			string tempFilesRoot = ConfigurationManager.AppSettings["MivirioCompileRootFolder"];
			if (!String.IsNullOrEmpty(tempFilesRoot)) {
				if (!Directory.Exists(tempFilesRoot)) {
					Directory.CreateDirectory(tempFilesRoot);
				}
			} else {
				tempFilesRoot = Path.GetTempPath();
			}
			cp.TempFiles = new TempFileCollection(tempFilesRoot);
			if (cp.GenerateInMemory) {
				cp.OutputAssembly = null;
			} else {
				string assemblyName;
				// The on-disk name is "_" plus the base assembly name, for example Shop gives
				// _Shop.dll in the root folder. Generate mode has no base assembly, so it uses a
				// random file name.
				if (baseAssembly != null)
					assemblyName = "_" + baseAssembly.GetName().Name;
				else
					assemblyName = "_" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
				cp.OutputAssembly = Path.Combine(tempFilesRoot, assemblyName + ".dll");
			}

			CodeDomProvider codeDomProvider = CodeDomProvider.CreateProvider("CSharp");

			string debugFolder = ConfigurationManager.AppSettings["MivirioDebugFolder"];
			// When MivirioDebugFolder is set and a base assembly exists, the generated C# source
			// is also written to "<assembly>_.cs" in that folder before compiling.
			if (!String.IsNullOrEmpty(debugFolder)) {
				if (baseAssembly != null) {
					string debugFile = Path.Combine(debugFolder, baseAssembly.GetName().Name + "_.cs");
					using (FileStream stream = new FileStream(debugFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
					using (TextWriter w = new StreamWriter(stream))
						codeDomProvider.GenerateCodeFromCompileUnit(compunit, w, null);
				}
			}

			CompilerResults cr = codeDomProvider.CompileAssemblyFromDom(cp, compunit);

			// Every compiler error is logged at debug level. Then the first error, with its line
			// and text, is thrown as the exception.
			if (cr.Errors.HasErrors) {
				foreach (CompilerError err in cr.Errors)
					log.Debug(err.Line + " : " + err.ErrorText);
				foreach (CompilerError errOut in cr.Errors) {
					throw new Exception(errOut.Line + " : " + errOut.ErrorText);
				}
			}

			return cr.CompiledAssembly;
		}

		[ReflectionPermission(SecurityAction.Demand)]
		private static void readEntityTyping(ObjectDomain domain, XmlNode metadata, XmlNamespaceManager nsmgr, Assembly implementationAssembly, bool generate) {
			try {
				Type entityType;
				if (!generate)
					entityType = getEntityType(metadata, nsmgr);
				else
					entityType = getEntityType(metadata, nsmgr, implementationAssembly);

				EntityData entityData = new EntityData(domain, entityType, metadata, nsmgr, implementationAssembly, generate);

				domain.RegisterEntityData(entityData.EntityType, entityData);

				readKeyFactory(domain, metadata, nsmgr, implementationAssembly, generate);
			} catch (TargetInvocationException e) {
				throw e.InnerException;
			}
		}

		[ReflectionPermission(SecurityAction.Demand)]
		private static void readEntityMapping(ObjectDomain domain, XmlNode metadata, XmlNamespaceManager nsmgr, Assembly implementationAssembly, bool generate) {
			XmlNode classNode = metadata.SelectSingleNode("mapping:entity/@class", nsmgr);
			if (classNode == null)
				throw new Exception("attribute mapping:entity/@class not found for type " + metadata.LocalName);

			string mapper = classNode.Value;

			Type mapperType = Type.GetType(mapper, true);

			try {
				Type entityType;
				if (!generate)
					entityType = getEntityType(metadata, nsmgr);
				else
					entityType = getEntityType(metadata, nsmgr, implementationAssembly);

				XmlNode abstractNode = metadata.SelectSingleNode("typing:entity/@abstract", nsmgr);

				EntityData entityData = domain.EntityInfos[entityType];

				// Generate mode passes the compiled class itself, and null when @abstract is
				// exactly "true". The other mode passes the generated Type_ class, or null for
				// abstract entities, which have no generated class.
				Type implementationClass = null;
				if (generate) {
					implementationClass = entityType;
					if (abstractNode != null && abstractNode.Value == "true")
						implementationClass = null;
				} else {
					if (abstractNode == null || abstractNode.Value != "true")
						implementationClass = getImplementationType(entityType, metadata, nsmgr, implementationAssembly);
				}

				ConstructorInfo ci = mapperType.GetConstructor(new Type[] { typeof(EntityData), typeof(Type), typeof(XmlNode), typeof(XmlNamespaceManager) });
				ci.Invoke(new object[] { entityData, implementationClass, metadata, nsmgr});
			} catch (TargetInvocationException e) {
				throw e.InnerException;
			}
		}

		[ReflectionPermission(SecurityAction.Demand)]
		private static void readPropertiesTyping(ObjectDomain domain, XmlNode metadata, XmlNamespaceManager nsmgr, Assembly implementationAssembly, bool generate) {
			XmlNode typeNode = metadata.SelectSingleNode("typing:entity/@type", nsmgr);
			Type entityType;
			if (!generate)
				entityType = Type.GetType(typeNode.Value, true);
			else {
				string entityTypeName = typeNode.Value.Split(',')[0];
				entityType = implementationAssembly.GetType(entityTypeName, true);
			}
			EntityData entityInfo = domain.EntityInfos[entityType];

			XmlNodeList properties = metadata.SelectNodes("*/mapping:property", nsmgr);
			foreach (XmlNode propertyMetadata in properties) {
				string name = propertyMetadata.ParentNode.LocalName;
				PropertyInfo pi = entityInfo.EntityType.GetProperty("m_" + name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.IgnoreCase);
				if (pi == null) {
					pi = entityInfo.EntityType.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.IgnoreCase);
					if (pi == null) {
						pi = entityInfo.EntityType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
						if (pi == null)
							throw new Exception("property " + name + " not found in type " + entityInfo.EntityType.Name);
					}
				}
				try {
					new PropertyData(entityInfo, pi, propertyMetadata);
				} catch (TargetInvocationException e) {
					throw e.InnerException;
				}
			}
		}

		[ReflectionPermission(SecurityAction.Demand)]
		private static void readPropertiesMapping(ObjectDomain domain, XmlNode metadata, XmlNamespaceManager nsmgr, Assembly implementationAssembly, bool generate) {
			XmlNode typeNode = metadata.SelectSingleNode("typing:entity/@type", nsmgr);
			Type entityType;
			if (!generate)
				entityType = Type.GetType(typeNode.Value, true);
			else
				entityType = implementationAssembly.GetType(typeNode.Value.Split(',')[0]);
			EntityData entityInfo = domain.EntityInfos[entityType];

			XmlNodeList properties = metadata.SelectNodes("*/mapping:property", nsmgr);
			foreach (XmlNode propertyMetadata in properties) {
				try {
					PropertyData propertyData = entityInfo.PropertyInfos[propertyMetadata.ParentNode.LocalName];
					XmlNode classAttribute = propertyMetadata.SelectSingleNode("@class");
					string className = (classAttribute != null ? classAttribute.Value : "Mivirio.Object.Relational.PropertyFactory, Mivirio.Object.Relational");
					Type propertyFactoryType = Type.GetType(className, true);
					ConstructorInfo ci = propertyFactoryType.GetConstructor(new Type[] { typeof(PropertyData), typeof(XmlNode) });
					if (ci == null)
						throw new Exception("constructor " + propertyFactoryType.FullName + "::.ctor(PropertyData, XmlNode) not found");
					IPropertyWriter propFactory = (IPropertyWriter)ci.Invoke(new object[] { propertyData, propertyMetadata });
				} catch (TargetInvocationException e) {
					throw e.InnerException;
				}
			}
		}

		/// <summary>
		/// Fills one generated static field. It does nothing for entities without an IEntityFactory
		/// service. Otherwise it finds "&lt;Name&gt;Factory_" on the implementation type, including
		/// public static fields inherited from generated base classes, asks the PropertyData for a
		/// service of the field's type, and stores it with a null target because the field is
		/// static.
		/// </summary>
		private static void initProperty(PropertyData propertyData) {
			EntityData entityInfo = propertyData.SourceData;
			IEntityFactory entityFactory = (IEntityFactory) entityInfo.GetService(typeof(IEntityFactory));
			if (entityFactory == null)
				return;

			Type entityType = entityFactory.ImplementationType;
			string factoryName = propertyData.Name + "Factory_";
			FieldInfo fi = entityType.GetField(factoryName, BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
			if (fi == null)
				throw new Exception("property " + factoryName + " not found in type " + entityType.Name);
			object value = propertyData.GetService(fi.FieldType);
			fi.SetValue(null, value);
		}

		[ReflectionPermission(SecurityAction.Demand)]
		private static void readReferencesTyping(ObjectDomain domain, XmlNode metadata, XmlNamespaceManager nsmgr, Assembly implementationAssembly, bool generate) {
			XmlNode typeNode = metadata.SelectSingleNode("typing:entity/@type", nsmgr);
			Type entityType;
			if (!generate)
				entityType = Type.GetType(typeNode.Value, true);
			else
				entityType = implementationAssembly.GetType(typeNode.Value.Split(',')[0], true);
			EntityData sourceData = domain.EntityInfos[entityType];

			XmlNodeList nodeReferences = metadata.SelectNodes("*/mapping:reference", nsmgr);
			foreach (XmlNode propertyMetadata in nodeReferences) {
				string referencedClassName = propertyMetadata.ParentNode.SelectSingleNode("typing:reference/@type", nsmgr).Value;
				Type relatedClass;
				if (!generate)
					relatedClass = Type.GetType(referencedClassName, true);
				else
					relatedClass = implementationAssembly.GetType(referencedClassName.Split(',')[0], true);
				EntityData targetData = domain.EntityInfos[relatedClass];

				try {
					XmlNode multiplicity = propertyMetadata.ParentNode.SelectSingleNode("typing:reference/@multiplicity", nsmgr);
					XmlNode adjacentMultiplicity = propertyMetadata.ParentNode.SelectSingleNode("typing:reference/@adjacentMultiplicity", nsmgr);
					string sourceMultiplicity = multiplicity == null ? null : multiplicity.Value;
					string targetMultiplicity = adjacentMultiplicity == null ? null : adjacentMultiplicity.Value;
					XmlNode parent = propertyMetadata.ParentNode.SelectSingleNode("typing:reference/@parent", nsmgr);
					bool isAggregation = multiplicity == null || multiplicity.Value == "1";
					ReferenceData referenceData = new ReferenceData(propertyMetadata.ParentNode.LocalName, parent == null ? null : parent.Value, sourceData, targetData, isAggregation, sourceMultiplicity, targetMultiplicity);
					EntityData entityInfo = domain.EntityInfos[entityType];
					entityInfo.RegisterReferenceData(propertyMetadata.ParentNode.LocalName, referenceData);
				} catch (TargetInvocationException e) {
					MessageBox.Show(domain.Name);
					throw e.InnerException;
				}
			}
		}

		[ReflectionPermission(SecurityAction.Demand)]
		private static void readReferencesMapping(ObjectDomain domain, XmlNode metadata, XmlNamespaceManager nsmgr, Assembly implementationAssembly, bool generate) {
			XmlNode typeNode = metadata.SelectSingleNode("typing:entity/@type", nsmgr);
			Type entityType;
			if (!generate)
				entityType = Type.GetType(typeNode.Value, true);
			else
				entityType = implementationAssembly.GetType(typeNode.Value.Split(',')[0], true);
			EntityData sourceData = domain.EntityInfos[entityType];

			XmlNodeList nodeReferences = metadata.SelectNodes("*/mapping:reference", nsmgr);
			foreach (XmlNode propertyMetadata in nodeReferences) {
				string handlerClassName = propertyMetadata.SelectSingleNode("@class").Value;
				Type relatedMapperClass = Type.GetType(handlerClassName, true);

				string typeName = propertyMetadata.ParentNode.SelectSingleNode("typing:reference/@type", nsmgr).Value;
				Type relatedClass;
				if (!generate)
					relatedClass = Type.GetType(typeName, true);
				else
					relatedClass = implementationAssembly.GetType(typeName.Split(',')[0], true);

				ConstructorInfo ci = relatedMapperClass.GetConstructor(new Type[] { typeof(ReferenceData), typeof(XmlNode) });
				if (ci == null)
					throw new Exception("constructor " + relatedMapperClass.FullName + "::.ctor(ReferenceData, XmlNode) not found");

				EntityData target = domain.EntityInfos[relatedClass];

				try {
					ReferenceData reference = sourceData.ReferenceInfos[propertyMetadata.ParentNode.LocalName];
					IService referenceMapper = (IService)ci.Invoke(new object[] { reference, propertyMetadata });
					referenceMapper.Initialize();
				} catch (TargetInvocationException e) {
					throw e.InnerException;
				}
			}
		}

		/// <summary>
		/// Works like initProperty, but the field name comes from TargetRole plus "Factory_". It
		/// also skips entities whose EntityData is abstract, as well as entities without an
		/// IEntityFactory.
		/// </summary>
		private static void initReference(ReferenceData referenceData) {
			EntityData sourceData = referenceData.SourceData;

			string factoryName = referenceData.TargetRole + "Factory_";
			IEntityFactory entityFactory = (IEntityFactory) sourceData.GetService(typeof(IEntityFactory));
			if (entityFactory != null && !entityFactory.EntityData.IsAbstract) {
				Type entityType = entityFactory.ImplementationType;
				FieldInfo fi = entityType.GetField(factoryName, BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
				if (fi == null)
					throw new Exception("property " + factoryName + " not found in type " + entityType.Name);
				object value = referenceData.GetService(fi.FieldType);
				fi.SetValue(null, value);
			}
		}

		[ReflectionPermission(SecurityAction.Demand)]
		private static void readKeyFactory(ObjectDomain domain, XmlNode metadata, XmlNamespaceManager nsmgr, Assembly implementationAssembly, bool generate) {
			XmlNode typeNode = metadata.SelectSingleNode("typing:entity/@type", nsmgr);
			Type entityType;
			if (!generate)
				entityType = Type.GetType(typeNode.Value, true);
			else {
				string entityTypeName = typeNode.Value.Split(',')[0];
				entityType = implementationAssembly.GetType(entityTypeName, true);
			}
			EntityData entityInfo = domain.EntityInfos[entityType];

			XmlNode keyNode = metadata.SelectSingleNode("mapping:entity/mapping:key", nsmgr);
			if (keyNode == null)
				throw new Exception("tag <mapping:key> not found for " + entityType.Name);
			XmlAttribute classNode = keyNode.Attributes["class"];
			if (classNode == null)
				throw new Exception("attribute mapping:key/@class not found for " + entityType.Name);
			Type keyType = Type.GetType(classNode.Value, true);
			ConstructorInfo constructor = keyType.GetConstructor(new Type[] { typeof(EntityData), typeof(XmlNode) });
			if (constructor == null)
				throw new Exception("constructor not found for type " + keyType.Name);
			try {
				entityInfo.OidData = (IOidData)constructor.Invoke(new object[] { entityInfo, keyNode });
			} catch (TargetInvocationException e) {
				throw e.InnerException;
			} catch (Exception) {
				throw;
			}
		}

		/// <summary>
		/// The logger is named after this class and receives the compiler errors from compileUnit.
		/// </summary>
		protected static ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
	}
}
