namespace Renrenex.Json
{
    /// <summary>
    /// How a relationship is written. Included is the default value, so an unset style includes.
    /// </summary>
    public enum JsonApiInclusionStyle
    {
        /// <summary>Linked and written in full under included.</summary>
        Included = 0,
        /// <summary>Linked by identifier, not included.</summary>
        RelationshipOnly,
        /// <summary>Linked by identifier only, to stop a circular reference.</summary>
        ResourceIdentification,
        /// <summary>Left out.</summary>
        Excluded
    }
}
