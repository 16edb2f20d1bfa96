/*
 * Holds one script value as an immutable tagged union: Kind picks which private field carries
 * meaning, and each factory sets only that field, leaving the rest at their defaults. Callers read
 * values back through the Try methods, which report whether the kind matched.
 */
using System; using System.Globalization;
namespace XivAccess.World;
internal readonly struct LuaValue : IEquatable<LuaValue>
{ private readonly double number;private readonly string text;private readonly int id;private readonly bool flag;
 private LuaValue(LuaKind kind,double number=0,string?text=null,int id=0,bool flag=false){Kind=kind;this.number=number;this.text=text;this.id=id;this.flag=flag;}
 public LuaKind Kind{get;}
 /// <summary>
 /// Only nil and false are falsy; zero and the empty string count as true.
 /// </summary>
 public static LuaValue Nil=>default;public bool IsTruthy=>Kind switch{LuaKind.Nil=>false,LuaKind.Boolean=>flag,_=>true};
 public static LuaValue Boolean(bool value)=>new(LuaKind.Boolean,flag:value);
 public static LuaValue Number(double value)=>new(LuaKind.Number,number:value);
 public static LuaValue String(string value)=>new(LuaKind.String,text:value??throw new ArgumentNullException(nameof(value)));
 public static LuaValue HostObject(int id)=>new(LuaKind.HostObject,id:id);
 public static LuaValue Function(string bindingName)=>new(LuaKind.Function,text:bindingName??throw new ArgumentNullException(nameof(bindingName)));
 /// <summary>
 /// On a kind mismatch the out value is still written, taking the unused field, which the factories
 /// leave at zero or false.
 /// </summary>
 public bool TryNumber(out double value){value=number;return Kind==LuaKind.Number;}public bool TryBoolean(out bool value){value=flag;return Kind==LuaKind.Boolean;}
 /// <summary>
 /// A mismatched string or function read yields string.Empty rather than null.
 /// </summary>
 public bool TryString(out string value){value=Kind==LuaKind.String?text!:string.Empty;return Kind==LuaKind.String;}public bool TryHostObject(out int value){value=id;return Kind==LuaKind.HostObject;}public bool TryFunction(out string bindingName){bindingName=Kind==LuaKind.Function?text!:string.Empty;return Kind==LuaKind.Function;}
 /// <summary>
 /// double.Equals makes NaN equal NaN, unlike ==; strings and functions compare their text
 /// ordinally.
 /// </summary>
 public bool Equals(LuaValue other) =>Kind==other.Kind&&(Kind switch{LuaKind.Nil=>true,LuaKind.Boolean=>flag==other.flag,LuaKind.Number=>number.Equals(other.number),LuaKind.HostObject=>id==other.id,_=>string.Equals(text,other.text,StringComparison.Ordinal)});
 public override bool Equals(object? obj)=>obj is LuaValue other&&Equals(other);public override int GetHashCode()=>HashCode.Combine(Kind,number,text,id,flag);
 /// <summary>
 /// The round-trip format with invariant culture keeps number text independent of the current
 /// culture; string text is quoted but not escaped.
 /// </summary>
 public override string ToString()=>Kind switch{LuaKind.Nil=>"nil",LuaKind.Boolean=>flag?"true":"false",LuaKind.Number=>number.ToString("R",CultureInfo.InvariantCulture),LuaKind.String=>"'"+text+"'",LuaKind.HostObject=>$"host object {id}",_=>"function "+text};
}
