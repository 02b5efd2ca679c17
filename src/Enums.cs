/*
 * Enumerations for a field's value type, its cardinality contract and a time-span unit.
 */
namespace raksha{

public enum FieldType{
	String, Bytes, Boolean, Double, Float, Int32, Int64, Uint32, Uint64, Sint32, Sint64,
	DateTime, Duration, Colour, Formula, Enumeration, Embedded, Reference, ExtensionDictionary
}

public enum FieldContract{
	Optional, Required, Repeated
}

public enum TimeSpanUnit{
	None
}

}
