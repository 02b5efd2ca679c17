/*
 * Groups schemas by package and links the messages and enumerations inside each one. Add splits
 * the top-level entries into a package, messages and enumerations, registers the new schema in the
 * container, and then links it. Link ties each type to its schema and package and sets each
 * field's parent. It resolves each field's table name to a message or enumeration, possibly in a
 * package added earlier, and registers subclasses with their base message. A null or empty package
 * name means the current schema. ResolveTypes later binds messages and enumerations to CLR types.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

namespace raksha{

public class SchemaContainer{
	/// <summary>
	/// Schemas are kept in the order they were added. GetSchema returns the first one with a
	/// matching package name.
	/// </summary>
	public List<SuperSchema> schemas = new List<SuperSchema>();

	// Builds and links the schema of one package. A package that this one names in tablePackage or
	// baseClassPackage must be added first.
	public SuperSchema Add(IEnumerable<TopLevelElement> elements){
		var schema = new SuperSchema();
		schema.Container = this;
		// Only the first package entry is used. If there is none, the package is null, so
		// GetSchema never finds this schema and GetRootMessage cannot run.
		schema.package = elements.Select(e => e.package).FirstOrDefault(p => p != null);
		schema.messages = elements.Select(e => e.message).Where(m => m != null).ToArray();
		schema.enumerations = elements.Select(e => e.enumeration).Where(e => e != null).ToArray();
		// The schema is registered before Link runs, so a tablePackage that names this same
		// package still resolves.
		schemas.Add(schema);
		schema.Link();
		return schema;
	}

	public SuperSchema GetSchema(string packageName){
		return schemas.FirstOrDefault(s => s.package != null && s.package.name == packageName);
	}

	public void ResolveTypes(Assembly assembly, bool throwOnMissing){
		// A null assembly means every assembly loaded in the domain is searched, and the first
		// match wins.
		var assemblies = assembly != null ? new[] { assembly } : AppDomain.CurrentDomain.GetAssemblies();
		foreach (var schema in schemas) {
			foreach (TypeElement element in schema.messages.Concat<TypeElement>(schema.enumerations)) {
				// For example, package shop.model and message Order give the name
				// "shop.model.Order".
				string fullName = element.package == null ? element.name : element.package.name + "." + element.name;
				var type = assemblies.Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
				if (type == null && throwOnMissing)
					throw new TypeLoadException("No CLR type " + fullName);
				// Without throwOnMissing, an unmatched element gets null, which replaces any type
				// it had before.
				element.type = type;
			}
		}
	}
}

public class SuperSchema{
	public PackageElement package;
	public MessageElement[] messages = new MessageElement[0];
	public EnumElement[] enumerations = new EnumElement[0];
	public SchemaContainer Container { get; internal set; }

	internal void Link(){
		foreach (TypeElement element in messages.Concat<TypeElement>(enumerations)) {
			element.schema = this;
			element.package = package;
		}
		foreach (var message in messages) {
			// The oneOf variants are linked like ordinary fields, so each variant also gets a
			// parent and a tableType.
			foreach (var field in message.fields.Concat(message.oneOf ?? new FieldElement[0])) {
				field.Parent = message;
				if (!string.IsNullOrEmpty(field.table))
					field.tableType = GetTableType(field.table, field.tablePackage);
			}
		}
		// Subclasses are registered only after every field is linked. A base class in another
		// package must already be in the container.
		foreach (var message in messages.Where(m => m.isSubClass))
			message.GetBaseClassMessage().RegisterSubClass(message);
	}

	private SuperSchema GetPackageSchema(string packageName){
		return string.IsNullOrEmpty(packageName) ? this : Container.GetSchema(packageName);
	}

	private TypeElement GetTableType(string name, string packageName){
		var schema = GetPackageSchema(packageName);
		if (schema == null)
			return null;
		// Messages are searched before enumerations. The result is null when neither matches or
		// when the package is unknown.
		return (TypeElement) schema.messages.FirstOrDefault(m => m.name == name) ?? schema.enumerations.FirstOrDefault(e => e.name == name);
	}

	public MessageElement GetMessage(string name, string packageName){
		var schema = GetPackageSchema(packageName);
		return schema == null ? null : schema.messages.FirstOrDefault(m => m.name == name);
	}

	public MessageElement GetRootMessage(){
		// containerName names the root message, for example "Database".
		return GetMessage(package.containerName, null);
	}
}

}
