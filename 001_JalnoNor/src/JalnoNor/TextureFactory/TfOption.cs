/*
 * Describes a style's adjustable knobs: each option has an id, a label, a default value and a list
 * of value/label choices, which are built by chaining Choice calls onto the constructor.
 */
using System.Collections.Generic;

namespace JalnoNor.TextureFactory
{
    public class TfOptionChoice
    {
        public string value;
        public string label;

        public TfOptionChoice(string v, string l)
        {
            value = v;
            label = l;
        }
    }

    /// <summary>A style's knob: an id, a label, a default and its allowed choices.</summary>
    public class TfOption
    {
        public string id;
        public string label;
        public string defaultValue;
        public List<TfOptionChoice> choices = new List<TfOptionChoice>();

        public TfOption(string id, string label, string defaultValue)
        {
            this.id = id;
            this.label = label;
            this.defaultValue = defaultValue;
        }

        // Choices are added fluently.
        public TfOption Choice(string value, string label)
        {
            // Returning the same option lets several choices chain in one expression; duplicate
            // values are appended without any check.
            choices.Add(new TfOptionChoice(value, label));
            return this;
        }
    }
}
