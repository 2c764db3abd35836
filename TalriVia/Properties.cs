/*
 * Converts object graphs to and from .properties key/value text by reflection over public fields.
 * serialize walks an object recursively and writes one entry per leaf value, keyed by a slash path
 * that starts with the given name, such as "cfg/server/port"; array elements add their index as a
 * segment. deserialize reads the entries into a table and, for each key, walks the same path from
 * the root object, creating missing children and growing arrays, then converts the text and stores
 * it. Enums are written as their underlying integer and byte arrays as Base64, which are forms the
 * reading side converts back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections;
using System.Reflection;
using System.ComponentModel;

namespace TalriVia
{
    /// <summary>
    /// The FB_PROPERTIES_DESERIALIZER class provides some basic deserialization services
    /// converting .properties data to .NET objects
    /// </summary>
    public class FB_PROPERTIES_DESERIALIZER
    {
        /// <summary>
        /// root_obj is filled in place and nothing is returned; fields with no matching key keep
        /// their current values.
        /// </summary>
        public static void deserialize(TextReader tr, object root_obj)
        {
			Hashtable ht = FB_PROPERTIES_READER.parse(tr);

            // Hashtable keys come in no set order, so an index such as "a/items/3/x" may be
            // applied before "a/items/0/x"; each key grows its array as needed.
            IEnumerator e = ht.Keys.GetEnumerator();
            while(e.MoveNext())
            {
                // Each key is applied inside its own try, so a key with a non-numeric index, an
                // unconvertible value or a type without a parameterless constructor is dropped and
                // the remaining keys still load.
                try 
                {
                    string property_name = e.Current.ToString() ;
                    // A null value makes ToString throw here, and the catch below skips that key.
                    string property_val = ht[property_name].ToString();

                    if(property_val == null) continue;

                    string[] prop_hierarchy = property_name.Split(new char [] {'/'});
                    object cur_obj = root_obj;
                    Type t = null;
                    object parent_array = null;
                    FieldInfo parent_array_fi = null;
                    // A struct field is set on a boxed copy, so each copy is stored back into its
                    // owner once the key is applied, innermost first.
                    ArrayList struct_copies = new ArrayList();
                    // Starts at 1 because the first segment is the root name that serialize puts
                    // in front of every key; it is not compared with root_obj. For
                    // "cfg/items/2/name" the walk visits items, then 2, then name.
                    for(int i = 1; i < prop_hierarchy.Length; i++)
                    {
                        string child_name = prop_hierarchy[i];
                        Type cur_type =  cur_obj.GetType();
                        // Arrays of primitive elements are not walked here; an index under one
                        // reaches GetField, finds nothing and ends the key. A byte[] field is
                        // handled whole, as Base64, below.
                        if(cur_type.IsArray && ! cur_type.GetElementType().IsPrimitive) //array of non-primitive types
                        {
                            Array cur_array = (Array) cur_obj;
                            int array_index = Int32.Parse(child_name);
                            // Example: an array created with length 1 and the key
                            // "cfg/items/3/name" give a new length-4 array with element 0 copied.
                            // Resizing makes a different object, so it is stored through the field
                            // recorded when the walk entered this array.
                            if(cur_array.Length <= array_index)
                            {
                                Array new_array = Array.CreateInstance(cur_type.GetElementType(), array_index+1);
                                Array.Copy(cur_array, new_array, cur_array.Length);
                                cur_array = new_array;
                                parent_array_fi.SetValue(parent_array, cur_array);
                            }

                            // At the last segment only string elements receive the text; elements
                            // of other types are left unchanged.
                            if(i+1 >= prop_hierarchy.Length)
                            {
                                if(cur_type.GetElementType() == typeof(string))
                                    cur_array.SetValue(property_val, array_index);
                            } 
                            else
                            {
                                // A missing element is created with the element type's
                                // parameterless constructor and stored before the walk continues
                                // into it.
                                if((cur_obj = cur_array.GetValue(array_index)) == null)
                                {
                                    cur_obj =  Activator.CreateInstance(cur_type.GetElementType());
                                    cur_array.SetValue(cur_obj, array_index);
                                }
                            }
                        }
                        else 
                        {
                            // Only public fields are found; an unknown name ends this key, though
                            // the struct write-back below still runs.
                            FieldInfo fi = cur_type.GetField(child_name);
                            if(fi == null)
                                break;

                            t = fi.FieldType;
                            if(t == typeof(string))
                            {
                                fi.SetValue(cur_obj, property_val);
                                // continue moves to the next segment with cur_obj unchanged.
                                continue;
                            } 
                            if(t.IsArray && t.GetElementType() == typeof(byte))
                            {
                                // Blank or whitespace-only text clears the array rather than
                                // decoding to an empty one.
                                if(property_val.Trim() == String.Empty)
                                    fi.SetValue(cur_obj, null);
                                else
                                    fi.SetValue(cur_obj, System.Convert.FromBase64String(property_val));
                                continue;
                            }
                            else if(t.IsPrimitive || t.IsEnum)
                            {
                                // The converter accepts text such as "80" and, for enums, a member
                                // name or the decimal value that serialize writes.
                                TypeConverter tc = TypeDescriptor.GetConverter(t);
                                if(tc != null) 
                                {
                                    try
                                    {
                                        fi.SetValue(cur_obj, tc.ConvertFromString(property_val));
                                    }
                                    catch 
                                    {
                                        //if it's an enum try to convert from hex
                                        if(t.IsEnum)
                                        {
                                            try
                                            {
                                                int p;
                                                // Example: "0x1F" gives p = 1, "1F" parses to 31,
                                                // and "31" is passed to the converter. Text with no
                                                // x or X is left unset.
                                                if((p = property_val.IndexOf('x')) != -1 || (p = property_val.IndexOf('X')) != -1)
                                                {
                                                    uint uintval = UInt32.Parse(property_val.Substring(p+1), NumberStyles.HexNumber);
                                                    fi.SetValue(cur_obj, tc.ConvertFromString(uintval.ToString()));
                                                }
                                            }
                                            catch {}
                                        }
                                    }
                                }
                                continue;
                            }

                            // Any other field type at the last segment is not set.
                            if(i+1 >= prop_hierarchy.Length)
                            {
                                continue;
                            }
                            else if(t.IsArray) //subobject is an array
                            {
                                // The owner and field are recorded so that the array branch can
                                // store a grown array back in place of this one.
                                parent_array = cur_obj;
                                parent_array_fi = fi;
                            }


                            object child_obj;
                            // An existing child is reused. A new array starts with length 1 and is
                            // grown when an index needs it.
                            if((child_obj = fi.GetValue(cur_obj)) == null)
                            {
                                if(t.IsArray)
                                {
                                    child_obj = Array.CreateInstance(t.GetElementType(), 1);
                                }
                                else
                                {
                                    child_obj = Activator.CreateInstance(t);
                                }
                            }
                            // Storing the child attaches a newly created object to its owner
                            // before its own fields are set.
                            fi.SetValue(cur_obj, child_obj);
                            // Inserting at the front puts deeper structs first, so a struct inside
                            // a struct is written into its boxed owner before that owner is
                            // written into its own parent.
                            if(t.IsValueType)
                                struct_copies.Insert(0, new object[] {fi, cur_obj, child_obj});
                            cur_obj = child_obj;
                        }
                    }
                    foreach(object[] copy in struct_copies)
                        ((FieldInfo) copy[0]).SetValue(copy[1], copy[2]);
                }
                catch(System.Exception )
                {
                }
            }
            return;
        }
    }


    /// <summary>
    /// The FB_PROPERTIES_SERIALIZER class provides some basic serialization services
    /// for .NET objects.  The serialzer recursively iterates over an object & its
    /// members, creating an appropriate .properties file
    /// </summary>
    public class FB_PROPERTIES_SERIALIZER
    {
        /// <summary>
        /// obj must be non-null; obj_name becomes the first segment of every key written.
        /// </summary>
        public static void serialize(TextWriter tw, object obj, String obj_name)
        {
            // Elements are keyed by index, as in "cfg/items/0"; null elements are written as null,
            // strings as text, and anything else is recursed into, so its fields come out as
            // "cfg/items/0/name".
            if(obj.GetType().IsArray)
            {
                for(int i = 0; i < ((Array)obj).Length; i++) 
                {
                    object o;
                    if((o = ((Array)obj).GetValue(i)) == null)
                    {
                        FB_PROPERTIES_WRITER.write(tw, obj_name + "/" + i, null);
                        continue;
                    }
                    if(o.GetType() == typeof(string)) 
                    {
                        FB_PROPERTIES_WRITER.write(tw,  obj_name + "/" + i, o.ToString());
                        continue;
                    }
                    serialize(tw, o, obj_name + "/" + i);
                }
                return;
            }

            // GetFields returns public fields only, static ones included.
            FieldInfo [] fields = obj.GetType().GetFields();
            for(int i = 0; i < fields.Length; i++) 
            {
                // A field that throws is dropped and the remaining fields are still written.
                try {
                    FieldInfo fi = fields[i];

                    Type t = fi.FieldType;

                    // Readonly and const fields are skipped, so they never appear as keys.
                    if(fi.IsInitOnly || fi.IsLiteral)
                        continue;

                    object field_value;

                    if((field_value = fi.GetValue(obj)) == null)
                    {
                        FB_PROPERTIES_WRITER.write(tw, obj_name + "/" + fi.Name, null);
                        continue;
                    }
                    if(t.IsPrimitive || t == typeof(string))
                    {
                        FB_PROPERTIES_WRITER.write(tw, obj_name + "/" + fi.Name, field_value.ToString());
                        continue;
                    }
                    if(t.IsArray && t.GetElementType() == typeof(byte))
                    {
                        FB_PROPERTIES_WRITER.write(tw, obj_name + "/" + fi.Name, System.Convert.ToBase64String((byte [])field_value));
                        continue;
                    }
                    if(t.IsEnum)
                    {
                        // The enum is written as its underlying integer, so a member whose value
                        // is 2 becomes "2", which the reading converter parses back.
                        FB_PROPERTIES_WRITER.write(tw, obj_name + "/" + fi.Name, System.Convert.ChangeType(field_value, System.Enum.GetUnderlyingType(t)).ToString());
                        continue;
                    }

                    // Classes, structs and arrays other than byte[] are recursed into with the
                    // field name appended to the path.
                    serialize(tw, field_value, obj_name + "/" + fi.Name);
                    
                } 
                catch(Exception)
                {
                }
            }
        }
    }
}
