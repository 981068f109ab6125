/*
 * Describes editable parameters as data. Each PhotoParamRow names a PhotoParams section and field,
 * a label and a kind, and, depending on the kind, a numeric range or enum options. PhotoParamGroup
 * bundles rows under one section with a title and blurb. The static factories set only the members
 * their kind uses and leave the rest at default values.
 */
using System;

namespace JalnoNor.PBR.Photo {
  // One parameter row. `section` and `field` address a nested param as
  // "section.field" through PhotoParamAccess. `jsonKey` defaults to the field
  // name and can be overridden with Json().
  public class PhotoParamRow {
    public string section;
    public string field;
    public string jsonKey;
    public string label;
    public PhotoParamKind kind;
    /// <summary>
    /// Int rows store their range as floats, while Bool, Enum and array rows leave all three values
    /// at 0.
    /// </summary>
    public float min, max, step;
    public string[] options;              // for Enum
    public string[] optionLabels;         // optional friendly labels parallel to options
    public string units;
    public string help;
    /// <summary>
    /// Every factory copies field into jsonKey, so a row's key differs from its field name only
    /// after Json is called.
    /// </summary>
    public static PhotoParamRow Float(string section, string field, string label,
                                      float min, float max, float step, string units, string help) {
      return new PhotoParamRow { section = section, field = field, jsonKey = field, label = label,
        kind = PhotoParamKind.Float, min = min, max = max, step = step, units = units, help = help };
    }
    public static PhotoParamRow Int(string section, string field, string label,
                                    int min, int max, int step, string units, string help) {
      return new PhotoParamRow { section = section, field = field, jsonKey = field, label = label,
        kind = PhotoParamKind.Int, min = min, max = max, step = step, units = units, help = help };
    }
    public static PhotoParamRow Bool(string section, string field, string label, string help) {
      return new PhotoParamRow { section = section, field = field, jsonKey = field, label = label,
        kind = PhotoParamKind.Bool, help = help };
    }
    public static PhotoParamRow Enum(string section, string field, string label,
                                     string[] options, string[] optionLabels, string help) {
      return new PhotoParamRow { section = section, field = field, jsonKey = field, label = label,
        kind = PhotoParamKind.Enum, options = options, optionLabels = optionLabels, help = help };
    }
    public static PhotoParamRow NullableFloat(string section, string field, string label,
                                              float min, float max, float step, string units, string help) {
      return new PhotoParamRow { section = section, field = field, jsonKey = field, label = label,
        kind = PhotoParamKind.NullableFloat, min = min, max = max, step = step, units = units, help = help };
    }
    public static PhotoParamRow FloatArray(string section, string field, string label,
                                           string units, string help) {
      return new PhotoParamRow { section = section, field = field, jsonKey = field, label = label,
        kind = PhotoParamKind.FloatArray, units = units, help = help };
    }
    public static PhotoParamRow IntArray(string section, string field, string label,
                                         string units, string help) {
      return new PhotoParamRow { section = section, field = field, jsonKey = field, label = label,
        kind = PhotoParamKind.IntArray, units = units, help = help };
    }
    /// <summary>
    /// Changes this row in place and returns it, so a key override can be chained straight onto a
    /// factory call.
    /// </summary>
    public PhotoParamRow Json(string key) { jsonKey = key; return this; }
    /// <summary>
    /// Matches the "section.field" form that PhotoParamAccess.Field uses as its cache key.
    /// </summary>
    public string Path() { return section + "." + field; }
  }

  // A collapsible group of rows bound to one nested section. expensiveOnChange
  // marks groups whose params are costly to apply.
  public class PhotoParamGroup {
    public string section;
    public string title;
    public string blurb;
    public bool openByDefault;
    public bool expensiveOnChange;
    public PhotoParamRow[] rows;
    /// <summary>
    /// Stores the rows array as given, without copying it or checking that each row's section
    /// matches the group's section.
    /// </summary>
    public PhotoParamGroup(string section, string title, string blurb, bool openByDefault,
                           bool expensiveOnChange, PhotoParamRow[] rows) {
      this.section = section; this.title = title; this.blurb = blurb;
      this.openByDefault = openByDefault; this.expensiveOnChange = expensiveOnChange;
      this.rows = rows;
    }
  }
}
