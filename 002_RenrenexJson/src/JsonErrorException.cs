using System;
using System.Collections.Generic;
using System.Linq;

namespace Renrenex.Json
{
    /// <summary>
    /// Carries JSON:API error objects, such as those of a document or of a rejected request body.
    /// </summary>
    public class JsonErrorException : Exception
    {
        public JsonErrorException(params Error[] errors) : this((IEnumerable<Error>)errors)
        {
        }

        public JsonErrorException(IEnumerable<Error> errors)
            : base(string.Join("; ", errors.Select(e => e.Title ?? e.Detail ?? e.Id)))
        {
            Errors = errors.ToList();
        }

        public List<Error> Errors { get; }
    }
}
