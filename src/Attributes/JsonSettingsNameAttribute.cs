/*
 * Attribute that attaches a name to a class or method, such as "admin" on the admin controllers.
 */
using System;

namespace Obrevik.DataServer.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class JsonSettingsNameAttribute : Attribute
    {
        public JsonSettingsNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
