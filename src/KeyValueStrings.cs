namespace xcorebridge
{
    /// <summary>
    /// A struct that holds a .NET string pair/kvp.
    /// </summary>
    public struct KeyValueStrings
    {
        /// <summary>
        /// The key/name part of the KVP
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// The value part of the KVP
        /// </summary>
        public string Value { get; set; }
    }
}
