namespace Renrenex.Json
{
    public interface IEnumConverter
    {
        /// <summary>
        /// Maps a serialized enum name to the member name; unknown names come back unchanged.
        /// </summary>
        string FriendlyToNormalName(string friendlyName);
    }
}
