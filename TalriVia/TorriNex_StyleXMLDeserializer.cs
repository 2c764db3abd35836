/*
 * Fills an existing object from XML by reflection: each child element is matched by name to a
 * public field or property, and the member's type decides whether its text is stored as a string,
 * converted as a scalar, recursed into as a nested object, or expanded from grandchild elements
 * into an array or collection. An optional callback may claim any element first. Every level
 * shares one XmlReader, and each recursive call stops on its own end tag so the caller's next Read
 * moves past it.
 */
using System;
using System.Reflection;
using System.Xml;
using System.Collections;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Drawing;

namespace TalriVia {
public class FB_XML_DESERIALIZER {

    /// <summary>
    /// The callback gets the object being filled, the reader on the child element, a slash path
    /// such as Settings/Server, and the caller's data; returning true means it consumed that
    /// element and left the reader on the node to examine next.
    /// </summary>
    public delegate bool DESERIALIZE_FROM_XML_CALLBACK_DELEGATE (object deserialize_to_object, XmlReader input_xml, string object_path_name, object app_callback_data);

    /// <summary>
    /// Scans the current element's attributes: 'type' narrows type_attr only when Type.GetType
    /// resolves the name and the result is assignable to the declared type; 'null' sets null_attr
    /// whatever its value; any other attribute goes into attribute_table, which stays null when
    /// there are none.
    /// </summary>
    private static void get_type_and_null_attributes (XmlReader input_xml, ref Type type_attr, out bool null_attr, out Hashtable attribute_table) {

        null_attr = false;
        attribute_table = null;

        if (input_xml.HasAttributes) {
            while (input_xml.MoveToNextAttribute()) {
                if (input_xml.Name == "type") {
                    Type t = Type.GetType(input_xml.Value);
                    // On a member declared as object, a type attribute may only pick a value type
                    // or string, so a class name is ignored; e.g. type="System.Int32" gives int.
                    if (t != null && type_attr.IsAssignableFrom(t) && (type_attr != typeof(object) || t.IsValueType || t == typeof(string)))
                        type_attr = t;
                } // if
                else if (input_xml.Name == "null") {
                    null_attr = true;
                } // if
                else { // user callback attribute?
                    if (attribute_table == null)
                        attribute_table = new Hashtable();
                    attribute_table[input_xml.Name] = input_xml.Value;
                } // else
            } // while
            // Moves back from the attributes to the element node, which the caller's ReadString,
            // IsEmptyElement and Depth depend on.
            input_xml.MoveToElement();
        } // if

        // An object member without a usable type attribute is read as text, so <Value>abc</Value>
        // stores the string "abc".
        if (type_attr == typeof(object))
            type_attr = typeof(string);
        
    } // get_type_and_null_attributes

    /// <summary>
    /// Reads the children of the element the reader is on into deserialize_to_object. Children sit
    /// at depth + 1, and the loop returns on the end tag at depth or shallower. An empty path
    /// defaults to the object's runtime type name, and each member appends '/' plus its name.
    /// </summary>
    public static void deserialize_from_xml (object deserialize_to_object, XmlReader input_xml, DESERIALIZE_FROM_XML_CALLBACK_DELEGATE callback_delegate, string object_path_name, object app_callback_data) {

        int depth = input_xml.Depth;

        if (object_path_name == null || object_path_name == String.Empty)
            object_path_name = deserialize_to_object.GetType().Name;

        // A self-closing element has no end tag, so without this return the loop would read on
        // into the element's siblings and fill members from them.
        if (input_xml.IsEmptyElement)
            return;

        // a callback that handled an element leaves the reader on the next node to process
        bool skip_read = false;
        // When a callback claimed an element the reader already sits on the next node, so one Read
        // is skipped to keep that node.
        while (skip_read || input_xml.Read()) {

            skip_read = false;

            if (input_xml.NodeType == XmlNodeType.Element) {

                // Only direct children are matched; deeper nodes are consumed by ReadString and
                // recursive calls or stepped over by later Reads, which is also how elements
                // without a matching member are skipped.
                if (input_xml.Depth == depth + 1) {

                    MemberInfo[] member_info_array;
                    MemberInfo member_info;
                    PropertyInfo property_info = null;
                    FieldInfo    field_info    = null;
                    
                    // The element name is looked up as given, case-sensitively, among public
                    // instance members; if several share the name, only the first returned is
                    // used.
                    member_info_array = deserialize_to_object.GetType().GetMember (input_xml.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.GetField);
                    if (member_info_array != null && member_info_array.Length > 0 && (member_info = member_info_array[0]) != null) {

						Type p_type;

                        if ((member_info.MemberType & MemberTypes.Field) != 0) {

                            field_info = (FieldInfo) member_info;

							// Read-only and constant fields cannot be set, so the element is
							// skipped and its content stepped over by following Reads.
							if (field_info.IsInitOnly || field_info.IsLiteral) // read-only field?
								continue;
							
                            p_type = field_info.FieldType;

                        } // if MemberTypes.Field
                        else if ((member_info.MemberType & MemberTypes.Property) != 0) {

                            property_info = (PropertyInfo) member_info;

                            // Both accessors are needed, since nested objects are read from the
                            // property and then set back.
                            if (! (property_info.CanRead && property_info.CanWrite))
                                continue;

                            p_type = property_info.PropertyType;

                        } // if MemberTypes.Property
                        else
							continue;
						
                        if (p_type.BaseType == typeof(MulticastDelegate))
                            continue;

                        // The callback runs before attribute handling, so it sees the element
                        // untouched and can replace the built-in handling for that member.
                        if (callback_delegate != null) {
                            if (callback_delegate (deserialize_to_object, input_xml, object_path_name + '/' + member_info.Name, app_callback_data) == true) {
                                skip_read = true;
                                continue;
                            } // if
						} // if            
                        
                        bool null_attr;
                        Hashtable attribute_table;

                        // After this call p_type may be a narrower type named by the element's
                        // type attribute.
                        get_type_and_null_attributes (input_xml, ref p_type, out null_attr, out attribute_table);

                        // With a null attribute the member is set to null and the element's
                        // content is never read; later Reads step over it.
                        if (null_attr) {
                            if (field_info != null)
                                field_info.SetValue(deserialize_to_object, null);
                            else // property
                                property_info.SetValue(deserialize_to_object, null, null);
                        } // if
                        else {

                            Type ienum = null;
                            object sub_obj;

                            if (p_type == typeof(string)) {

                                string str = input_xml.ReadString();
                                if (field_info != null)
                                    field_info.SetValue(deserialize_to_object, str);
                                else // property
                                    property_info.SetValue(deserialize_to_object, str, null);

                            } // string
                            else if (p_type.IsPrimitive || p_type == typeof(DateTime) || p_type == typeof(TimeSpan) || p_type == typeof(Color)
                                     || p_type == typeof(decimal) || p_type == typeof(Guid) || Nullable.GetUnderlyingType(p_type) != null
                                     || ((ienum = p_type.GetInterface("IEnumerable")) == null
                                         && ! ((p_type.IsClass && ! p_type.IsArray) || p_type.BaseType == typeof(ValueType) || p_type.BaseType == typeof(object) || p_type.BaseType == typeof(MarshalByRefObject)))) {

                                // Reached for primitives, DateTime, TimeSpan, Color, decimal,
                                // Guid, nullables, and types that implement no IEnumerable and are
                                // neither non-array classes nor direct children of ValueType,
                                // object or MarshalByRefObject; enums land here because their base
                                // type is Enum. The ienum assignment in that condition runs
                                // whenever this branch is not taken, so the later branches can
                                // rely on it.
                                TypeConverter converter = null;
                                string value = input_xml.ReadString();

                                try {
                                    // Parsed with invariant culture and round-trip kind, so text
                                    // ending in Z comes back as Utc; a Kind attribute such as
                                    // Kind="local" then overrides the kind, matched
                                    // case-insensitively.
                                    if (p_type == typeof(DateTime)) {
                                        sub_obj = DateTime.Parse(value, System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.RoundtripKind);
                                        if (attribute_table != null && attribute_table.ContainsKey("Kind")) {
                                            sub_obj = DateTime.SpecifyKind((DateTime) sub_obj, (DateTimeKind) Enum.Parse (typeof(DateTimeKind), (string) attribute_table["Kind"], true));
                                        } // if
                                        if (field_info != null)
                                            field_info.SetValue(deserialize_to_object, sub_obj);
                                        else
                                            property_info.SetValue(deserialize_to_object, sub_obj, null);
                                    } // if
                                    else if ((converter = TypeDescriptor.GetConverter(p_type)) != null) {
                                        // A null conversion result leaves the member unchanged;
                                        // any exception from parsing or converting falls to the
                                        // catch, which tries the Color and enum fallbacks and
                                        // otherwise leaves the member as it was.
                                        if ((sub_obj = converter.ConvertFromString (value)) != null) {
                                            if (field_info != null)
                                                field_info.SetValue(deserialize_to_object, sub_obj);
                                            else // property
                                                property_info.SetValue(deserialize_to_object, sub_obj, null);
                                        } // if
                                    } // if
                                } catch {
                                    // A Color its converter rejects is retried as a signed ARGB
                                    // integer, e.g. -16777216 is 0xFF000000, opaque black;
                                    // failures here are ignored.
                                    if (p_type == typeof (Color)) {
                                        try {
                                            int c = int.Parse(value);
                                            Color color = Color.FromArgb(c);
                                            if (field_info != null)
                                                field_info.SetValue(deserialize_to_object, color);
                                            else // property
                                                property_info.SetValue(deserialize_to_object, color, null);
                                        } catch {}
                                    } // if
                                    else if (p_type.IsEnum && converter != null) {
                                        // An enum text the converter rejects is retried as hex:
                                        // the text after the first 'x' (checked before 'X') is
                                        // parsed and passed back as a decimal string, so "0x10"
                                        // becomes "16" and then enum value 16.
                                        try {
                                            int xi;
                                            if ((xi = value.IndexOf('x')) != -1 || (xi = value.IndexOf('X')) != -1) {
                                                uint hex_val = UInt32.Parse(value.Substring(xi+1), System.Globalization.NumberStyles.HexNumber);
                                                if ((sub_obj = converter.ConvertFromString(hex_val.ToString())) != null) {
                                                    if (field_info != null)
                                                        field_info.SetValue(deserialize_to_object, sub_obj);
                                                    else // property
                                                        property_info.SetValue(deserialize_to_object, sub_obj, null);
                                                } // if
                                            } // if
                                        } catch {}
                                    } // if
                                } // catch
                            } // if converted from string
                            else if (ienum == null) {

                                // An instance already in the member is filled in place; otherwise
                                // one is made with the public parameterless constructor, which
                                // throws when the type has none. The recursive call consumes
                                // everything up to this child's end tag.
                                if (field_info != null)
                                    sub_obj = field_info.GetValue(deserialize_to_object);
                                else // property
                                    sub_obj = property_info.GetValue(deserialize_to_object, null);

                                if (sub_obj == null)
                                    sub_obj = Activator.CreateInstance(p_type);

                                if (sub_obj != null)
                                    deserialize_from_xml (sub_obj, input_xml, callback_delegate, object_path_name + '/' + member_info.Name, app_callback_data);

                                // The value is set back even when it came from the member, because
                                // for a struct GetValue returns a boxed copy and the filled values
                                // would otherwise be lost.
                                if (field_info != null)
                                    field_info.SetValue(deserialize_to_object, sub_obj);
                                else // property
                                    property_info.SetValue(deserialize_to_object, sub_obj, null);

                            } // if nested object
                            else if (p_type.IsArray) {
                                // When is_primitive_array accepts the type, the element text is
                                // Base64: byte arrays take the decoded bytes directly, other
                                // element types are decoded with BinaryFormatter, and an empty
                                // payload gives a zero-length array.
                                if (FB_XML_SERIALIZER.is_primitive_array(p_type)) {
                                    byte[] by = Convert.FromBase64String (input_xml.ReadString());
                                    if (p_type.GetElementType() == typeof(byte)) {
                                        if (field_info != null)
                                            field_info.SetValue(deserialize_to_object, by);
                                        else // property
                                            property_info.SetValue(deserialize_to_object, by, null);
                                    } // if
                                    else if (by.Length > 0) {
                                        MemoryStream ms = new MemoryStream(by);
                                        BinaryFormatter bf = new BinaryFormatter();
                                        // The binder makes Deserialize throw for any type besides
                                        // this array type or its element type; that exception is
                                        // not caught here and leaves deserialize_from_xml.
                                        bf.Binder = new PRIMITIVE_ARRAY_BINDER(p_type);
                                        if ((sub_obj = bf.Deserialize(ms)) != null) {
                                            if (field_info != null)
                                                field_info.SetValue(deserialize_to_object, sub_obj);
                                            else // property
                                                property_info.SetValue(deserialize_to_object, sub_obj, null);
                                        } // if                                
                                    } // if
                                    else {
                                        sub_obj = Array.CreateInstance(p_type.GetElementType(), 0);
                                        if (field_info != null)
                                            field_info.SetValue(deserialize_to_object, sub_obj);
                                        else // property
                                            property_info.SetValue(deserialize_to_object, sub_obj, null);
                                    } // else
                                } // if
                                else {

                                    // Other arrays are gathered from grandchild elements into an
                                    // ArrayList and turned into a typed array at the end.
                                    ArrayList arr = new ArrayList();
                                    bool is_enum_flags = false;
                                    if (p_type.GetElementType().IsEnum) {
                                        object[] myAttributes = p_type.GetElementType().GetCustomAttributes(false);
                                        if (myAttributes.Length > 0) {
                                            foreach (object a in myAttributes) {
                                                if (a is FlagsAttribute) {
                                                    is_enum_flags = true;
                                                    break;
                                                } // if
                                            } // foreach
                                        } // if
                                    } // if
                                    // Items get the path member/ElementTypeName whatever their own
                                    // element names are.
                                    string new_object_path_name = object_path_name + '/' + member_info.Name + '/' + p_type.GetElementType().Name;
                                    if (! input_xml.IsEmptyElement) {
                                        bool skip_array_read = false;
                                        while (skip_array_read || input_xml.Read()) {
                                            skip_array_read = false;
                                            if (input_xml.NodeType == XmlNodeType.Element) {
                                                // Only grandchildren become items; deeper nodes
                                                // belong to an item's own recursive read.
                                                if (input_xml.Depth == depth + 2) {
                                                    if (p_type.GetElementType() == typeof(string)) {
                                                        arr.Add(input_xml.ReadString());
                                                    } // if
                                                    else if (p_type.GetElementType().IsEnum) {
                                                        // Flags enum items come from the element text, e.g.
                                                        // <Item>Read, Write</Item>, while plain enum items
                                                        // are named by the element itself, so <Red/> gives
                                                        // Red. Text the converter rejects drops that item.
                                                        string enum_str;
                                                        if (is_enum_flags)
                                                            enum_str = input_xml.ReadString();
                                                        else
                                                            enum_str = input_xml.Name;
                                                        try {
                                                            arr.Add(TypeDescriptor.GetConverter(p_type.GetElementType()).ConvertFromString(enum_str));
                                                        } catch {
                                                        }
                                                    } //
                                                    else if ((sub_obj = Activator.CreateInstance(p_type.GetElementType())) != null) {
                                                        // A callback that returns true takes over the item,
                                                        // which is then not added to the array.
                                                        if (callback_delegate != null) {
                                                            if (callback_delegate (sub_obj, input_xml, new_object_path_name, app_callback_data) == true) {
                                                                skip_array_read = true;
                                                                continue;
                                                            } // if
                                                        } // if
                                                        deserialize_from_xml (sub_obj, input_xml, callback_delegate, new_object_path_name, app_callback_data);
                                                        arr.Add(sub_obj);
                                                    } // if
                                                } // if
                                            } // if XmlNodeType.Element
                                            else if (input_xml.NodeType == XmlNodeType.EndElement && input_xml.Depth <= depth + 1) {
                                                // Stops at the array element's own end tag, leaving
                                                // the outer loop to Read past it.
                                                break;
                                            }// if
                                        } // while
                                    } // if
                                    Array ar;
                                    // With no items this stores a zero-length array rather than
                                    // leaving the member unchanged.
                                    if ((ar = arr.ToArray(p_type.GetElementType())) != null) {
                                        if (field_info != null)
                                            field_info.SetValue(deserialize_to_object, ar);
                                        else // property
                                            property_info.SetValue(deserialize_to_object, ar, null);
                                    } // if
                                } // else
                            } // if IsArray
                            else if (ienum != null) {

                                // A new collection is always built, so one already in the member
                                // is replaced, not appended to.
                                if ((sub_obj = Activator.CreateInstance(p_type)) != null) {

                                    // These interfaces decide how items are added: IDictionary.Add
                                    // for DictionaryEntry items, the generic Add from
                                    // ICollection<T>, or IList.Add.
                                    Type dictInterface = p_type.GetInterface("IDictionary");
                                    Type listInterface = p_type.GetInterface("IList");
                                    System.Reflection.MethodInfo genericAddMethodInfo = null;
                                    if (p_type.IsGenericType) {
                                        Type collType;
                                        if ((collType = p_type.GetInterface("ICollection`1")) != null) {
                                            genericAddMethodInfo = collType.GetMethod("Add");
                                        } // if
                                    } // if
                                    
                                    if (! input_xml.IsEmptyElement) {
                                        bool skip_item_read = false;
                                        while (skip_item_read || input_xml.Read()) {
                                            skip_item_read = false;
                                            if (input_xml.NodeType == XmlNodeType.Element) {
                                                if (input_xml.Depth == depth + 2) {
                                                    string subObjPathName = object_path_name + '/' + member_info.Name + '/' + input_xml.Name;
                                                    Type typeOfList;
                                                    // Item type is DictionaryEntry for dictionaries, the
                                                    // first generic argument for other generic
                                                    // collections, and otherwise object, which the
                                                    // attribute helper turns into string unless a type
                                                    // attribute names a value type.
                                                    if (dictInterface != null) {
                                                        typeOfList = typeof(DictionaryEntry);
                                                    } // if
                                                    else if (p_type.IsGenericType) {
                                                        typeOfList = p_type.GetGenericArguments()[0];
                                                    } // else
                                            		else {
                                                        typeOfList = typeof(object);
                                                    } // else
													
										            bool item_null_attr;
										            Hashtable item_attribute_table;
                                                    // Each item element's own type attribute can narrow
                                                    // the item type here.
                                                    get_type_and_null_attributes(input_xml, ref typeOfList, out item_null_attr, out item_attribute_table);
                                                    object item_obj;
                                                    // Non-generic lists of text, e.g. an ArrayList from
                                                    // <Item>abc</Item>, add the element text; a
                                                    // collection without IList drops it.
                                                    if (typeOfList == typeof(string) && !p_type.IsGenericType) {
                                                        if (listInterface != null)
                                                            ((IList) sub_obj).Add(input_xml.ReadString());
                                                    } // if
                                                    else if (p_type == typeof(System.Collections.Generic.Dictionary<string,string>)) {
                                                        // Each child is one entry keyed by its element name:
                                                        // after ReadString the reader is on the matching end
                                                        // tag, whose Name is the same, so <host>a</host>
                                                        // maps host to a.
                                                        string val = input_xml.ReadString();
                                                        ((System.Collections.Generic.Dictionary<string,string>) sub_obj).Add(input_xml.Name, val);
                                                    } // if
                                                    else if (typeOfList == typeof(string) && genericAddMethodInfo != null) {
                                                        genericAddMethodInfo.Invoke(sub_obj, new object[] {input_xml.ReadString()});
                                                    } // if
                                                    else if ((typeOfList.IsPrimitive || typeOfList == typeof(decimal) || typeOfList == typeof(Guid)) && genericAddMethodInfo != null) {
                                                        // Generic collections of primitives, decimal or Guid
                                                        // convert each item's text with the item type's
                                                        // converter; a conversion error is not caught here.
                                                        genericAddMethodInfo.Invoke(sub_obj, new object[] {TypeDescriptor.GetConverter(typeOfList).ConvertFromString(input_xml.ReadString())});
                                                    } // if
                                                    else if ((item_obj = Activator.CreateInstance(typeOfList)) != null) {
                                                        // Complex items are made with the parameterless
                                                        // constructor, then handed to the callback or filled
                                                        // recursively; a callback returning true keeps the
                                                        // item out of the collection.
                                                        if (callback_delegate != null) {
                                                            if (callback_delegate.Invoke (item_obj, input_xml, subObjPathName, app_callback_data) == true) {
                                                                skip_item_read = true;
                                                                continue;
                                                            } // if
                                                        } // if
                                                        deserialize_from_xml(item_obj, input_xml, callback_delegate, subObjPathName, app_callback_data);
                                                        // Dictionaries take only items that came out as
                                                        // DictionaryEntry, using the Key and Value the
                                                        // recursion filled into the boxed entry.
                                                        if (dictInterface != null) {
                                                            if (item_obj.GetType() == typeof(DictionaryEntry)) {
                                                                ((IDictionary) sub_obj).Add(((DictionaryEntry) item_obj).Key, ((DictionaryEntry) item_obj).Value);
                                                            } // if
                                                        } // if
                                                        else if (genericAddMethodInfo != null) {
                                                            genericAddMethodInfo.Invoke(sub_obj, new object[] {item_obj});
                                                        }
                                                        else if (listInterface != null) {
                                                            ((IList) sub_obj).Add(item_obj);
                                                        } // if
                                                    } // else
                                                } // if
                                            } // if Element
                                            else if (input_xml.NodeType == XmlNodeType.EndElement && input_xml.Depth <= depth + 1) {
                                                // Stops at the collection element's own end tag.
                                                break;
                                            } // if
                                        } // while
                                    } // if
                                    // The new collection is stored even when no items were read.
                                    if (field_info != null)
                                        field_info.SetValue(deserialize_to_object, sub_obj);
                                    else // property
                                        property_info.SetValue(deserialize_to_object, sub_obj, null);
                                } // if
                            } // else if IEnumerable 
                        } // else
                    } // if
                  } // if
            } // if Element
            else if (input_xml.NodeType == XmlNodeType.EndElement && input_xml.Depth <= depth) {
                // End tag of the element this call started on: returning here leaves the reader on
                // it, so the caller's next Read moves past.
                return;
            } // if
        } // while
    } // deserialize_from_xml

    /// <summary>
    /// These overloads pass null app data and, where omitted, a null path, which becomes the
    /// object's type name.
    /// </summary>
    public static void deserialize_from_xml (object deserialize_to_object, XmlReader input_xml, DESERIALIZE_FROM_XML_CALLBACK_DELEGATE callback_delegate, string object_path_name) {
        deserialize_from_xml (deserialize_to_object, input_xml, callback_delegate, object_path_name, null);
    } // deserialize_from_xml

    public static void deserialize_from_xml (object deserialize_to_object, XmlReader input_xml, DESERIALIZE_FROM_XML_CALLBACK_DELEGATE callback_delegate) {
        deserialize_from_xml (deserialize_to_object, input_xml, callback_delegate, null, null);
    } // deserialize_from_xml

    public static void deserialize_from_xml (object deserialize_to_object, XmlReader input_xml) {
        deserialize_from_xml (deserialize_to_object, input_xml, null, null, null);
    } // deserialize_from_xml

} // class

/// <summary>
/// Limits BinaryFormatter to one array shape by binding only the expected array type or its element
/// type.
/// </summary>
class PRIMITIVE_ARRAY_BINDER : SerializationBinder {

    private Type expected_type;

    public PRIMITIVE_ARRAY_BINDER (Type expected_type) {
        this.expected_type = expected_type;
    } // constructor

    public override Type BindToType (string assemblyName, string typeName) {

        // Resolves the serialized name with its assembly name; a name that does not resolve gives
        // null and is rejected below.
        Type t = Type.GetType(typeName + ", " + assemblyName);

        if (t != null && (t == expected_type || t == expected_type.GetElementType()))
            return t;

        throw new SerializationException("Unexpected type in serialized array: " + typeName);
    } // BindToType

} // class

/// <summary>
/// A parent-linked chain of objects, one node per level of a walk, for asking whether an object
/// already appears on the path from the current node up to the root.
/// </summary>
class RECURSION_OBJECT {
    public object object_node;
    public RECURSION_OBJECT parent_recursion_object;
        
    public RECURSION_OBJECT (object object_node, RECURSION_OBJECT parent_recursion_object) {
        this.object_node = object_node;
        this.parent_recursion_object = parent_recursion_object;
    } // constructor

    /// <summary>
    /// Compares by reference, not Equals, first with this node and then up through each parent, one
    /// recursive call per ancestor; with root A and child B, asking B's node about A returns true.
    /// </summary>
    public bool check_recursive_object_add (object object_to_add) {

        if (object.ReferenceEquals(object_to_add, object_node))
            return true;
        
        return parent_recursion_object != null && parent_recursion_object.check_recursive_object_add(object_to_add);
    } // check_recursive_object

} // class

} // namespace
