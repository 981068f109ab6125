/*
 * Reads and writes PhotoParams values by name through reflection. The section name picks one of
 * its public fields, and the field name is looked up on that section's declared type. Section and
 * Field cache their FieldInfo lookups, Get and Set build on them, and the typed getters return a
 * caller fallback for unknown paths or other types. Describe turns a value into display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace JalnoNor.PBR.Photo {
  // Reflection front-end over PhotoParams. A field is addressed by section and field name,
  // i.e. the path "section.field". Field lookups are cached.
  public static class PhotoParamAccess {
    /// <summary>
    /// Keyed by section name; a null is stored for unknown names, so repeat misses skip reflection.
    /// </summary>
    private static readonly Dictionary<string, FieldInfo> sectionFields = new Dictionary<string, FieldInfo>();
    private static readonly Dictionary<string, FieldInfo> valueFields = new Dictionary<string, FieldInfo>();

    public static object Section(PhotoParams p, string section) {
      if (p == null || string.IsNullOrEmpty(section)) return null;
      FieldInfo f;
      if (!sectionFields.TryGetValue(section, out f)) {
        f = typeof(PhotoParams).GetField(section, BindingFlags.Public | BindingFlags.Instance);
        sectionFields[section] = f;
      }
      return f == null ? null : f.GetValue(p);
    }

    /// <summary>
    /// Resolves against the section field's declared type, so only public instance fields of that
    /// type are found.
    /// </summary>
    public static FieldInfo Field(string section, string field) {
      if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(field)) return null;
      string key = section + "." + field;
      FieldInfo f;
      if (valueFields.TryGetValue(key, out f)) return f;
      FieldInfo sectionField = typeof(PhotoParams).GetField(section, BindingFlags.Public | BindingFlags.Instance);
      if (sectionField == null) { valueFields[key] = null; return null; }
      f = sectionField.FieldType.GetField(field, BindingFlags.Public | BindingFlags.Instance);
      valueFields[key] = f;             // null is cached too: unknown paths stay cheap
      return f;
    }

    public static Type FieldType(string section, string field) {
      FieldInfo f = Field(section, field); return f == null ? null : f.FieldType;
    }

    /// <summary>
    /// Returns null for an unknown path, a null params object, a null section or a null stored
    /// value, and callers cannot tell these cases apart.
    /// </summary>
    public static object Get(PhotoParams p, string section, string field) {
      FieldInfo f = Field(section, field);
      if (f == null) return null;
      object s = Section(p, section);
      return s == null ? null : f.GetValue(s);
    }

    // `reason` explains a rejected write.
    public static bool Set(PhotoParams p, string section, string field, object value,
                           out string reason) {
      reason = null;
      FieldInfo f = Field(section, field);
      if (f == null) { reason = "no such field: " + section + "." + field; return false; }
      object s = Section(p, section);
      if (s == null) { reason = "no such section: " + section; return false; }
      // Nullable fields are checked against their underlying type, because a float? holding a
      // value arrives boxed as a plain float.
      Type t = Nullable.GetUnderlyingType(f.FieldType) ?? f.FieldType;
      // Nothing is converted: an int given for a float field is rejected with a reason such as
      // "height.contrast is Single, not Int32". A null value skips this check.
      if (value != null && !t.IsInstanceOfType(value)) {
        reason = section + "." + field + " is " + f.FieldType.Name
          + ", not " + value.GetType().Name;
        return false;
      }
      f.SetValue(s, value);
      return true;
    }

    public static float GetFloat(PhotoParams p, string section, string field, float fallback) {
      object v = Get(p, section, field);
      if (v is float) return (float)v;
      // Int fields widen to float.
      if (v is int) return (int)v;
      return fallback;
    }

    public static int GetInt(PhotoParams p, string section, string field, int fallback) {
      object v = Get(p, section, field);
      if (v is int) return (int)v;
      // Floats truncate toward zero, so 2.9 reads as 2 and -2.9 reads as -2.
      if (v is float) return (int)(float)v;
      return fallback;
    }

    public static bool GetBool(PhotoParams p, string section, string field, bool fallback) {
      object v = Get(p, section, field);
      return v is bool ? (bool)v : fallback;
    }

    public static string GetString(PhotoParams p, string section, string field, string fallback) {
      string s = Get(p, section, field) as string;
      return s != null ? s : fallback;
    }

    /// <summary>
    /// hasValue is true only for a stored float; null or another type reports 0 with hasValue
    /// false.
    /// </summary>
    public static float GetNullableFloat(PhotoParams p, string section, string field, out bool hasValue) {
      hasValue = false;
      object v = Get(p, section, field);
      if (v == null) return 0;
      float? f = v as float?;
      if (f != null) { hasValue = true; return f.Value; }
      return 0;
    }

    public static bool SetNullableFloat(PhotoParams p, string section, string field,
                                        bool hasValue, float value, out string reason) {
      // hasValue false writes null, which Set accepts without a type check.
      float? v = hasValue ? (float?)value : null;
      return Set(p, section, field, v, out reason);
    }

    /// <summary>
    /// Gives "-" for an unknown path, "Auto" for null, joins arrays with ", ", shows bools as On or
    /// Off, and rounds floats; AppDefault's ao.radii shows as "2, 8, 24".
    /// </summary>
    public static string Describe(PhotoParams p, string section, string field) {
      if (Field(section, field) == null) return "-";
      object v = Get(p, section, field);
      if (v == null) return "Auto";
      int[] ia = v as int[];
      if (ia != null) return Join(ia);
      float[] fa = v as float[];
      if (fa != null) return Join(fa);
      if (v is bool) return (bool)v ? "On" : "Off";
      if (v is float) return Round((float)v);
      return v.ToString();
    }

    private static string Join(int[] a) {
      if (a == null || a.Length == 0) return "-";
      var sb = new StringBuilder();
      for (int i = 0; i < a.Length; i++) { if (i > 0) sb.Append(", "); sb.Append(a[i]); }
      return sb.ToString();
    }

    private static string Join(float[] a) {
      if (a == null || a.Length == 0) return "-";
      var sb = new StringBuilder();
      for (int i = 0; i < a.Length; i++) { if (i > 0) sb.Append(", "); sb.Append(Round(a[i])); }
      return sb.ToString();
    }

    private static string Round(float v) {
      // Keeps at most three decimals and drops trailing zeros, with "." in any culture: 0.0049
      // gives "0.005" and 3 gives "3".
      return v.ToString("0.###", CultureInfo.InvariantCulture);
    }
  }
}
