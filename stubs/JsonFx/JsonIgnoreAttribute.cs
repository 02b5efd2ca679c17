// Stand-in for the JsonFx library, which is not served here: only the attribute that raksha uses.
// It marks a member that JSON serialisation leaves out.
using System;

namespace JsonFx.Json{

public class JsonIgnoreAttribute : Attribute{
}

}
