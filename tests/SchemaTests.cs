/*
 * Tests schema linking, code-facing names and CLR binding against two packages that share one
 * container. The constructor adds shop.model first: a Database root of indexed tables, an Order
 * with one field of nearly every kind, a Shape family, a view and a oneOf message. It then adds
 * shop.billing, whose Invoice references Order and whose Triangle extends Shape across packages.
 * This order is needed because billing's cross-package names are resolved at link time. xUnit
 * builds a new instance for each test, so a test that changes the fixture does not affect the
 * others.
 */
using System;
using System.Linq;
using raksha;
using Xunit;

namespace shop.model{
	// The CLR class that the schema's Order message binds to.
	public class Order{
		public long id;
		/// <summary>
		/// The tests expect the customer reference field to bind to this member.
		/// </summary>
		public long customer_id;
		/// <summary>
		/// The tests expect the placed DateTime field to bind to this member.
		/// </summary>
		public long placedMsecs;
		/// <summary>
		/// The tests expect int as the underlying type of the repeated tags field bound here.
		/// </summary>
		public int?[] tags;
		/// <summary>
		/// The Sint32 offset field binds here, and an empty string is expected to convert to 0.
		/// </summary>
		public int offset;
	}
}

namespace raksha.tests{

public class SchemaTests{
	static FieldElement Field(string name, FieldType type, string table = null, FieldContract contract = FieldContract.Required){
		return new FieldElement { name = name, type = type, table = table, contract = contract };
	}

	static FieldElement Table(string name, string table, params IndexField[] indexes){
		return new FieldElement { name = name, type = FieldType.Embedded, table = table, contract = FieldContract.Repeated, indexes = indexes };
	}

	static IndexField Index(string name, params string[] fields){
		return new IndexField { name = name, fields = fields };
	}

	static TopLevelElement Message(string name, params FieldElement[] fields){
		return new TopLevelElement { message = new MessageElement { name = name, fields = fields } };
	}

	/// <summary>
	/// Both packages live in this one container, so names can resolve across them.
	/// </summary>
	SchemaContainer container = new SchemaContainer();
	SuperSchema model, billing;

	public SchemaTests(){
		var shape = Message("Shape", Field("id", FieldType.Int32), Field("name", FieldType.String));
		shape.message.polymorphic = true;
		var circle = Message("Circle", Field("radius", FieldType.Double));
		circle.message.baseClass = "Shape";
		// The inherited fields are set by hand. Circle's GetAllFields is expected to return its
		// own radius field first, then Shape's id and name.
		circle.message.inheritedFields = shape.message.fields;
		var square = Message("Square", Field("side", FieldType.Double));
		// Customer is not polymorphic, so Square is expected to have no Scala interface and the
		// name CANNOT_FIND_BASE_TYPE.
		square.message.baseClass = "Customer";
		// Later lines address fields by position: 1 is customer, 3 is status, 9 is weight and 10
		// is discount.
		var order = Message("Order", Field("id", FieldType.Int64), Field("customer", FieldType.Reference, "Customer"),
			Field("placed", FieldType.DateTime, null, FieldContract.Optional), Field("status", FieldType.Enumeration, "Status"),
			Field("type", FieldType.String), Field("total", FieldType.Formula, null, FieldContract.Optional),
			Field("tags", FieldType.Int32, null, FieldContract.Repeated), Field("shape", FieldType.Reference, "Shape"),
			Field("courier", FieldType.Reference, "Courier"), Field("weight", FieldType.Float, null, FieldContract.Optional),
			Field("discount", FieldType.Float), Field("offset", FieldType.Sint32));
		// This lookup makes hasLookups true for the customer field.
		order.message.fields[1].lookups = new [] { new LookupField { name = "customerName", field = "name" } };
		order.message.fields[3].defaultValue = "Open";
		order.message.fields[9].defaultValue = 1.5;
		order.message.fields[10].defaultValue = 0.5;
		var view = Message("OrderView", Field("note", FieldType.String), Field("order", FieldType.Embedded, "Order"), Field("extra", FieldType.Int32));
		// OrderView's GetAllFields is expected to put Order's fields first and then note and
		// extra, leaving out the embedded order field itself.
		view.message.baseField = "order";
		var payment = Message("Payment", Field("amount", FieldType.Double));
		// Payment's variants are expected to be listed only when GetAllFields is given a matching
		// CLR object, such as a shop.model.Order.
		payment.message.oneOf = new [] { Field("Order", FieldType.Embedded, "Order"), Field("Customer", FieldType.Embedded, "Customer") };
		// The name field carries the label flag, so GetLabelField is expected to return it.
		var courier = Message("Courier", Field("id", FieldType.Int64), new FieldElement { name = "name", isLabel = true });
		model = container.Add(new [] {
			new TopLevelElement { package = new PackageElement { name = "shop.model", containerName = "Database" } },
			Message("Database", Table("customers", "Customer", Index("customerById", "id")),
				Table("orders", "Order", Index("orderByCustomer", "customer"), Index("orderById", "id")),
				Table("shapes", "Shape", Index("shapeByIdName", "id", "name")), Field("notes", FieldType.String, null, FieldContract.Repeated)),
			Message("Customer", Field("id", FieldType.Int64), Field("IdLabel", FieldType.String)),
			order, courier, shape, circle, square, view, payment,
			new TopLevelElement { enumeration = new EnumElement { name = "Status" } },
		});
		var invoice = Message("Invoice", Field("id", FieldType.String), Field("order", FieldType.Reference, "Order"));
		// tablePackage makes this reference resolve to shop.model's Order, so it counts as a
		// foreign table.
		invoice.message.fields[1].tablePackage = "shop.model";
		var triangle = Message("Triangle");
		triangle.message.baseClass = "Shape";
		// Triangle is linked after model, so it follows Circle in Shape's subclasses.
		triangle.message.baseClassPackage = "shop.model";
		billing = container.Add(new [] {
			new TopLevelElement { package = new PackageElement { name = "shop.billing", containerName = "Ledger" } },
			Message("Ledger", Table("invoices", "Invoice", Index("invoiceById", "id"))), invoice, triangle,
		});
	}

	/// <summary>
	/// Looks only in shop.model.
	/// </summary>
	MessageElement M(string name){
		return model.GetMessage(name, null);
	}

	/// <summary>
	/// Searches the messages of every package and returns the first name match. First throws if
	/// nothing matches.
	/// </summary>
	FieldElement F(string message, string field){
		return container.schemas.SelectMany(s => s.messages).First(m => m.name == message).fields.First(f => f.name == field);
	}

	[Fact]
	public void EntriesNameTheirFiles(){
		// A package entry's file name is "package", and its short name is the last dotted segment,
		// here "model".
		var package = new TopLevelElement { package = new PackageElement { name = "shop.model" } };
		Assert.Equal("package", package.GetFilename());
		Assert.Equal("model", package.package.shortName);
		Assert.Equal("Order", Message("Order").ToString());
		Assert.Equal("Status", new TopLevelElement { enumeration = new EnumElement { name = "Status" } }.GetFilename());
		// An entry with no package, message or enumeration has no file name.
		Assert.Null(new TopLevelElement().GetFilename());
	}

	[Fact]
	public void AddLinksThePackage(){
		Assert.Same(billing, container.GetSchema("shop.billing"));
		Assert.All(model.messages.Concat<TypeElement>(model.enumerations), m => { Assert.Same(model, m.schema); Assert.Same(model.package, m.package); });
		var customer = F("Order", "customer");
		Assert.Same(M("Order"), customer.Parent);
		Assert.Same(M("Customer"), customer.tableType);
		Assert.Same(model.enumerations[0], F("Order", "status").tableEnum);
		Assert.Same(M("Order"), M("Payment").oneOf[0].tableType);
		Assert.Same(M("Order"), F("Invoice", "order").tableType);
		Assert.Null(F("Order", "id").tableType);
		// Subclasses are listed in link order. Circle comes from model and Triangle from billing,
		// which was added later.
		Assert.Equal(new [] { "Circle", "Triangle" }, M("Shape").SubClasses.Select(m => m.name));
		Assert.Same(M("Order"), billing.GetMessage("Order", "shop.model"));
		Assert.Null(model.GetMessage("Nothing", null));
		// An unknown package gives null instead of throwing.
		Assert.Null(model.GetMessage("Order", "shop.none"));
		Assert.Equal("Ledger", billing.GetRootMessage().name);
	}

	[Fact]
	public void SortOrdersFieldsByTag(){
		// a and b share tag 1. The expected order keeps them as declared, so sorting keeps equal
		// tags in their original order.
		var entry = Message("Sorted", new FieldElement { name = "c", tag = 3 }, new FieldElement { name = "a", tag = 1 },
			new FieldElement { name = "b", tag = 1 }, new FieldElement { name = "d", tag = 2 });
		entry.Sort();
		Assert.Equal(new [] { "a", "b", "d", "c" }, entry.message.fields.Select(f => f.name));
	}

	[Fact]
	public void FieldsGiveScalaCode(){
		// The columns are: field name, scalaName, scalaType, scalaBuilderType, scalaDefaultValue,
		// scalaBuilderValue, wire type and serializer prefix. For example, a reference becomes
		// customerId of type Long, and the keyword type is backticked. The formula total becomes
		// an optional totalRaw, and the repeated tags get a ListBuffer with Nil as the default.
		var expected = new [] {
			new [] { "id", "id", "Long", "Long", "0", "0", "INT64", "INT64" },
			new [] { "customer", "customerId", "Long", "Long", "0", "0", "INT64", "INT64" },
			new [] { "placed", "placed", "DateTime", "Option[DateTime]", "None", "None", "INT64", "DATETIME" },
			new [] { "status", "status", "shop.model.Status", "shop.model.Status", "shop.model.Status.Open", "null", "ENUM", "shop.model.Status.Status" },
			new [] { "type", "`type`", "String", "String", "null", "null", "STRING", "STRING" },
			new [] { "total", "totalRaw", "String", "Option[String]", "None", "None", "STRING", "STRING" },
			new [] { "tags", "tags", "Int", "scala.collection.mutable.ListBuffer[Int]", "Nil", "scala.collection.mutable.ListBuffer.empty[Int]", "INT32", "INT32" },
		};
		foreach (var e in expected) {
			var f = F("Order", e[0]);
			Assert.Equal(e.Skip(1), new [] { f.scalaName, f.scalaType, f.scalaBuilderType, (string) f.scalaDefaultValue,
				(string) f.scalaBuilderValue, f.scalaWireFieldType, f.scalaSerializerPrefix });
		}
		// The order is: has default, optional, repeated, reference, primitive, numeric, formula,
		// has lookups, has descriptor. The next four lines give expected rows in this same order.
		var bools = new Func<FieldElement, bool>[] { f => f.hasScalaDefaultValue, f => f.IsOptional, f => f.IsRepeated, f => f.IsReference,
			f => f.isPrimitive, f => f.isNumeric, f => f.isFormula, f => f.hasLookups, f => f.hasScalaDescriptor };
		Assert.Equal(new [] { false, false, false, true, true, false, false, true, false }, bools.Select(b => b(F("Order", "customer"))));
		Assert.Equal(new [] { true, true, false, false, false, true, false, false, false }, bools.Select(b => b(F("Order", "placed"))));
		Assert.Equal(new [] { true, true, false, false, false, false, true, false, false }, bools.Select(b => b(F("Order", "total"))));
		// A repeated embedded table is expected to have a default and a Scala descriptor.
		Assert.Equal(new [] { true, false, true, false, false, false, false, false, true }, bools.Select(b => b(F("Database", "orders"))));
		Assert.Equal("shop.model.Order.Order", F("Database", "orders").scalaSerializerPrefix);
		// A table of the polymorphic Shape is typed by its interface.
		Assert.Equal("shop.model.IShape", F("Database", "shapes").scalaType);
	}

	[Fact]
	public void OptionalFieldsWrapTheirDefault(){
		var weight = F("Order", "weight");
		var discount = F("Order", "discount");
		// The optional weight wraps its default as Some(1.5f), while the required discount keeps a
		// plain 0.5f.
		Assert.Equal(new object[] { "Option[Float]", "Some(1.5f)" }, new [] { weight.scalaBuilderType, weight.scalaDefaultValue });
		Assert.Equal(new object[] { "Float", "0.5f" }, new [] { discount.scalaBuilderType, discount.scalaDefaultValue });
	}

	[Fact]
	public void ReferencesReachTheRootDatabase(){
		var customer = F("Order", "customer");
		// The customer reference is expected to resolve to Database's customers table through its
		// single-field id index.
		Assert.Same(F("Database", "customers"), customer.referenceInRoot());
		Assert.Equal(new [] { "customerById", "Database", "shop.model.Customer", "Long", "database" },
			new [] { customer.scalaReferenceIndexProperty, customer.scalaReferenceRoot, customer.scalaReferenceType,
				customer.scalaReferenceKeyType, customer.scalaReferenceInstanceRoot });
		Assert.False(customer.isTableForeign);
		var order = F("Invoice", "order");
		Assert.True(order.isTableForeign);
		// orders has orderByCustomer before orderById, yet orderById is expected. The root is
		// qualified because Invoice lives in another package.
		Assert.Equal(new [] { "orderById", "shop.model.Database", "shop.model.Order" },
			new [] { order.scalaReferenceIndexProperty, order.scalaReferenceRoot, order.scalaReferenceType });
	}

	[Fact]
	public void ReferencesWithoutRootIndexGiveAPlaceholder(){
		Assert.Equal("MissingFromRootDatabaseCourier", F("Order", "courier").scalaReferenceIndexProperty);
		// Courier has no table, and shapes has only a two-field index, so both references are
		// expected to get the placeholder.
		Assert.Equal("MissingFromRootDatabaseShape", F("Order", "shape").scalaReferenceIndexProperty);
	}

	[Fact]
	public void PolymorphicMessagesShareAnInterface(){
		var shape = M("Shape");
		var circle = M("Circle");
		var square = M("Square");
		// Concrete classes list the subclasses first, then the base message itself.
		Assert.Equal(new [] { "Circle", "Triangle", "Shape" }, shape.ConcreteClasses.Select(m => m.name));
		Assert.Same(shape, circle.GetBaseClassMessage());
		Assert.Same(M("Customer"), square.GetBaseClassMessage());
		Assert.Equal(new [] { false, true, false }, new [] { shape, circle, square }.Select(m => m.isSubClass));
		Assert.Equal(new [] { true, true, false }, new [] { shape, circle, square }.Select(m => m.hasScalaInterface));
		Assert.Equal(new [] { "IShape", "IShape", "CANNOT_FIND_BASE_TYPE" }, new [] { shape, circle, square }.Select(m => m.scalaInterfaceName));
		// Triangle, although in billing, is expected to share shop.model's interface.
		Assert.Equal("shop.model.IShape", billing.GetMessage("Triangle", null).scalaInterfaceFullName);
		Assert.Equal("shop.model.IShape", shape.scalaInterfaceFullName);
		// Message protobuf names are expected to gain a TO suffix, while enumerations keep their
		// name. The instance name lowers the first letter.
		Assert.Equal(new [] { "OrderTO", "order", "Status" }, new [] { M("Order").protobufName, M("Order").scalaInstanceName, model.enumerations[0].protobufName });
	}

	[Fact]
	public void MessagesListTheirFieldsAndTables(){
		Assert.Equal(new [] { "radius", "id", "name" }, M("Circle").GetAllFields().Select(f => f.name));
		var orderFields = M("Order").fields.Select(f => f.name);
		// Order's fields appear first, followed by the view's own note and extra fields.
		Assert.Equal(orderFields.Concat(new [] { "note", "extra" }), M("OrderView").GetAllFields().Select(f => f.name));
		var payment = M("Payment");
		Assert.Equal(new [] { "amount" }, payment.GetAllFields().Select(f => f.name));
		Assert.Equal(new [] { "amount" }.Concat(orderFields), payment.GetAllFields(new shop.model.Order()).Select(f => f.name));
		// An argument that matches no variant adds nothing.
		Assert.Equal(new [] { "amount" }, payment.GetAllFields("no variant").Select(f => f.name));
		Assert.Equal("name", M("Courier").GetLabelField().name);
		// Customer has no flagged label field, yet IdLabel is expected.
		Assert.Equal("IdLabel", M("Customer").GetLabelField().name);
		var database = M("Database");
		Assert.Equal(new [] { "customers", "orders", "shapes" }, database.GetDatabaseFields().Select(f => f.name));
		Assert.Equal("orders", database.GetDatabaseField("Order", null).name);
		// Asking for a field name that exists but is not an Order table gives null.
		Assert.Null(database.GetDatabaseField("Order", "notes"));
		Assert.Equal("id", M("Order").GetPrimaryKey().name);
		// Starting from null indexes, AddIndex is expected to append the indexes in call order.
		var field = new FieldElement { indexes = null };
		field.AddIndex(Index("byId", "id"));
		field.AddIndex(Index("byName", "name"));
		Assert.Equal(new [] { "byId", "byName" }, field.indexes.Select(i => i.name));
	}

	[Fact]
	public void FieldsBindToClrClasses(){
		var order = M("Order");
		// The test expects type to find shop.model.Order without ResolveTypes being called.
		// Customer has no matching class, so it stays null.
		Assert.Equal(typeof(shop.model.Order), order.type);
		Assert.Null(M("Customer").type);
		Assert.Equal(new [] { "id", "customer_id", "placedMsecs", "tags" },
			new [] { "id", "customer", "placed", "tags" }.Select(n => F("Order", n).field.Name));
		Assert.Equal(typeof(int), F("Order", "tags").csUnderlyingType());
		var id = F("Order", "id");
		Assert.Equal(5L, id.csConvert("5"));
		var instance = new shop.model.Order();
		Assert.Equal(7L, id.csSetValue(instance, "7"));
		Assert.Equal(7L, id.csGetValue(instance));
		// After type is set to null, it is expected to stay null when read back.
		order.type = null;
		Assert.Null(order.type);
	}

	[Fact]
	public void EmptyValuesAndMissingTypes(){
		// An empty string is expected to give the type's zero, 0, not the supplied 9.
		Assert.Equal(0L, F("Order", "id").csConvert("", 9L));
		Assert.Equal(0, F("Order", "offset").csConvert("", null));
		Assert.True(F("Order", "offset").isPrimitive);
		// For the customer reference, the supplied default "none" is expected back.
		Assert.Equal("none", F("Order", "customer").csConvert("", "none"));
		Assert.Equal("none", F("Order", "type").csConvert(null, "none"));
		// Customer and other messages have no CLR class, so requiring every type is expected to
		// throw.
		Assert.Throws<TypeLoadException>(() => container.ResolveTypes(null, true));
	}
}

}
