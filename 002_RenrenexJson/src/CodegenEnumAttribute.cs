/*
 * Declares CodegenEnumAttribute, a data-free marker attribute usable on any target.
 */
using System;

namespace Renrenex.Json
{
    public class CodegenEnumAttribute : Attribute
    {
    }
}
