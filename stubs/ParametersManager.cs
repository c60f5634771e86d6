// Stand-in for the host's parameter model: typed attributes by path, which keep their value and
// tell their listeners on each set.
using System;
using System.Collections.Generic;
using System.Globalization;
using ParametersManager.Valorizations.Attributes;

namespace ParametersManager
{
    /// <summary>The attributes of a device, by path.</summary>
    public class ParameterModel
    {
        private readonly Dictionary<string, ParameterAttribute> attributes = new Dictionary<string, ParameterAttribute>();

        public void Add(string path, ParameterAttribute attribute)
        {
            attributes[path] = attribute;
        }

        public ParameterAttribute GetAttribute(string path)
        {
            return attributes[path];
        }
    }
}

namespace ParametersManager.Valorizations.Attributes
{
    /// <summary>An attribute of the model.</summary>
    public abstract class ParameterAttribute
    {
        /// <summary>Told of the new value on each set.</summary>
        public event Action<object> Changed;

        protected void OnChanged(object value)
        {
            Changed?.Invoke(value);
        }
    }

    /// <summary>An attribute of type T.</summary>
    public class ParameterAttribute<T> : ParameterAttribute
    {
        private T value;

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                OnChanged(value);
            }
        }

        public void ChangeFromString(object sender, string text)
        {
            Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class StringAttribute : ParameterAttribute<string>
    {
    }

    public class Int16Attribute : ParameterAttribute<short>
    {
    }

    public class UInt16Attribute : ParameterAttribute<ushort>
    {
    }

    public class BooleanAttribute : ParameterAttribute<bool>
    {
    }
}

namespace ParametersManager.Valorizations.Attributes.Enum
{
    /// <summary>An attribute whose values have names.</summary>
    public class EnumAttribute<T> : ParameterAttribute<T>
    {
        private readonly Dictionary<T, string> names;

        public EnumAttribute(Dictionary<T, string> names)
        {
            this.names = names;
        }

        public string AsString()
        {
            return names[Value];
        }
    }
}
