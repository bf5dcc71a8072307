/*
 * Groups two string lists, Include and RelationshipOnly, and has no behaviour of its own.
 */
using System.Collections.Generic;

namespace Renrenex.Json
{
    public class Inclusions
    {
        public List<string> Include { get; set; }
        public List<string> RelationshipOnly { get; set; }
    }
}
