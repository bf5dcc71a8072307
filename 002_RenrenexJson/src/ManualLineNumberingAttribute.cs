/*
 * Declares a data-free marker attribute that can only be applied to classes.
 */
using System;

namespace Renrenex.Json
{
    [AttributeUsage(AttributeTargets.Class)]    // Only applies to classes
    public class ManualLineNumberingAttribute : Attribute
    { }
}
