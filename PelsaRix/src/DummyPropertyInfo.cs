/*
 * Serves as the ScanFields key for payload runs with no target property: the advertisement parsers
 * use it for DeviceName and for unused bytes. Apart from CanWrite, which returns false, every
 * member throws NotImplementedException. Any code that reads its name, type, attributes or value,
 * or tries to set it, gets an exception.
 */
using System;
using System.Reflection;

namespace PelsaRix
{
    public class DummyPropertyInfo : PropertyInfo
    {
        public override PropertyAttributes Attributes => throw new NotImplementedException();

        public override bool CanRead => throw new NotImplementedException();

        /// <summary>
        /// A caller that checks CanWrite before setting a value skips this entry instead of
        /// reaching SetValue, which throws.
        /// </summary>
        public override bool CanWrite => false;

        public override Type PropertyType => throw new NotImplementedException();

        /// <summary>
        /// Name throws too, so logging these entries or looking them up by property name fails.
        /// </summary>
        public override string Name => throw new NotImplementedException();

        public override Type DeclaringType => throw new NotImplementedException();

        public override Type ReflectedType => throw new NotImplementedException();

        public override MethodInfo[] GetAccessors(bool nonPublic)
        {
            throw new NotImplementedException();
        }

        public override object[] GetCustomAttributes(bool inherit)
        {
            throw new NotImplementedException();
        }

        public override object[] GetCustomAttributes(Type attributeType, bool inherit)
        {
            throw new NotImplementedException();
        }

        public override MethodInfo GetGetMethod(bool nonPublic)
        {
            throw new NotImplementedException();
        }

        public override ParameterInfo[] GetIndexParameters()
        {
            throw new NotImplementedException();
        }

        public override MethodInfo GetSetMethod(bool nonPublic)
        {
            throw new NotImplementedException();
        }

        public override object GetValue(object obj, BindingFlags invokeAttr, Binder binder, object[] index, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public override bool IsDefined(Type attributeType, bool inherit)
        {
            throw new NotImplementedException();
        }

        public override void SetValue(object obj, object value, BindingFlags invokeAttr, Binder binder, object[] index, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
