/*
 * Builds a small shop schema in code and prints what the library derives from it. The entries
 * declare a shop package whose Database root holds repeated Customer and Order tables indexed by
 * id. They also declare an Order with reference, optional, defaulted and enumeration fields, and a
 * polymorphic Shape with a Circle subclass. SchemaContainer.Add links these entries. The program
 * then prints file names, each Order field's Scala name, types and default, and how the customer
 * reference is looked up. It also prints Shape's concrete classes, and finally writes and reads
 * the reference on a shop.Order object.
 */
using System;
using System.Linq;
using raksha;

namespace shop{
	// The CLR class that the Order message binds to.
	public class Order{
		public long id;
		public long customer_id;
	}
}

namespace raksha.example{

public static class Program{
	/// <summary>
	/// The contract defaults to Required. The table names the message or enumeration behind an
	/// Embedded, Reference or Enumeration field.
	/// </summary>
	static FieldElement Field(string name, FieldType type, string table = null, FieldContract contract = FieldContract.Required, object defaultValue = null){
		return new FieldElement { name = name, type = type, table = table, contract = contract, defaultValue = defaultValue };
	}

	static TopLevelElement Message(string name, params FieldElement[] fields){
		return new TopLevelElement { message = new MessageElement { name = name, fields = fields } };
	}

	public static void Main(){
		// Main prints that the Order.customer reference is looked up in the root Database through
		// this customerById index.
		var customers = Field("customers", FieldType.Embedded, "Customer", FieldContract.Repeated);
		customers.AddIndex(new IndexField { name = "customerById", fields = new [] { "id" } });
		var orders = Field("orders", FieldType.Embedded, "Order", FieldContract.Repeated);
		orders.AddIndex(new IndexField { name = "orderById", fields = new [] { "id" } });
		var shape = Message("Shape", Field("id", FieldType.Int32));
		shape.message.polymorphic = true;
		var circle = Message("Circle", Field("radius", FieldType.Double));
		// Naming Shape as the base class makes Link register Circle among Shape's subclasses.
		circle.message.baseClass = "Shape";
		// The package entry supplies the package name and the root message name. Add keeps only
		// the first package entry it finds.
		var entries = new [] {
			new TopLevelElement { package = new PackageElement { name = "shop", containerName = "Database" } },
			Message("Database", customers, orders),
			Message("Customer", Field("id", FieldType.Int64), Field("name", FieldType.String)),
			Message("Order", Field("id", FieldType.Int64), Field("customer", FieldType.Reference, "Customer"),
				Field("placed", FieldType.DateTime, null, FieldContract.Optional),
				Field("weight", FieldType.Float, null, FieldContract.Optional, 1.5),
				Field("status", FieldType.Enumeration, "Status", FieldContract.Required, "Open")),
			shape, circle,
			new TopLevelElement { enumeration = new EnumElement { name = "Status" } },
		};
		var schema = new SchemaContainer().Add(entries);
		Console.WriteLine("files: " + string.Join(", ", entries.Select(e => e.GetFilename())));
		var order = schema.GetMessage("Order", null);
		foreach (var f in order.fields)
			Console.WriteLine(f.name + ": " + f.scalaName + " " + f.scalaType + " " + f.scalaBuilderType + " = " + f.scalaDefaultValue);
		// Fields keep their declared order, so index 1 is the customer reference.
		var customer = order.fields[1];
		Console.WriteLine("reference: " + customer.scalaReferenceIndexProperty + " in " + customer.scalaReferenceRoot + ", key " + customer.scalaReferenceKeyType);
		Console.WriteLine("Shape: " + string.Join(", ", shape.message.ConcreteClasses.Select(m => m.name)) + " through " + shape.message.scalaInterfaceFullName);
		var instance = new shop.Order();
		// The string is converted to the bound member's type before it is stored.
		customer.csSetValue(instance, "42");
		Console.WriteLine("customer binds to " + customer.field.Name + ", holds " + customer.csGetValue(instance));
	}
}

}
