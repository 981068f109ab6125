using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TriLibExporter
{
    /// <summary>
    /// Represents a custom attribute instance.
    /// </summary>
    [Serializable]
    public class CustomAttribute
    {
        /// <summary>
        /// The attribute type.
        /// </summary>
        public enum AttributeType
        {
            /// <summary>
            /// The attribute represents a Vector3.
            /// </summary>
            Vector,

            /// <summary>
            /// The attribute represents an integer.
            /// </summary>
            Integer,

            /// <summary>
            /// The attribute represents a string.
            /// </summary>
            String,

            /// <summary>
            /// The attribute represents a float.
            /// </summary>
            Float,

            /// <summary>
            /// The attribute represents a boolean.
            /// </summary>
            Boolean,

            /// <summary>
            /// The attribute represents an enum.
            /// </summary>
            Enum
        }

        /// <summary>
        /// The attribute name.
        /// </summary>
        public string Name;
        /// <summary>
        /// The attribute value.
        /// </summary>
        public float FloatValue;
        /// <summary>
        /// The attribute value.
        /// </summary>
        public string StringValue;
        /// <summary>
        /// The attribute value.
        /// </summary>
        public int IntegerValue;
        /// <summary>
        /// The attribute value.
        /// </summary>
        public bool BooleanValue;
        /// <summary>
        /// The attribute value.
        /// </summary>
        public Vector3 VectorValue;
        /// <summary>
        /// The attribute possible enum values.
        /// </summary>
        public List<string> EnumValues;
        /// <summary>
        /// The attribute enum value.
        /// </summary>
        public int EnumValue;
        /// <summary>
        /// The attribute type.
        /// </summary>
        public AttributeType Type;

        /// <summary>
        /// Retrieves all the enum values as a string.
        /// </summary>
        /// <param name="separator">An optional separator between the values.</param>
        /// <returns>The enum values.</returns>
        public string GetEnumValues(string separator)
        {
            // ["Low", "High"] with ", " gives "Low, High". An empty list gives an empty string.
            // EnumValues must be non-null.
            StringBuilder stringBuilder = new StringBuilder();
            for (var i = 0; i < EnumValues.Count; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append(separator);
                }
                stringBuilder.Append(EnumValues[i]);
            }
            return stringBuilder.ToString();
        }
    }
    /// <summary>
    /// This class is used to modify how the exporter will behave.
    /// </summary>
    public class CustomAttributes : MonoBehaviour, IEnumerable<CustomAttribute>
    {
        /// <summary>
        /// The custom attribute list.
        /// </summary>
        public List<CustomAttribute> Attributes;

        /// <summary>
        /// Iterates all the custom attributes.
        /// </summary>
        /// <returns>An enumerator over all the custom attributes.</returns>
        public IEnumerator<CustomAttribute> GetEnumerator()
        {
            // Enumerates the live list, so changing Attributes during iteration throws.
            return Attributes.GetEnumerator();
        }

        /// <summary>
        /// Forwards to the generic enumerator so both forms yield the same sequence.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
