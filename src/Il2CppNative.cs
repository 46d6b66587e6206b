/*
 * Declares P/Invoke bindings to the il2cpp runtime exports in GameAssembly, plus one helper that
 * turns the runtime's UTF-8 name pointers into managed strings. Lookups run as a chain of opaque
 * handles: domain to assemblies, assembly to image, then image to classes, and class to methods,
 * fields and nested types. Only the runtime can interpret these IntPtr handles, and a zero handle
 * means nothing was found. Callers use the results to read or write fields, create objects and
 * arrays, and invoke methods through il2cpp_runtime_invoke.
 */
using System;
using System.Runtime.InteropServices;

namespace VelleLix;

/// <summary>
/// The il2cpp runtime functions we read the game's state through. UTF-8, cdecl,
/// all exported by GameAssembly. Everything works on raw IntPtr handles.
/// </summary>
public static class Il2CppNative
{
    /// <summary>
    /// DllImport adds the platform extension itself, so on Windows this resolves to
    /// GameAssembly.dll.
    /// </summary>
    const string GA = "GameAssembly";
    const CallingConvention C = CallingConvention.Cdecl;

    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_domain_get();
    /// <summary>
    /// Returns a runtime-owned array of assembly handles, and size holds its element count, so
    /// index the pointer from zero to size minus one.
    /// </summary>
    [DllImport(GA, CallingConvention = C)] public static extern unsafe IntPtr* il2cpp_domain_get_assemblies(IntPtr domain, out UIntPtr size);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_assembly_get_image(IntPtr assembly);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_image_get_name(IntPtr image);
    [DllImport(GA, CallingConvention = C)] public static extern UIntPtr il2cpp_image_get_class_count(IntPtr image);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_image_get_class(IntPtr image, UIntPtr index);
    /// <summary>
    /// Namespace and name are passed as null-terminated UTF-8, and an unknown class gives a zero
    /// handle.
    /// </summary>
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_class_from_name(IntPtr image, [MarshalAs(UnmanagedType.LPUTF8Str)] string ns, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    /// <summary>
    /// This is an iterator call. Start iter at IntPtr.Zero and pass the same variable each time;
    /// each call returns the next method, and zero once all are listed. Fields and nested types
    /// work the same way.
    /// </summary>
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_class_get_methods(IntPtr klass, ref IntPtr iter);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_class_get_parent(IntPtr klass);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_class_get_name(IntPtr klass);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_class_get_namespace(IntPtr klass);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_class_get_type(IntPtr klass);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_method_get_name(IntPtr method);
    [DllImport(GA, CallingConvention = C)] public static extern uint il2cpp_method_get_param_count(IntPtr method);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_method_get_param(IntPtr method, uint index);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_method_get_return_type(IntPtr method);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_type_get_name(IntPtr type);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_type_get_object(IntPtr type);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_object_new(IntPtr klass);
    /// <summary>
    /// Returns a pointer to the value inside a boxed object, just past its header, as needed for
    /// value-typed invoke results.
    /// </summary>
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_object_unbox(IntPtr obj);

    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_object_get_class(IntPtr obj);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_object_get_virtual_method(IntPtr obj, IntPtr method);
    /// <summary>
    /// args holds one pointer per parameter: the address of the value for value types, or the
    /// object itself for reference types. If the method throws, exc receives the exception object,
    /// so zero it before the call and check it afterwards.
    /// </summary>
    [DllImport(GA, CallingConvention = C)] public static extern unsafe IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** args, ref IntPtr exc);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_string_new([MarshalAs(UnmanagedType.LPUTF8Str)] string str);
    [DllImport(GA, CallingConvention = C)] public static extern void il2cpp_free(IntPtr ptr);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_class_get_nested_types(IntPtr klass, ref IntPtr iter);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_class_get_fields(IntPtr klass, ref IntPtr iter);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_field_get_name(IntPtr field);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_field_get_type(IntPtr field);
    [DllImport(GA, CallingConvention = C)] public static extern int il2cpp_field_get_flags(IntPtr field);
    /// <summary>
    /// Gives the byte offset of an instance field from the start of the object, header included.
    /// </summary>
    [DllImport(GA, CallingConvention = C)] public static extern UIntPtr il2cpp_field_get_offset(IntPtr field);
    /// <summary>
    /// value must point to storage at least as large as the field's type, because the runtime
    /// copies the field into it.
    /// </summary>
    [DllImport(GA, CallingConvention = C)] public static extern unsafe void il2cpp_field_static_get_value(IntPtr field, void* value);
    [DllImport(GA, CallingConvention = C)] public static extern unsafe void il2cpp_field_get_value(IntPtr obj, IntPtr field, void* value);
    /// <summary>
    /// The export returns a one-byte bool, and I1 stops the marshaller reading it as a four-byte
    /// Win32 BOOL.
    /// </summary>
    [DllImport(GA, CallingConvention = C)]
    [return: MarshalAs(UnmanagedType.I1)] public static extern bool il2cpp_class_is_enum(IntPtr klass);
    [DllImport(GA, CallingConvention = C)] public static extern uint il2cpp_method_get_flags(IntPtr method, out uint iflags);
    [DllImport(GA, CallingConvention = C)] public static extern int il2cpp_type_get_type(IntPtr type);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_class_from_type(IntPtr type);
    /// <summary>
    /// Points at the string's UTF-16 characters, which are not zero-terminated, so read exactly
    /// il2cpp_string_length of them.
    /// </summary>
    [DllImport(GA, CallingConvention = C)] public static extern unsafe char* il2cpp_string_chars(IntPtr str);
    [DllImport(GA, CallingConvention = C)] public static extern int il2cpp_string_length(IntPtr str);

    [DllImport(GA, CallingConvention = C)]
    [return: MarshalAs(UnmanagedType.I1)] public static extern bool il2cpp_class_is_assignable_from(IntPtr klass, IntPtr oklass);

    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_class_get_field_from_name(IntPtr klass, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(GA, CallingConvention = C)] public static extern unsafe void il2cpp_field_set_value(IntPtr obj, IntPtr field, void* value);

    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_array_new(IntPtr elementClass, nuint length);
    /// <summary>
    /// Runs the class's static constructor if it has not run yet, and static field reads depend on
    /// this.
    /// </summary>
    [DllImport(GA, CallingConvention = C)] public static extern void il2cpp_runtime_class_init(IntPtr klass);
    /// <summary>
    /// The returned handle keeps obj from being collected until il2cpp_gchandle_free releases it.
    /// </summary>
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_gchandle_new(IntPtr obj, [MarshalAs(UnmanagedType.I1)] bool pinned);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_gchandle_get_target(IntPtr handle);
    [DllImport(GA, CallingConvention = C)] public static extern void il2cpp_gchandle_free(IntPtr handle);

    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_class_get_static_field_data(IntPtr klass);
    [DllImport(GA, CallingConvention = C)] public static extern IntPtr il2cpp_field_get_parent(IntPtr field);

    /// <summary>Reads a UTF-8 C string handed out by the runtime (names and the
    /// like); null for a null pointer.</summary>
    public static string Str(IntPtr utf8) => utf8 == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(utf8);
}
