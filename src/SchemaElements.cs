/*
 * Defines the schema model that JsonFx reads and writes, where members marked JsonIgnore are left
 * out of the JSON. A top-level element holds one package, message or enumeration. Messages hold
 * FieldElements, and each field works out Scala type names, wire types, default values and
 * serializer prefixes from its FieldType and contract. Reference fields take these from the
 * primary key of the matching field in the root message of the referenced type's schema. Fields
 * also bind to C# fields by reflection and cache the FieldInfo. TypeElement resolves its runtime
 * Type lazily through the schema container.
 */
using System;
using JsonFx.Json;
using System.Linq;
using System.ComponentModel;
using System.Reflection;

namespace raksha{

/// <summary>
/// Base for all schema nodes. Sort is a no-op hook, and in this code only TopLevelElement and
/// MessageElement override it.
/// </summary>
public abstract class SchemaElement{
  [DefaultValue(null)]
  public string comment;
  [DefaultValue(false)]
  public bool deprecated;

  public virtual void Sort(){
	}
}

public class TopLevelElement: SchemaElement{
	[DefaultValue(null)]
	public PackageElement package;
	[DefaultValue(null)]
	public MessageElement message;
	[DefaultValue(null)]
	public EnumElement enumeration;
	[DefaultValue(null)]
	public string[] dependencies;
  /// <summary>
  /// Precedence is package, then message, then enumeration. A package always yields the fixed name
  /// "package". With none of the three set it returns null, and so does ToString.
  /// </summary>
  public string GetFilename()
  {
    if (package != null)
      return "package";
    if (message != null)
      return message.name;
    if (enumeration != null)
      return enumeration.name;
    return null;
  }

  /// <summary>
  /// Forwards to whichever children are set. Of these, only MessageElement reorders anything, by
  /// field tag.
  /// </summary>
  public override void Sort(){
    if(package != null) package.Sort();
    if(message != null) message.Sort();
    if(enumeration != null) enumeration.Sort();
  }

  public override string ToString ()
  {
    return GetFilename ();
  }
}

public class PackageElement: SchemaElement{
	public string name;
	[DefaultValue(null)]
	public string containerName;
	public string dataDir;
  [JsonIgnore]
  public string SourceProtoText;
  public string shortName {
    get {
      // Keeps the text after the last dot, so "a.b.Item" gives "Item". With no dot, LastIndexOf
      // returns -1, +1 makes 0, and the whole name comes back.
      return name == null ? null : name.Substring(name.LastIndexOf(".")+1);
    }
  }
	public bool crossReferencing = true;
}

public abstract class TypeElement : SchemaElement {
	public string name;
	/// <summary>
	/// The cache and the flag together make sure ResolveTypes is started at most once per element.
	/// </summary>
	private Type _type;
	private bool triedToResolveType;

	[JsonIgnore]
	public virtual string protobufName {
		get { return name; }
	}

	[JsonIgnore]
	public Type type {
		get {
			// Resolution is attempted only when a schema with a container is attached. The flag is
			// set before the call, so a read of this property during ResolveTypes does not start
			// it again. If _type is still null afterwards, later reads return null without
			// retrying.
			if (_type == null && !triedToResolveType && schema != null && schema.Container != null) {
				triedToResolveType = true;
				schema.Container.ResolveTypes (null, false);
			}
			return _type;
		}
		set { _type = value; }
	}


	[JsonIgnore]
	public PackageElement package;

	[JsonIgnore]
	public SuperSchema schema { get; internal set; }
}

public class EnumElement : TypeElement {
	public string parentClassName;
	public string defaultValue;
	public bool minimizeType;
	public EnumValueElement[] values = new EnumValueElement[0];
}

public class EnumValueElement: SchemaElement{
	public string name;
	/// <summary>
	/// -1 is the default tag for a value that has none.
	/// </summary>
	public int tag = -1;
}


public class FieldElement : SchemaElement {
	/// <summary>
	/// Suffixes used by the field getter to find the C# backing field: "owner" as a reference looks
	/// for "owner_id", and a DateTime "start" looks for "startMsecs".
	/// </summary>
	public const string REFERENCE_SUFFIX = "_id";
	public const string MSECS_SUFFUX = "Msecs";
	[DefaultValue(null)]
	public string name;
  [DefaultValue(FieldContract.Optional)]
  public FieldContract contract = FieldContract.Optional;
  public int tag = 0;
	[DefaultValue(FieldType.String)]
	public FieldType type = FieldType.String;
	[DefaultValue(null)]
	public string table = null;
	[DefaultValue(null)]
	public string tableField = null;
	[DefaultValue("id")]
	public string column = "id";
	[DefaultValue(null)]
	public string tablePackage = null;
	[DefaultValue(null)]
	public object defaultValue = null;
	[DefaultValue(true)]
	public bool jsonExtensionValues = true;
	[DefaultValue(null)]
	public string resourceType = null;
	[DefaultValue(null)]
	public IndexField[] indexes = new IndexField[0];
	[DefaultValue(null)]
	public string[] variables = null;
	[DefaultValue(null)]
	public LookupField[] lookups = new LookupField[0];
	[DefaultValue(TimeSpanUnit.None)]
	public TimeSpanUnit timeSpanUnit = TimeSpanUnit.None;
  [DefaultValue(0)]
  public bool isEnumBitfield = false;
  [DefaultValue(false)]
  public bool legacyExtensions = false;
	[DefaultValue(null)]
	public string category = null;
	[DefaultValue(false)]
	public bool isLabel = false;
	[DefaultValue(false)]
	public bool useCsharpList = false;
	[DefaultValue(false)]
	public bool packed = false;
	[JsonIgnore]
	public MessageElement Parent;
	[JsonIgnore]
	public TypeElement tableType;
  [JsonIgnore]
  public bool oneOfType = false;

	private FieldInfo _field;

	public void AddIndex(IndexField f) {
		Utils.AddToArray(ref indexes, f);
	}

	[JsonIgnore]
	public bool IsOptional {
		get { return contract == FieldContract.Optional; }
	}

	[JsonIgnore]
	public bool IsRepeated {
		get { return contract == FieldContract.Repeated; }
	}

	[JsonIgnore]
	public bool IsReference {
		get { return type == FieldType.Reference; }
	}

	/// <summary>
	/// Only Embedded fields report a Scala descriptor.
	/// </summary>
	[JsonIgnore]
	public bool hasScalaDescriptor {
		get {
			switch (type) {
			case FieldType.Embedded:
				return true;
			default:
				return false;
			}
		}
	}

	[JsonIgnore]
	public string scalaSerializerPrefix {
		get {
			switch (type) {
			case FieldType.Embedded:
			case FieldType.Enumeration:
				return qualifiedTable() + "." + scalaTypeName();
			case FieldType.ExtensionDictionary:
				return "StringKeyValuePair.StringKeyValuePair";
			case FieldType.DateTime:
				return "DATETIME";
			case FieldType.Duration:
				return "DURATION";
			default:
				return scalaWireFieldType;
			}
		}
	}

	[JsonIgnore]
	public string scalaName {
		get {
			string name = this.name;
			if (IsReference) {
				name = name + "Id";
			}
			if (name == "type") name = "`" + name + "`";
			if (isFormula) {
				name += "Raw";
			}
			return name;
		}
	}

	/// <summary>
	/// Searches the root message of the referenced type's schema. A match has a tableType with the
	/// same name, matches tableField when tableField is given, and has at least one index. It needs
	/// tableType to be set and returns null when nothing matches. Only scalaReferenceIndexProperty
	/// checks for that null, so the other reference getters require a match to exist.
	/// </summary>
	public FieldElement referenceInRoot() {
        return tableType.schema.GetRootMessage().fields.FirstOrDefault(element => element.tableType != null && element.tableType.name == tableType.name && 
                                                                        (string.IsNullOrEmpty(tableField) || tableField == element.name) &&
                                                                        element.indexes.Length > 0);
	}

	[JsonIgnore]
	public string scalaReferenceIndexProperty {
		get {
			var backRef = referenceInRoot();
			if (backRef == null) {
				Console.WriteLine("Missing root field, type " + tableType.name + " is not registered in root");
				return "MissingFromRootDatabase" + tableType.name;
			}
			var Pkey = backRef.tableMessage.GetPrimaryKey();
			var i = backRef.indexes.FirstOrDefault(indexField => indexField.fields.Length == 1 && indexField.fields[0] == Pkey.name);
			if (i == null) {
				Console.WriteLine("Missing index property" + tableType.name + " has no index with " + Pkey.name);
				return "MissingFromRootDatabase" + tableType.name;
			}
			return i.name;
			
		}
	}
	[JsonIgnore]
	public string scalaReferenceRoot {
		// The tablePackage prefix is added only when the referenced type lives in another schema
		// or tableType is null.
		get { return (isTableForeign ? tablePackage + "." : "") + tableType.schema.GetRootMessage().name; }
	}

	[JsonIgnore]
	public string scalaReferenceType {
		get { return qualifiedTable(); }
	}

	[JsonIgnore]
	public string scalaReferenceKeyType {
		get { return referenceInRoot().tableMessage.GetPrimaryKey().scalaType; }
	}

	[JsonIgnore]
	public string scalaReferenceInstanceRoot {
		get { return tableType.schema.GetRootMessage().name.LowerInitial(); }
	}

	[JsonIgnore]
	public string scalaWireFieldType {
		get {
			switch (type) {
			case FieldType.Boolean: return "BOOL";
			case FieldType.DateTime: return "INT64";
			case FieldType.Duration: return "INT64";
			case FieldType.Enumeration: return "ENUM";
			case FieldType.Reference: return referenceInRoot().tableMessage.GetPrimaryKey().scalaWireFieldType;
			case FieldType.Embedded: return "MESSAGE";
			case FieldType.Colour:
			case FieldType.Formula: return "STRING";
			default:
				return type.ToString().ToUpper();
			}
		}
	}

	/// <summary>
	/// A polymorphic target is named by its interface, such as "IItem". Otherwise tableType must be
	/// non-null.
	/// </summary>
	private string scalaTypeName()
	{
		if(tableMessage != null && tableMessage.polymorphic)
			return tableMessage.scalaInterfaceName;
		return tableType.name;
	}

	/// <summary>
	/// Prefixes the table type's package name when there is one, so "game.data" plus "Item" gives
	/// "game.data.Item", and no package gives just "Item".
	/// </summary>
	private string qualifiedTable()
	{
		string tableName = scalaTypeName();

		string packageName = "";
		if (tableType != null && tableType.package != null) {
			packageName = tableType.package.name;
		}
		if (string.IsNullOrEmpty (packageName)) {
			return tableName;
		} else {
			return packageName + "." + tableName;
		}
	}

	[JsonIgnore]
	public string scalaType {
		get {
			switch (type) {
			case FieldType.Embedded:
			case FieldType.Enumeration:
				return qualifiedTable();
			case FieldType.ExtensionDictionary:
				return "StringKeyStringValuePair";
			case FieldType.Bytes: return "ByteString";
			case FieldType.String:
			case FieldType.Colour:
				return "String";
			case FieldType.Formula:
				// In the database, the lifting of the wire value into a 
				// stronglytyped type will be delayed until a later stage in processing
				// and the formula will be fed from the wire value.
				return "String";
			case FieldType.Int32:
			case FieldType.Sint32:
			case FieldType.Uint32: return "Int";
			case FieldType.Int64:
			case FieldType.Sint64:
			case FieldType.Uint64: return "Long";
			case FieldType.Double: return "Double";
			case FieldType.Float: return "Float";
			case FieldType.Boolean: return "Boolean";
		case FieldType.Reference: return scalaReferenceKeyType;
			case FieldType.DateTime: return "DateTime";
			case FieldType.Duration: return "Duration";
			}
			// Types with no mapping come out as "UNKNOWN-" followed by the type name.
			return "UNKNOWN-" + type;
		}
	}

	[JsonIgnore]
	public string scalaBuilderType {
		// Repeated is checked before optional. A repeated Int32 gives
		// "scala.collection.mutable.ListBuffer[Int]", and an optional one gives "Option[Int]".
		get {
			if (IsRepeated) {
				return "scala.collection.mutable.ListBuffer[" + scalaType + "]";
			} else if (IsOptional)  {
				return "Option[" + scalaType + "]";
			} else
				return scalaType;
		}
	}

	[JsonIgnore]
	public bool isPrimitive {
		get {
			switch (type) {
			case FieldType.Boolean: 
			case FieldType.Double:
			case FieldType.Float:
			case FieldType.Int32:
			case FieldType.Int64:
			case FieldType.Uint32:
			case FieldType.Uint64:
			case FieldType.Sint32:
			case FieldType.Sint64:
			case FieldType.String: // though string is often not considered a primitive, db access works differently for strings
				return true;
			// A reference is primitive exactly when the primary key it points at is primitive.
			case FieldType.Reference:
				return referenceInRoot().tableMessage.GetPrimaryKey().isPrimitive;
			}
			return false;
		}
	}

	[JsonIgnore]
	public bool isNumeric {
		get {
			switch (type) {
			// DateTime and Duration count as numeric here, so csConvert fills them with zero when
			// empty.
			case FieldType.Double:
			case FieldType.DateTime:
			case FieldType.Duration:
			case FieldType.Float:
			case FieldType.Int32:
			case FieldType.Int64:
			case FieldType.Uint32:
			case FieldType.Uint64:
			case FieldType.Sint32:
			case FieldType.Sint64:
				return true;
			}
			return false;
		}
	}

	[JsonIgnore]
	public bool isFormula {
		get {
			switch (type) {
			case FieldType.Formula:
				return true;
			}
			return false;
		}
	}

	[JsonIgnore]
	public bool hasLookups {
		get { return lookups.Length > 0; }
	}

	[JsonIgnore]
	public string scalaTypeDefaultValue {
		get {
			// Contract comes before type: repeated gives "Nil" and optional gives "None". Required
			// numbers give "0" and booleans "false", references follow their key, and anything
			// else gives "null".
			if (IsRepeated) return "Nil";
			if (IsOptional) return "None";

			switch (type) {
			case FieldType.Double:
			case FieldType.Float:
			case FieldType.Int64:
			case FieldType.Int32:
			case FieldType.Sint64:
			case FieldType.Sint32:
			case FieldType.Uint64:
			case FieldType.Uint32:
				return "0";
			case FieldType.Boolean: return "false";
			case FieldType.Reference: return referenceInRoot().tableMessage.GetPrimaryKey().scalaTypeDefaultValue;
			}
			return "null";
		}
	}

	[JsonIgnore]
	public bool hasScalaDefaultValue {
		// Repeated and optional fields always have a default ("Nil"/"None"). Required fields have
		// one only if defaultValue is set.
		get { return defaultValue != null || IsOptional || IsRepeated; }
	}

	[JsonIgnore]
	public object scalaDefaultValue {
		get {
			if (IsRepeated) {
				return scalaTypeDefaultValue;
			} else {
				object defValue = defaultValue;
				if (type == FieldType.Duration) {
					defValue = "new Duration(" + defValue + ")";
				}
				if (type == FieldType.DateTime) {
					defValue = "new DateTime(" + defValue + ")";
				}
				if (type == FieldType.String || type == FieldType.Formula) {
					defValue = "\"" + defValue + "\"";
				}
				if (type == FieldType.Float) {
					defValue = defValue + "f";
				}
				if (type == FieldType.Enumeration) {
					defValue = table + "." + defValue;
				}
				if (type == FieldType.Reference) {
					if (referenceInRoot().tableMessage.GetPrimaryKey().type == FieldType.String) {
						defValue = "\"" + defValue + "\"";
					}
				}
				if (IsOptional && defaultValue != null) {
					return "Some(" + defValue + ")";
				} else if (defaultValue != null && type == FieldType.Enumeration) {
					return scalaType + "." + defaultValue;
				} else if (defaultValue == null) {
					return scalaTypeDefaultValue;
				} else {
					return defValue;
				}
			}
		}
	}

	[JsonIgnore]
	public object scalaBuilderValue {
		get {
			// Starting value for a builder: an empty ListBuffer of the Scala type, None, or the
			// type default.
			if (IsRepeated) return "scala.collection.mutable.ListBuffer.empty[" + scalaType + "]";
			if (IsOptional) return "None";
			return scalaTypeDefaultValue;
		}
	}

	[JsonIgnore]
	public bool isTableForeign {
		// Needs Parent to be set whenever tableType is not null.
		get { return tableType == null || tableType.schema != Parent.schema; }
	}

	[JsonIgnore]
	public MessageElement tableMessage {
		get { return tableType as MessageElement; }
	}

	[JsonIgnore]
	public EnumElement tableEnum {
		get { return tableType as EnumElement; }
	}

	[JsonIgnore]
	public SuperSchema schema {
		get { return Parent.schema; }
	}

	[JsonIgnore]
	public FieldInfo field
	{
		get
		{
			// Lookup runs only when Parent and its runtime type are known. The suffixed name is
			// tried first for references and for DateTime/Duration, then the plain name.
			// Type.GetField(string) finds only public fields. If no field is found, _field stays
			// null and the lookup is repeated on the next read.
			if (_field == null && Parent != null && Parent.type != null) 
			{
				var parentType = Parent.type;
				if (type == FieldType.Reference)
				{
					_field = parentType.GetField(name + REFERENCE_SUFFIX);
				}
				if (type == FieldType.DateTime || type == FieldType.Duration)
				{
					_field = parentType.GetField(name + MSECS_SUFFUX);
				}
				// In the majority of cases, this will be the field required
				if (_field == null) {
					_field = parentType.GetField (name);
				}
			}
			return _field; 
		}
		set { _field = value; }
	}

	[JsonIgnore]
	public Type csUnderlyingType()
	{
		// Peels an array to its element type, then Nullable<T> to T, then any other generic to its
		// first argument. So int?[] gives int and List<string> gives string. Throws if no field
		// was found.
		Type t = field.FieldType;
		if (t.IsArray) {
			t = t.GetElementType ();
		}
		if (t.IsGenericType) {
			if (t.GetGenericTypeDefinition () == typeof(Nullable<>))
				t = Nullable.GetUnderlyingType (t);
			else {
				t = t.GetGenericArguments ()[0];
			}
		}
		return t;
	}

	[JsonIgnore]
	public object csConvert(object value)
	{
		// Converts through the TypeCode of the underlying type. For an enum that is the code of
		// its integral base type.
		return Convert.ChangeType (value, Type.GetTypeCode (csUnderlyingType ()));
	}
	
	[JsonIgnore]
	public object csConvert(object value, object defaultValue)
	{
		// Null or empty string: references get the supplied default, and numeric fields get 0 in
		// their own type, so an empty Int64 gives 0L. Everything else gets the supplied default.
		// Non-empty values are converted as in the one-argument overload.
		if (value == null || (value is string && string.IsNullOrEmpty((string) value)))
		{
			// Primitive values need to be initialised, or out and ref parameters will not have
			// defaulted values
			if (IsReference)
				return defaultValue;
			if (isNumeric)
			{
				return Convert.ChangeType (0, Type.GetTypeCode (csUnderlyingType ()));
			}
			return defaultValue;
		}
		return Convert.ChangeType (value, Type.GetTypeCode (csUnderlyingType ()));
	}

	[JsonIgnore]
	public object csGetValue(object instance)
	{
		return field.GetValue (instance);
	}

	[JsonIgnore]
	public object csSetValue(object instance, object value)
	{
		object convertedValue = value;
		// Null and already assignable values are stored as they are, and anything else is
		// converted first. The returned value is the one actually stored.
		if (value != null && !field.FieldType.IsAssignableFrom (value.GetType ()))
		{
			convertedValue = Convert.ChangeType (value, Type.GetTypeCode (csUnderlyingType ()));
		}
		field.SetValue (instance, convertedValue);
		return convertedValue;
	}

  public override string ToString() 
  {
    return name;
  }
}

public class MessageElement : TypeElement {
	public FieldElement[] allFields;
	[JsonIgnore]
	public MessageElement[] ConcreteClasses
	{
		get
		{
			// Builds a fresh array on each read, with subclasses in registration order and this
			// message last, e.g. [A, B, this].
			MessageElement[] newArray = new MessageElement[SubClasses.Length+1];
			Array.Copy (SubClasses, newArray, SubClasses.Length);
			newArray[SubClasses.Length] = this;
			return newArray;
		}
	}
	[JsonIgnore]
	public MessageElement[] SubClasses = new MessageElement[0];

	internal void RegisterSubClass(MessageElement messageElement)
	{
		// The candidate must name this message as baseClass, and its resolved base must be
		// polymorphic, or an ArgumentException is thrown. The array then grows by one slot to
		// append it.
		if (!messageElement.isSubClass || !name.Equals (messageElement.baseClass))
		{
			throw new ArgumentException (
				string.Format (
					"This is not the subclass you are looking for. expecting {0}", name));
		}
		if (SubClasses == null)
		{
			SubClasses = new MessageElement[1];
		}
		else
		{
			Array.Resize (ref SubClasses, SubClasses.Length + 1);
		}
		SubClasses[SubClasses.Length - 1] = messageElement;
	}

	[JsonIgnore]
	public override string protobufName {
		// Message types get "TO" added for protobuf, so "Item" becomes "ItemTO".
		get { return name + "TO"; }
	}

	public bool hasScalaInterface {
		get {
			if (polymorphic)
				return true;
			var baseClassMessage = GetBaseClassMessage();
			if (baseClassMessage != null && baseClassMessage.polymorphic)
				return true;
			return false;
		}
	}

	public bool isSubClass
	{
		get
		{
			var cls = GetBaseClassMessage();
			return cls != null && cls.polymorphic;
		}
	}

	[JsonIgnore]
	public string scalaInstanceName {
		get { return name.LowerInitial(); }
	}

	/// <summary>
	/// Climbs base classes until one is polymorphic, so a chain C→B→A with A polymorphic gives
	/// "IA". It returns "CANNOT_FIND_BASE_TYPE" when the chain ends first.
	/// </summary>
	[JsonIgnore]
	public string scalaInterfaceName {
		get {
			if (polymorphic) return "I" + name;
			var baseClassMessage = GetBaseClassMessage();
			if (baseClassMessage != null)
				return baseClassMessage.scalaInterfaceName;
			return "CANNOT_FIND_BASE_TYPE";
		}
	}

	[JsonIgnore]
	public string scalaInterfaceFullName {
		get {
			if (polymorphic) return package.name + ".I" + name;
			var baseClassMessage = GetBaseClassMessage();
			if (baseClassMessage != null)
				return baseClassMessage.package.name + "." + baseClassMessage.scalaInterfaceName;
			return "CANNOT_FIND_BASE_TYPE";
		}
	}

	[JsonIgnore]
	public MessageElement GetBaseClassMessage()
	{
		// Needs schema to be set. isSubClass, hasScalaInterface and the interface names all depend
		// on this lookup.
		return schema.GetMessage(baseClass, baseClassPackage);
	}

	public override string ToString ()
	{
		return name;
	}

	public override void Sort(){
		// OrderBy is stable, so fields sharing a tag keep their declared order.
		fields = fields.OrderBy(f => f.tag).ToArray();
	}

	[DefaultValue(null)]
	public FieldElement[] database = null;

	public FieldElement[] GetDatabaseFields()
	{
		// Database tables are the repeated embedded fields.
		return Array.FindAll(fields, (f) => f.contract == FieldContract.Repeated && f.type == FieldType.Embedded);
	}

	public FieldElement GetDatabaseField (string tableName, string fieldName)
	{
		// An empty or null fieldName matches any field of the named table.
		return Array.Find(fields, (f) => f.contract == FieldContract.Repeated && f.type == FieldType.Embedded && f.table == tableName && (string.IsNullOrEmpty(fieldName) || f.name == fieldName));
	}

	public FieldElement GetPrimaryKey()
	{
		// Matches on primaryKey, which defaults to "id". Returns null when no field has that name.
		return Array.Find(fields, (f) => f.name == primaryKey);
	}

	public FieldElement[] GetAllFields(object value = null) {
		// With oneOf and no value, a copy of fields is cached in allFields and reused. With a
		// value, the oneOf entry named after the value's runtime type adds its message's fields
		// after the message's own fields, so [a,b] plus [x] gives [a,b,x]. That result is not
		// cached, and with no match fields itself is returned.
		if (oneOf != null && oneOf.Length > 0)
		{
            
			if (value == null)
			{
				if (allFields != null)
					return allFields;
				allFields = fields.ToArray ();
				return allFields;
			}
			else
			{
				var selected = Array.Find (oneOf, (f) => f.name == value.GetType().Name);
				if (selected != null)
				{
					var a = selected.tableMessage.fields;
                    
                    var nFields = new FieldElement[fields.Length + a.Length];
                    Array.Copy(fields, nFields, fields.Length);
                    Array.Copy(a, 0, nFields, fields.Length, a.Length);
                    return nFields;
				}
			}
			return fields;
		}
		if (!string.IsNullOrEmpty (baseField))
		{
			// now find the index of baseField;
			int index = Array.FindIndex(fields, item => item.name == baseField);
			// The field named baseField must exist, because FindIndex gives -1 otherwise. Its
			// table's fields go first and the field itself is dropped. For fields [a,B,c] with B
			// at index 1 and extra [x,y], the result length is 3+2-1=4: x and y fill slots 0 and
			// 1, a goes to slot 2, and c goes to slot 2+2-1=3, giving [x,y,a,c].
			MessageElement other = schema.GetMessage(fields[index].table, package.name);
			FieldElement[] extra = other.fields;
			FieldElement[] allFieldsInOrder = new FieldElement[fields.Length + extra.Length - 1];
			// take the first x
			Array.Copy(extra, allFieldsInOrder, extra.Length);
			if(index > 0)
				Array.Copy(fields, 0, allFieldsInOrder, extra.Length, index);
			// skip the next one
			index++;
			// copy the rest
			if(index < fields.Length)
				Array.Copy(fields, index, allFieldsInOrder, extra.Length + index - 1, fields.Length - index);
			return allFieldsInOrder;
		}
		// Own fields come first, then inherited ones. This rebuilds and overwrites the allFields
		// cache on every call.
		allFields = new FieldElement[fields.Length + inheritedFields.Length];
		Array.Copy(fields, allFields, fields.Length);
		Array.Copy(inheritedFields, 0, allFields, fields.Length, inheritedFields.Length);
		return allFields;

	}

	/// <summary>
	/// An explicit isLabel field wins, otherwise a field named "idlabel" in any letter case is
	/// used. Returns null when neither exists.
	/// </summary>
	public FieldElement GetLabelField() {
		var allFields = GetAllFields();
		var found = allFields.FirstOrDefault((f) => f.isLabel);
		if (found == null) {
			found = allFields.FirstOrDefault((f) => f.name.Equals ("idlabel", StringComparison.OrdinalIgnoreCase));
		}
		return found;
	}

	[DefaultValue(null)]
	public FieldElement[] oneOf = null;
	public FieldElement[] fields = new FieldElement[0];
	public FieldElement[] inheritedFields = new FieldElement[0];
	[DefaultValue("id")]
	public string primaryKey = "id";
	[DefaultValue(null)]
	public string baseField = null;
	[DefaultValue(null)]
	public string baseClass = null;
	[DefaultValue(null)]
	public string baseClassPackage = null;
	[DefaultValue(0)]
	public int baseClassTag = 0;
	[DefaultValue(false)]
	public bool allowReferences = false;
	[DefaultValue(false)]
	public bool storeAsYaml = false;
	[DefaultValue(false)]
	public bool polymorphic = false;
}

/// <summary>
/// An index lists the names of the fields it covers. scalaReferenceIndexProperty accepts only
/// indexes with exactly one field.
/// </summary>
public class IndexField: SchemaElement{
	public string name{get;set;}
	public string[] fields{get;set;}
}

public class LookupField: SchemaElement{
	public string name{get;set;}
	public string field{get;set;}
}

}
