/*
 * Declares an attribute with no members that can be applied only to fields.
 */
using System;

namespace VContainerFramework.Framework
{
    [AttributeUsage(AttributeTargets.Field)]
    public class AutoBindAttribute : Attribute
    {
    }
}
