/*
 * Keeps just a property's name and type, copied from its reflection data.
 */
using System;
using System.Reflection;

namespace Renrenex.Json
{
    public class SimplePropertyInfo
    {
        public SimplePropertyInfo(PropertyInfo pi)
        {
            Name = pi.Name;
            PropertyType = pi.PropertyType;
        }

        public string Name { get; }
        public Type PropertyType { get; }
    }
}
