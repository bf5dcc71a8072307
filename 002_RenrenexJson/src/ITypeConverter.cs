using System;

namespace Renrenex.Json
{
    /// <summary>
    /// Turns a value read from a document into the CLR type of the property it fills.
    /// </summary>
    public interface ITypeConverter
    {
        object Convert(object input, Type targetType);
    }
}
