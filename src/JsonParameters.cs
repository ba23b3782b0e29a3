/*
 * Subclasses pair a name with a typed value and render only that value as JSON literal text:
 * strings escaped and quoted, booleans lowercase, ints as digits.
 */
using System;

namespace Valmeza
{
    /// <summary>
    /// The base class never fills name; each subclass constructor assigns it.
    /// </summary>
    public abstract class JsonParameter
    {
        public String name;

        public abstract String getValueString();
    }

    public class JsonParameterString : JsonParameter
    {
        public String value;

        public JsonParameterString(String _name, String _value)
        {
            name = _name;
            value = _value;            
        }

        public override String getValueString()
        {
            // The value is escaped first and only then wrapped in double quotes, so the enclosing
            // quotes themselves are not escaped.
            return "\"" + SimpleJson.SimpleJson.EscapeToJavascriptString(value) + "\"";
        }
    }

    public class JsonParameterBoolean : JsonParameter
    {
        public bool value;

        public JsonParameterBoolean(String _name, bool _value)
        {
            name = _name;
            value = _value;
        }

        public override String getValueString()
        {
            // Spelled out because bool.ToString returns "True" or "False", which JSON does not
            // accept.
            if (value) return "true";
            else return "false";
        }

    }
    

    public class JsonParameterInt : JsonParameter
    {
        public int value;

        public JsonParameterInt(String _name, int _value)
        {
            name = _name;
            value = _value;
        }

        public override String getValueString()
        {
            return value.ToString();
        }
    }
}
